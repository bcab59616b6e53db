using System;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// What an earlier installation left: database settings, paths, versions and the
    /// service-contract expiry. Each is null when nothing was found.
    /// </summary>
    public interface IExistingInstallationService
    {
        ExistingDatabaseConfiguration IntranetRole { get; }

        ExistingDatabaseConfiguration GatewayRole { get; }

        ExistingDatabaseConfiguration WebPortal { get; }

        string InstallationPath { get; }

        string LegacyWebPortalInstallationPath { get; }

        Version Version { get; }

        Version LegacyWebPortalVersion { get; }

        DateTime? ServiceContractExpiresOn { get; }
    }
}
