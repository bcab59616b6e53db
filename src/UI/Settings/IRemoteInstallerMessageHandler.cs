using System;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// Receives messages from a remote installer on the named pipe called by <see cref="Id"/>.
    /// </summary>
    public interface IRemoteInstallerMessageHandler
    {
        Guid Id { get; }

        event EventHandler<RemoteInstallerMessage> NewMessage;
    }
}
