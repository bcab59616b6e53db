/*
 * Supplies the setup's fixed values: database and folder names, and the service-contract and
 * version limits that GetReasonNotToInstall checks against the existing installation.
 */
using System;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    public interface IDefaultValueService
    {
        string GatewayRoleDatabaseName { get; }

        string IntranetRoleDatabaseName { get; }

        string WebPortalDatabaseName { get; }

        string InstallationFolderName { get; }

        DateTime RequiredServiceContractDate { get; }

        Version MinimalNoSpamProxyVersionForUpdate { get; }

        string InstallationManualUriKey { get; }

        Version MinimumClientVersion { get; }

        Version MinimumServerVersion { get; }
    }
}
