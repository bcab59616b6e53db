namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// A message of a remote installer, read from JSON.
    /// </summary>
    public class RemoteInstallerMessage
    {
    }
}
