/*
 * Supplies fixed defaults: database names for each role and the web portal, the installation
 * folder name, a required service contract date, a manual link key and minimum versions. All are
 * explicit interface members, so they can be reached only through IDefaultValueService.
 */
using Brarebex.NoSpamProxy.Setup.UI.Settings;
using System;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public class DefaultValueService : IDefaultValueService
    {
        string IDefaultValueService.GatewayRoleDatabaseName => "NoSpamProxyGatewayRole";

        string IDefaultValueService.IntranetRoleDatabaseName => "NoSpamProxyIntranetRole";

        string IDefaultValueService.WebPortalDatabaseName => "NoSpamProxyWebPortal";

        string IDefaultValueService.InstallationFolderName => "NoSpamProxy";

        DateTime IDefaultValueService.RequiredServiceContractDate => new DateTime(2025, 3, 1);

        /// <summary>
        /// Each read creates a new Version object, so callers can compare these values but should
        /// not rely on getting the same instance back.
        /// </summary>
        Version IDefaultValueService.MinimalNoSpamProxyVersionForUpdate => new Version(major: 15, minor: 0);

        string IDefaultValueService.InstallationManualUriKey => "InstallationManual";

        Version IDefaultValueService.MinimumClientVersion => new Version(major: 10, minor: 0);

        Version IDefaultValueService.MinimumServerVersion => new Version(major: 10, minor: 0, build: 0);
    }
}
