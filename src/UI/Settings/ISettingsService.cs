/*
 * Gathers one setup run's services, so that view models such as InstallerMainViewModel take a
 * single constructor argument and reach the bootstrapper, logger, defaults and database checks
 * through it.
 */
namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// The services of one setup run.
    /// </summary>
    public interface ISettingsService
    {
        IDatabaseService Database { get; }

        IWindowsOSService WindowsOS { get; }

        IExistingInstallationService ExistingInstallation { get; }

        IBootstrapperMetadata BootstrapperMetadata { get; }

        ILogger Logger { get; }

        IDefaultValueService DefaultValues { get; }

        IBootstrapper Bootstrapper { get; }

        IRemoteInstallerMessageHandler RemoteInstallerMessageHandler { get; }
    }
}
