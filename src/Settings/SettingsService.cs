/*
 * Builds and holds the services that the setup UI shares, all wired to one bootstrapper
 * application.
 */
using System;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public sealed class SettingsService : ISettingsService, IDisposable
    {
        public IDatabaseService Database { get; }
        public IWindowsOSService WindowsOS { get; }
        public IExistingInstallationService ExistingInstallation { get; }
        public IBootstrapperMetadata BootstrapperMetadata { get; }
        public ILogger Logger { get; }
        public IDefaultValueService DefaultValues { get; }
        public IBootstrapper Bootstrapper { get; }
        public IRemoteInstallerMessageHandler RemoteInstallerMessageHandler { get; }

        /// <summary>
        /// The logger and metadata are created first because the bootstrapper wrapper and the
        /// database service need them. The bootstrapper must exist before
        /// ExistingInstallationService, which reads its variables in its constructor.
        /// WindowsOSService receives this instance while it is still under construction, so
        /// properties assigned after it are null at that point.
        /// </summary>
        public SettingsService(BootstrapperApplication bootstrapper)
        {
            Logger = new Logger(bootstrapper.Engine);
            BootstrapperMetadata = Brarebex.NoSpamProxy.Setup.BootstrapperMetadata.Load(bootstrapper.Engine);
            Bootstrapper = new Bootstrapper(bootstrapper, Logger, BootstrapperMetadata);
            Bootstrapper.Quit += (_, _) =>
            {
                // CurrentDispatcher is resolved when Quit is raised, so this shuts down the
                // dispatcher of the thread that raises the event.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            };
            Database = new DatabaseService(Logger);
            WindowsOS = new WindowsOSService(this);
            ExistingInstallation = new ExistingInstallationService(Logger, Bootstrapper);
            DefaultValues = new DefaultValueService();
            RemoteInstallerMessageHandler = new RemoteInstallerMessageHandler();
        }

        /// <summary>
        /// The message handler is disposed only if it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            (RemoteInstallerMessageHandler as IDisposable)?.Dispose();
        }
    }
}
