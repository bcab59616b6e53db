/*
 * Detects what an earlier setup left on the machine, so the installer can upgrade it or reuse its
 * settings. The constructor does all of this at once. It reads the database connection strings
 * from the role config files and from the Web Portal's config file, then looks up installed
 * Windows Installer products by upgrade code to find install paths and versions. Finally it reads
 * the license file. Web Portal detection depends on the Web Portal config being read first. Any
 * value that cannot be found stays null; bootstrapper variables are the last fallback for the
 * paths.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.Licensing;
using Brarebex.NoSpamProxy.Setup.UI.DatabaseUser;
using Brarebex.NoSpamProxy.Setup.UI.Settings;

using File = System.IO.File;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public class ExistingInstallationService : IExistingInstallationService
    {
        #region Product Setups Upgrade Codes

        /// <summary>
        /// Windows Installer upgrade codes passed to ProductInstallation.GetRelatedProducts; each
        /// product is looked up by its current code, and some also by a legacy code, and only the
        /// first related product is used.
        /// </summary>
        private static readonly Guid LegacyWebPortalUpgradeCode = new Guid("72c6c4e3-c701-4e7c-b03b-0f2bde0bb0e9");
        private static readonly Guid WebPortalUpgradeCode = new Guid("F099226F-08C4-48EB-9F25-4C87047A0A93");
        private static readonly Guid LegacySetupUpgradeCode = new Guid("B9F251C5-50B0-4f84-BE4A-90370DCC506D");
        private static readonly Guid ManagementServiceSetupUpgradeCode = new Guid("F4F03F77-B4EA-42BF-B45C-47A1C4A8D609");

        /// <summary>
        /// Component whose installed path is the Web Portal's config file; it is used both for the
        /// Web Portal's connection string and for the fallback license location.
        /// </summary>
        private static readonly Guid WebPortalConfigFileComponentId = new Guid("CFB331E3-92C9-451E-A3EA-8E31101B1FEC");

        #endregion

        /// <summary>
        /// Shared configuration folder under CommonApplicationData; the role config files and
        /// license.xml are looked for here first.
        /// </summary>
        private static readonly string ConfigurationFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Net at Work Mail Gateway", "Configuration");

        private readonly ILogger _Logger;

        #region Component IDs

        /// <summary>
        /// Components whose installed file paths are used to derive the core installation path when
        /// the product's install location is unusable.
        /// </summary>
        private static readonly Guid LegacyManagementServiceExecutableComponent = new Guid("48EA95C1-C81A-4060-BEDE-F23AEE6B4D6B");
        private static readonly Guid ManagementServiceExecutableComponent = new Guid("331A1B99-B0A8-4941-90BF-D11F1041899C");
        /// <summary>
        /// Its component path gives the Web Portal's root directory, which may end with a
        /// backslash.
        /// </summary>
        private static readonly Guid WebPortalRootPermissionComponentId = new Guid("A0987114-2642-4848-84BE-3F58A17C4702");

        #endregion

        /// <summary>
        /// Each of these three is null when its config file has no connection string under the
        /// expected name.
        /// </summary>
        public ExistingDatabaseConfiguration IntranetRole { get; private set; }
        public ExistingDatabaseConfiguration GatewayRole { get; private set; }
        public ExistingDatabaseConfiguration WebPortal { get; private set; }

        public string InstallationPath { get; private set; }

        public string LegacyWebPortalInstallationPath { get; private set; }

        public Version Version { get; private set; }

        public Version LegacyWebPortalVersion { get; private set; }

        /// <summary>
        /// Stays null when no license.xml is found in either location.
        /// </summary>
        public DateTime? ServiceContractExpiresOn { get; private set; }

        /// <summary>
        /// All detection runs here, so the properties are fixed once construction returns; they
        /// have no other setters.
        /// </summary>
        public ExistingInstallationService(ILogger logger, IBootstrapper bootstrapper)
        {
            if (bootstrapper is null)
            {
                throw new ArgumentNullException(nameof(bootstrapper));
            }

            // The logger is needed right away because LoadExistingConfiguration logs from its
            // first call.
            _Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            LoadExistingConfiguration(bootstrapper);
        }

        /// <summary>
        /// WebPortal must be assigned before FindExistingVersionOfWebPortal runs, because that
        /// method stops early when WebPortal is null.
        /// </summary>
        private void LoadExistingConfiguration(IBootstrapper bootstrapper)
        {
            GatewayRole = GetExistingDatabaseConfiguration(Path.Combine(ConfigurationFolderPath, "Gateway Role.config"), "NoSpamProxy");
            IntranetRole = GetExistingDatabaseConfiguration(Path.Combine(ConfigurationFolderPath, "Intranet Role.config"), "Database");
            WebPortal = GetExistingDatabaseConfigurationForWebPortal();

            FindExistingVersionOfCoreServices(bootstrapper);
            FindExistingVersionOfWebPortal(bootstrapper);

            ReadLicenseInformation();
        }

        private void FindExistingVersionOfWebPortal(IBootstrapper bootstrapper)
        {
            // Without a Web Portal configuration neither the legacy path nor the version is
            // detected; both stay null.
            if (WebPortal is null)
            {
                _Logger.Log("Did not find an existing configuration file. Assuming the Web Portal ist not installed.");
                return;
            }

            // The current upgrade code is tried before the legacy one.
            var webPortalSetup = ProductInstallation.GetRelatedProducts(WebPortalUpgradeCode.ToString("B")).FirstOrDefault()
                              ?? ProductInstallation.GetRelatedProducts(LegacyWebPortalUpgradeCode.ToString("B")).FirstOrDefault();

            _Logger.Log("Searching for existing Web Portal");

            if (webPortalSetup != null)
            {
                // If the root component path cannot be read, the path falls back to the
                // bootstrapper variable WebPortalInstallationPath, which may also be missing and
                // give null.
                if (!webPortalSetup.TryGetComponentPath(WebPortalRootPermissionComponentId, out string webPortalPath))
                {
                    LegacyWebPortalInstallationPath = bootstrapper.TryGetStringValue("WebPortalInstallationPath", out string value) ? value : null;

                    _Logger.Log("Found legacy path for the Web Portal: " + LegacyWebPortalInstallationPath + ".");
                }
                else
                {
                    // Drops one trailing separator, for example "C:\Portal\" becomes "C:\Portal".
                    if (webPortalPath.EndsWith("\\"))
                    {
                        webPortalPath = webPortalPath.Substring(0, webPortalPath.Length - 1);
                    }

                    LegacyWebPortalInstallationPath = webPortalPath;

                    _Logger.Log("Found legacy path for the Web Portal: " + LegacyWebPortalInstallationPath + ".");
                }

                // The version comes from the related product in both branches, even when the path
                // came from the bootstrapper variable.
                LegacyWebPortalVersion = webPortalSetup.ProductVersion;
                _Logger.Log($"Found Web Portal version: {LegacyWebPortalVersion}.");
                return;
            }

            // A config file exists but no product is registered, so only the variable can supply a
            // path; LegacyWebPortalVersion stays null.
            LegacyWebPortalInstallationPath = bootstrapper.TryGetStringValue("WebPortalInstallationPath", out string installPath) ? installPath : null;

            _Logger.Log(string.IsNullOrEmpty(LegacyWebPortalInstallationPath) ? "The Web Portal is no longer installed and no legacy path for the Web Portal was found." : "The Web Portal is no longer installed. But found legacy path for the Web Portal: " + LegacyWebPortalInstallationPath + ".");
        }
        /// <summary>
        /// Tries, in order: the legacy product, the current product's install location or
        /// executable component, any locally installed component of the current product, and
        /// finally the InstallationPath bootstrapper variable.
        /// </summary>
        private void FindExistingVersionOfCoreServices(IBootstrapper bootstrapper)
        {
            var legacyProductSetup = ProductInstallation.GetRelatedProducts(LegacySetupUpgradeCode.ToString("B")).FirstOrDefault();
            var managementServiceSetup = ProductInstallation.GetRelatedProducts(ManagementServiceSetupUpgradeCode.ToString("B")).FirstOrDefault();

            _Logger.Log("Trying to find the previous NoSpamProxy path using the legacy setup component.");

            // The legacy product must be both present and installed; if its lookup fails, the
            // current product is tried next.
            if (legacyProductSetup != null && legacyProductSetup.IsInstalled && TryReadVersionAndPathFromComponent(bootstrapper, legacyProductSetup, LegacyManagementServiceExecutableComponent, out string installationPath, out var version))
            {
                InstallationPath = installationPath;
                Version = version;
                return;
            }

            _Logger.Log("Trying to find the previous NoSpamProxy path using the current setup component.");

            if (managementServiceSetup?.IsInstalled == true)
            {
                if (TryReadVersionAndPathFromComponent(bootstrapper, managementServiceSetup, ManagementServiceExecutableComponent, out installationPath, out version))
                {
                    InstallationPath = installationPath;
                    Version = version;
                    return;
                }

                // Scans every component on the machine for the first one installed locally for
                // this product. Taking its parent's parent turns "C:\P\X\bin\a.dll" into "C:\P\X".
                var dllComponent = ComponentInstallation.AllComponents.FirstOrDefault(e => e.Product?.ProductCode == managementServiceSetup.ProductCode && e.State == InstallState.Local);
                // When no such component exists, InstallationPath and Version stay null; the
                // bootstrapper variable is not consulted on this path.
                if (dllComponent != null)
                {
                    installationPath = Path.GetDirectoryName(Path.GetDirectoryName(dllComponent.Path));
                    if (Directory.Exists(installationPath))
                    {
                        InstallationPath = installationPath;
                        // version still holds the product version that
                        // TryReadVersionAndPathFromComponent assigned before it returned false.
                        Version = version;
                        _Logger.Log($"Found installation path {InstallationPath} for {managementServiceSetup.ProductName} {managementServiceSetup.ProductVersion}");
                        return;
                    }

                    // The derived directory is gone, so only the variable can supply a path;
                    // Version is not set here.
                    InstallationPath = bootstrapper.TryGetStringValue("InstallationPath", out string value) ? value : null;

                    _Logger.Log(string.IsNullOrEmpty(InstallationPath) ? "NoSpamProxy is no longer installed and no legacy installation path was found." : "NoSpamProxy is no longer installed. But found legacy path " + InstallationPath + ".");
                }
            }
            else
            {
                InstallationPath = bootstrapper.TryGetStringValue("InstallationPath", out string value) ? value : null;

                _Logger.Log(string.IsNullOrEmpty(InstallationPath) ? "NoSpamProxy is no longer installed and no legacy installation path was found." : "NoSpamProxy is no longer installed. But found legacy path " + InstallationPath + ".");
            }
        }
        /// <summary>
        /// The out version is always the product's version, even when false is returned. The path
        /// is looked for first under the install location, then under the component's key path,
        /// then in the InstallationPath bootstrapper variable.
        /// </summary>
        private bool TryReadVersionAndPathFromComponent(IBootstrapper bootstrapper, ProductInstallation installation, Guid component, out string path, out Version version)
        {
            version = installation.ProductVersion;

            _Logger.Log($"Product {installation.ProductName} {installation.ProductVersion} was installed in {installation.InstallLocation}.");

            if (Directory.Exists(installation.InstallLocation))
            {
                // Path.GetDirectoryName is applied twice to the install location.
                path = Path.GetDirectoryName(Path.GetDirectoryName(installation.InstallLocation));

                _Logger.Log("Installation path found under " + path + " using the install location of the old setup.");
                return true;
            }

            if (installation.TryGetComponentPath(component, out string productPath))
            {
                // Example: a key path "C:\P\X\bin\svc.exe" gives "C:\P\X".
                path = Path.GetDirectoryName(Path.GetDirectoryName(productPath));

                _Logger.Log("Installation path found under " + path);
                return true;
            }

            path = bootstrapper.TryGetStringValue("InstallationPath", out string value) ? value : null;

            _Logger.Log(string.IsNullOrEmpty(path) ? "Did not find a legacy path for NoSpamProxy" : "Found legacy path for NoSpamProxy: " + path + ".");

            // A value from the bootstrapper variable also counts as found, so callers stop
            // searching and take it as the installation path.
            return path != null;
        }

        /// <summary>
        /// Tries the current upgrade code first and uses the legacy one only when the first attempt
        /// yields null. That happens when the product is not found, is a cleanup product, or has no
        /// readable config component.
        /// </summary>
        private ExistingDatabaseConfiguration GetExistingDatabaseConfigurationForWebPortal()
        {
            ExistingDatabaseConfiguration ExistingDatabaseConfigurationWithUpgradeCode(Guid upgradeCode)
            {
                var setup = ProductInstallation.GetRelatedProducts(upgradeCode.ToString("B")).FirstOrDefault();
                if (setup == null)
                {
                    _Logger.Log($"Web Portal with upgrade code {upgradeCode} was not found.");
                    return null;
                }

                // The name check ignores case, so any product whose name contains "cleanup" is
                // skipped in favour of the next upgrade code.
                if (setup.ProductName.Contains("Cleanup", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Cleanup product can't be used to upgrade the product.
                    return null;
                }

                _Logger.Log($"Web Portal found: {setup.ProductName} {setup.ProductVersion}, product code {setup.ProductCode}.");
                if (setup.TryGetComponentPath(WebPortalConfigFileComponentId, out string configFilePath))
                {
                    _Logger.Log("Found existing config file for the Web Portal: " + configFilePath);
                    return GetExistingDatabaseConfiguration(configFilePath, "Database");
                }

                _Logger.Log("Existing configuration not found using the component id.");
                return null;
            }

            return ExistingDatabaseConfigurationWithUpgradeCode(WebPortalUpgradeCode) ?? ExistingDatabaseConfigurationWithUpgradeCode(LegacyWebPortalUpgradeCode);
        }

        /// <summary>
        /// With integrated security the credential is the integrated-authentication marker, and any
        /// user ID or password in the string is ignored.
        /// </summary>
        private ExistingDatabaseConfiguration GetExistingDatabaseConfiguration(string fileName, string connectionStringName)
        {
            if (!TryReadConnectionString(fileName, connectionStringName, out SqlConnectionStringBuilder connectionString))
            {
                return null;
            }

            return new ExistingDatabaseConfiguration(
                connectionString.DataSource,
                connectionString.InitialCatalog,
                connectionString.IntegratedSecurity
                    ? Credential.IntegratedAuthentication
                    : new Credential(connectionString.UserID, connectionString.Password));
        }

        private bool TryReadConnectionString(string fileName, string connectionStringName, out SqlConnectionStringBuilder connectionString)
        {
            _Logger.Log("Reading connection string " + connectionStringName + " from " + fileName + ".");
            // Maps the given file as an exe configuration so that its connectionStrings section
            // can be read although it is not the running process's own config.
            var config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
                new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = fileName },
                System.Configuration.ConfigurationUserLevel.None);

            // The indexer yields null for an unknown name, so the type pattern also handles a
            // missing entry.
            if (config.ConnectionStrings.ConnectionStrings[connectionStringName] is System.Configuration.ConnectionStringSettings connectionStringSettings)
            {
                connectionString = new SqlConnectionStringBuilder(connectionStringSettings.ConnectionString);

                // Logs the server, database and user, but not the password.
                _Logger.Log("Database server is " + connectionString.DataSource + ", database name is " + connectionString.InitialCatalog + ", user name is " + connectionString.UserID + ".");
                return true;
            }

            _Logger.Log("The connection string " + connectionStringName + " was not found.");
            connectionString = null;
            return false;
        }

        private void ReadLicenseInformation()
        {
            // The shared configuration folder is checked first; only if no license is there is the
            // legacy Web Portal's folder tried.
            var path = Path.Combine(ConfigurationFolderPath, "license.xml");

            if (!File.Exists(path))
            {
                // Only the legacy Web Portal upgrade code is checked here, unlike the detection in
                // FindExistingVersionOfWebPortal.
                var webPortalSetup = ProductInstallation.GetRelatedProducts(LegacyWebPortalUpgradeCode.ToString("B")).FirstOrDefault();

                if (webPortalSetup == null)
                {
                    return;
                }

                if (!webPortalSetup.TryGetComponentPath(WebPortalConfigFileComponentId, out string webPortalPath))
                {
                    return;
                }

                // The license is expected next to the Web Portal config file, in the directory of
                // its component path.
                path = Path.Combine(Path.GetDirectoryName(webPortalPath), "license.xml");

                if (!File.Exists(path))
                {
                    return;
                }
            }

            // Errors from reading or parsing the license are not caught, so they propagate out of
            // the constructor.
            ReadLicenseInformation(File.ReadAllText(path));
        }

        private void ReadLicenseInformation(string licenseContent)
        {
            // Only the service contract expiry is taken from the parsed license.
            var license = new Licence(licenseContent);

            ServiceContractExpiresOn = license.ServiceContractExpiresOn;
        }
    }
}
