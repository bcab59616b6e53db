/*
 * Writes setup log lines at a Burn LogLevel; the compiler fills caller with the calling member's
 * name.
 */
using System.Runtime.CompilerServices;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    public interface ILogger
    {
        void Log(string message, LogLevel level = LogLevel.Verbose, [CallerMemberName] string caller = null);
    }
}
