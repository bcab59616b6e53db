/*
 * Sends setup log messages to the bootstrapper engine, tagged with the name of the calling member.
 */
using System.Runtime.CompilerServices;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public class Logger : ILogger
    {
        private readonly Engine _Engine;

        public Logger(Engine engine)
        {
            _Engine = engine ?? throw new System.ArgumentNullException(nameof(engine));
        }
        /// <summary>
        /// The caller name is filled in by the compiler, so a call from Log in
        /// FindExistingVersionOfWebPortal gets the prefix "[FindExistingVersionOfWebPortal] ".
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Verbose, [CallerMemberName] string caller = null)
        {
            _Engine.Log(level, "[" + caller + "] " + message);
        }
    }
}
