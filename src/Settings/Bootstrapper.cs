/*
 * Wraps the WiX bootstrapper application and its engine behind one object: it forwards detect,
 * plan, apply and quit calls to the engine, re-exposes the engine's events, and reads and writes
 * engine variables, with command-line arguments as a fallback for reads. During detection its own
 * handlers record whether this bundle is already installed, which related bundles and MSI packages
 * exist and at which versions, and which related bundles must be removed. InstallationType is
 * computed from that recorded state, so it only means something after Detect has raised those
 * events. During planning, the bundles collected for removal are forced absent. During apply,
 * progress is relayed to a parent process when the display mode is embedded.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Brarebex.NoSpamProxy.Setup.UI.Installer;
using Brarebex.NoSpamProxy.Setup.UI.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    internal class Bootstrapper : IBootstrapper
    {
        private readonly BootstrapperApplication _Bootstrapper;
        private readonly ILogger _Logger;
        private readonly IBootstrapperMetadata _BootstrapperMetadata;
        /// <summary>
        /// Command-line arguments keyed by name without one leading '-' or '/'. TryGetNumericValue
        /// and TryGetStringValue fall back to these when the engine has no variable of that name,
        /// and a bare flag maps to "1".
        /// </summary>
        private readonly Dictionary<string, string> _CommandLineArgs;
        /// <summary>
        /// Bundle ids that BootstrapperOnPlanRelatedBundle forces absent, filled during detection
        /// for same-version bundles and Detect-relation bundles; being a set, a bundle added twice
        /// is stored once.
        /// </summary>
        private readonly ISet<string> _BundlesToRemove = new HashSet<string>();
        /// <summary>
        /// Every related bundle reported during detection, whether or not it is also scheduled for
        /// removal.
        /// </summary>
        private readonly HashSet<string> _RelatedBundles = new HashSet<string>();
        /// <summary>
        /// Set from DetectBegin; when true, InstallationType is Repair regardless of any versions
        /// found.
        /// </summary>
        private bool _IsThisBundleVersionInstalled;
        /// <summary>
        /// Highest version among major-upgrade MSI packages that have at least one locally
        /// installed feature, or null if none has. It serves as the installed version only when
        /// InstalledBundleVersion is null.
        /// </summary>
        private Version? _MaxVersionOfRelatedMsiPackage;
        /// <summary>
        /// Guards Stop so the engine is quit and Quit raised only once.
        /// </summary>
        private bool _Stopped;

        /// <summary>
        /// True only when the engine variable is exactly 1.
        /// </summary>
        public bool IsInstalled => _Bootstrapper.Engine.NumericVariables["WixBundleInstalled"] == 1;

        public event EventHandler? Quit;

        public IReadOnlyCollection<string> RelatedBundles => _RelatedBundles;

        public Bootstrapper(BootstrapperApplication bootstrapper, ILogger logger, IBootstrapperMetadata bootstrapperMetadata)
        {
            _Bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
            _Logger = logger;
            _BootstrapperMetadata = bootstrapperMetadata;
            _CommandLineArgs = new Dictionary<string, string>();
            // Each argument is split at the first '=' only, so "a=b=c" gives name "a" and value
            // "b=c". Because empty parts are dropped, "name=" leaves one part and is stored as
            // "1". A later argument with the same name overwrites an earlier one.
            foreach (var e in _Bootstrapper.Command.GetCommandLineArgs()
                                               .Select(e => e.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries)))
            {
                _CommandLineArgs[SanitizeName(e[0])] = e.Length == 2 ? e[1] : "1";
            }

            // Strips exactly one leading '-' or '/', so "/quiet" and "-quiet" both become "quiet",
            // while "--quiet" becomes "-quiet".
            string SanitizeName(string name)
            {
                return name.StartsWith("-", StringComparison.Ordinal) || name.StartsWith("/", StringComparison.Ordinal) ? name.Substring(1) : name;
            }

            // On apply completion the embedded parent is sent 100 of 100, so it ends on a finished
            // state whatever the last execute progress was.
            _Bootstrapper.ApplyComplete +=
                (_, _) =>
                {
                    SendEmbeddedProgress(100, 100);
                };
            // Relays the per-package and overall percentages unchanged; SendEmbeddedProgress drops
            // them unless the display is embedded.
            _Bootstrapper.ExecuteProgress +=
                (_, args) =>
                {
                    SendEmbeddedProgress(args.ProgressPercentage, args.OverallPercentage);
                };

            // These handlers are attached in the constructor, so the detection and planning state
            // is gathered whenever the engine runs, apart from any subscribers added through the
            // public events.
            _Bootstrapper.DetectBegin += BootstrapperOnDetectBegin;
            _Bootstrapper.DetectRelatedMsiPackage += BootstrapperOnDetectRelatedMsiPackage;
            _Bootstrapper.DetectRelatedBundle += BootstrapperOnDetectRelatedBundle;
            _Bootstrapper.PlanRelatedBundle += BootstrapperOnPlanRelatedBundle;
        }

        private void BootstrapperOnDetectBegin(object? sender, DetectBeginEventArgs e)
        {
            _IsThisBundleVersionInstalled = e.Installed;
        }

        private void SendEmbeddedProgress(int progressPercentage, int overallPercentage)
        {
            // Only embedded display mode has a parent to receive progress; every other mode skips
            // the engine call.
            if (Display == Display.Embedded)
            {
                _Bootstrapper.Engine.SendEmbeddedProgress(progressPercentage, overallPercentage);
            }
        }

        private void BootstrapperOnPlanRelatedBundle(object? sender, PlanRelatedBundleEventArgs e)
        {
            // Bundles scheduled during detection are forced absent so the engine removes them in
            // this run.
            if (_BundlesToRemove.Contains(e.BundleId))
            {
                e.State = RequestState.ForceAbsent;
            }
        }

        /// <summary>
        /// Uses InstalledBundleVersion if set, otherwise the highest related MSI version. With a
        /// bundle version of 16.0: nothing found gives Install, 15.2 gives Upgrade, 16.0 gives
        /// Repair, and 17.0 gives Install, because the other version is removed before installing.
        /// If the engine reported this bundle as installed, the result is Repair first.
        /// </summary>
        public InstallationType InstallationType
        {
            get
            {
                InstallationType installationType;
                var installedVersion = InstalledBundleVersion ?? _MaxVersionOfRelatedMsiPackage;
                if (_IsThisBundleVersionInstalled)
                {
                    // The exact same version is already installed
                    installationType = InstallationType.Repair;
                }
                else if (installedVersion is null && !_IsThisBundleVersionInstalled)
                {
                    installationType = InstallationType.Install;
                }
                else if (installedVersion is not null && installedVersion == BundleVersion)
                {
                    // Technically a "downgrade" to an equal version. It's just a re-install then.
                    installationType = InstallationType.Repair;
                }
                else if (installedVersion is not null && installedVersion < BundleVersion)
                {
                    installationType = InstallationType.Upgrade;
                }
                else if (installedVersion is not null && installedVersion > BundleVersion)
                {
                    // These are the "benign downgrade" and "allow same version upgrade" cases. We remove the other version and then install.
                    installationType = InstallationType.Install;
                }
                else
                {
                    installationType = InstallationType.Upgrade;
                }

                // Every read of the property logs its inputs and result at verbose level.
                _Logger.Log($"Determining installation type. Installed bundle version: {installedVersion}; Any version is installed: {_IsThisBundleVersionInstalled}. Current bundle version: {BundleVersion}. Result: {installationType}",
                            LogLevel.Verbose);
                return installationType;
            }
        }

        /// <summary>
        /// Runs once per related bundle the engine reports. Every bundle is recorded. A bundle
        /// whose version equals this bundle's version is scheduled for removal, and so is every
        /// bundle in a Detect relation.
        /// </summary>
        private void BootstrapperOnDetectRelatedBundle(object? sender, DetectRelatedBundleEventArgs e)
        {
            _Logger.Log($"Found related bundle {e.ProductCode}, version {e.Version}, tag {e.BundleTag}, operation {e.Operation}, relation type {e.RelationType}");
            _RelatedBundles.Add(e.ProductCode);
            if (e.Version == BundleVersion)
            {
                _Logger.Log("Scheduling related bundle for uninstall because we're in a same-version-upgrade.");
                _BundlesToRemove.Add(e.ProductCode);
            }

            if (e.RelationType == RelationType.Detect)
            {
                // A Detect-related bundle with major version 13 is treated as the legacy web
                // portal: its version is kept, and subscribers get a major-upgrade notice for the
                // web portal package with an empty feature list.
                if (e.Version.Major == 13)
                {
                    LegacyWebPortalBundleVersion = e.Version;
                    _Logger.Log("Detected legacy Web Portal.");
                    MajorUpgradeDetected?.Invoke(this, new MajorUpgradeDetectedEventArgs(SetupPackageIdentifier.WebPortal, e.ProductCode, Array.Empty<string>()));
                }

                _BundlesToRemove.Add(e.ProductCode);
            }

            // Overwritten for each related bundle, so when there are several, the last one
            // reported is what InstallationType sees.
            InstalledBundleVersion = e.Version;
        }

        public event EventHandler? DowngradeDetected;

        /// <summary>
        /// Reads WifBundleOriginalSource through TryGetStringValue, so it can come from the engine
        /// or from a command-line argument of that name. If neither has it, only a log entry is
        /// written and the engine's source for the package or container is left unchanged.
        /// </summary>
        public void SetOriginalBundleSource(string packageOrContainerId, string payloadId)
        {
            if (!TryGetStringValue("WixBundleOriginalSource", out var originalSourcePath))
            {
                _Logger.Log("Original source for the bundle was not found. Cannot properly resolve the source.");
                return;
            }

            _Logger.Log("Setting local source for bundle " + packageOrContainerId + " to '" + originalSourcePath + "' (WixBundleOriginalSource)");
            _Bootstrapper.Engine.SetLocalSource(packageOrContainerId, payloadId, originalSourcePath);
        }

        /// <summary>
        /// A Downgrade raises DowngradeDetected and returns at once. A MajorUpgrade of a product
        /// that is still installed collects its local features, may raise the recorded maximum
        /// version, and raises MajorUpgradeDetected. Other operations are only logged; a package
        /// unknown to the metadata logs an empty target version.
        /// </summary>
        private void BootstrapperOnDetectRelatedMsiPackage(object? sender, DetectRelatedMsiPackageEventArgs e)
        {
            var currentPackage = _BootstrapperMetadata.GetPackageOrDefault(e.PackageId);
            _Logger.Log($"{e.PackageId} (product code {e.ProductCode}), version found {e.Version} (to be replaced with {currentPackage?.Version}): {e.Operation}");

            List<string> installedFeatures = new();

            switch (e.Operation)
            {
                case RelatedOperation.Downgrade:
                    DowngradeDetected?.Invoke(this, EventArgs.Empty);
                    return;
                case RelatedOperation.MajorUpgrade:
                {
                    // Looks up the installed product in Windows Installer by product code.
                    var installedProduct = new ProductInstallation(e.ProductCode);

                    if (installedProduct.IsInstalled)
                    {
                        _Logger.Log("Migrating features for MajorUpgrade of Package " + e.PackageId);
                        foreach (var feature in installedProduct.Features)
                        {
                            _Logger.Log($"Migrating feature {feature.FeatureName} of Package {e.PackageId}. Current state is {feature.State}");
                            if (feature.State == InstallState.Local)
                            {
                                installedFeatures.Add(feature.FeatureName);

                                // Only features in the Local state count toward the maximum:
                                // related packages at 15.1 and 15.3 that both have local features
                                // leave 15.3.
                                if (_MaxVersionOfRelatedMsiPackage is null || _MaxVersionOfRelatedMsiPackage < e.Version)
                                {
                                    _MaxVersionOfRelatedMsiPackage = e.Version;
                                }
                            }
                        }

                        // For the legacy core setup package the MSI version also becomes
                        // InstalledBundleVersion, which InstallationType prefers over the MSI
                        // maximum and which a related-bundle event can overwrite.
                        if (e.PackageId == SetupPackageIdentifier.LegacyCoreSetup)
                        {
                            InstalledBundleVersion = e.Version;
                        }

                        // Raised for every installed major-upgrade product, with an empty list
                        // when no feature is local.
                        MajorUpgradeDetected?.Invoke(this, new MajorUpgradeDetectedEventArgs(e.PackageId, e.ProductCode, installedFeatures));
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// The engine variable wins. Otherwise the command-line argument of that name is parsed as
        /// a long, and the method returns false with value 0 when the argument is absent or
        /// unparsable, as for "/level=abc".
        /// </summary>
        public bool TryGetNumericValue(string name, out long value)
        {
            if (_Bootstrapper.Engine.NumericVariables.Contains(name))
            {
                value = _Bootstrapper.Engine.NumericVariables[name];
                return true;
            }

            value = 0L;
            return _CommandLineArgs.TryGetValue(name, out var rawValue) && long.TryParse(rawValue, out value);
        }

        /// <summary>
        /// Writes only when the variable is missing or holds a different value, so an unchanged
        /// value produces no log entry; the compiler fills in the caller's member name for the log.
        /// </summary>
        public void SetNumericValue(string name, long value, [CallerMemberName] string caller = "")
        {
            if (_Bootstrapper.Engine.NumericVariables.Contains(name) && value == _Bootstrapper.Engine.NumericVariables[name])
            {
                return;
            }

            _Logger.Log("Updating number variable.", caller: caller);
            _Bootstrapper.Engine.NumericVariables[name] = value;
        }

        /// <summary>
        /// Same lookup order as TryGetNumericValue; the argument text is returned unparsed, and a
        /// bare flag yields "1".
        /// </summary>
        public bool TryGetStringValue(string name, out string? value)
        {
            if (_Bootstrapper.Engine.StringVariables.Contains(name))
            {
                value = _Bootstrapper.Engine.StringVariables[name];
                return true;
            }

            return _CommandLineArgs.TryGetValue(name, out value);
        }

        /// <summary>
        /// Same skip-if-unchanged rule as SetNumericValue; the log names the variable but not its
        /// value.
        /// </summary>
        public void SetStringValue(string name, string? value, [CallerMemberName] string caller = "")
        {
            if (_Bootstrapper.Engine.StringVariables.Contains(name) && value == _Bootstrapper.Engine.StringVariables[name])
            {
                return;
            }

            _Logger.Log("Updating string variable " + name + ".", caller: caller);
            _Bootstrapper.Engine.StringVariables[name] = value;
        }

        public event EventHandler<MajorUpgradeDetectedEventArgs>? MajorUpgradeDetected;

        public LaunchAction Action => _Bootstrapper.Command.Action;

        public Display Display => _Bootstrapper.Command.Display;

        public Restart Restart => _Bootstrapper.Command.Restart;

        /// <summary>
        /// The getter reads the command line, while the setter writes the WixBundleLayoutDirectory
        /// engine variable through SetStringValue.
        /// </summary>
        public string LayoutDirectory
        {
            get => _Bootstrapper.Command.LayoutDirectory;
            set => SetStringValue("WixBundleLayoutDirectory", value);
        }

        public ResumeType Resume => _Bootstrapper.Command.Resume;

        public Version BundleVersion => _Bootstrapper.Engine.VersionVariables["WixBundleVersion"];

        /// <summary>
        /// Set during detection by related-bundle events and by the legacy core MSI package; null
        /// when neither happened.
        /// </summary>
        public Version? InstalledBundleVersion { get; private set; }

        public Version? LegacyWebPortalBundleVersion { get; private set; }

        public void Detect()
        {
            _Bootstrapper.Engine.Detect();
        }

        public void Apply(Window? window)
        {
            // A null window passes a zero handle; otherwise the WPF window's native handle is
            // passed to the engine.
            _Bootstrapper.Engine.Apply(window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle);
        }

        public void Plan(LaunchAction action)
        {
            _Bootstrapper.Engine.Plan(action);
        }

        /// <summary>
        /// The first call quits the engine with the numeric result code and then raises Quit; later
        /// calls do nothing.
        /// </summary>
        public void Stop(ActionResult result)
        {
            if (_Stopped == false)
            {
                _Stopped = true;
                _Bootstrapper.Engine.Quit((int)result);
                Quit?.Invoke(this, EventArgs.Empty);
            }
        }

        public void CloseSplashScreen()
        {
            _Bootstrapper.Engine.CloseSplashScreen();
        }

        /// <summary>
        /// This event and each one below add and remove handlers directly on the matching engine
        /// event, so this class keeps no subscriber list of its own.
        /// </summary>
        public event EventHandler<DetectBeginEventArgs>? DetectBegin
        {
            add => _Bootstrapper.DetectBegin += value;

            remove => _Bootstrapper.DetectBegin -= value;
        }

        public event EventHandler<DetectMsiFeatureEventArgs>? DetectMsiFeature
        {
            add => _Bootstrapper.DetectMsiFeature += value;

            remove => _Bootstrapper.DetectMsiFeature -= value;
        }

        public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete
        {
            add => _Bootstrapper.DetectPackageComplete += value;

            remove => _Bootstrapper.DetectPackageComplete -= value;
        }

        public event EventHandler<DetectCompleteEventArgs>? DetectComplete
        {
            add => _Bootstrapper.DetectComplete += value;

            remove => _Bootstrapper.DetectComplete -= value;
        }

        public event EventHandler<PlanRelatedBundleEventArgs>? PlanRelatedBundle
        {
            add => _Bootstrapper.PlanRelatedBundle += value;

            remove => _Bootstrapper.PlanRelatedBundle -= value;
        }

        public event EventHandler<PlanPackageBeginEventArgs>? PlanPackageBegin
        {
            add => _Bootstrapper.PlanPackageBegin += value;

            remove => _Bootstrapper.PlanPackageBegin -= value;
        }

        public event EventHandler<PlanMsiFeatureEventArgs>? PlanMsiFeature
        {
            add => _Bootstrapper.PlanMsiFeature += value;

            remove => _Bootstrapper.PlanMsiFeature -= value;
        }

        public event EventHandler<PlanCompleteEventArgs>? PlanComplete
        {
            add => _Bootstrapper.PlanComplete += value;

            remove => _Bootstrapper.PlanComplete -= value;
        }

        public event EventHandler<ApplyBeginEventArgs>? ApplyBegin
        {
            add => _Bootstrapper.ApplyBegin += value;

            remove => _Bootstrapper.ApplyBegin -= value;
        }

        public event EventHandler<CacheBeginEventArgs>? CacheBegin
        {
            add => _Bootstrapper.CacheBegin += value;

            remove => _Bootstrapper.CacheBegin -= value;
        }

        public event EventHandler<CacheAcquireProgressEventArgs>? CacheAcquireProgress
        {
            add => _Bootstrapper.CacheAcquireProgress += value;

            remove => _Bootstrapper.CacheAcquireProgress -= value;
        }

        public event EventHandler<ResolveSourceEventArgs>? ResolveSource
        {
            add => _Bootstrapper.ResolveSource += value;

            remove => _Bootstrapper.ResolveSource -= value;
        }

        public event EventHandler<CacheAcquireCompleteEventArgs>? CacheAcquireComplete
        {
            add => _Bootstrapper.CacheAcquireComplete += value;

            remove => _Bootstrapper.CacheAcquireComplete -= value;
        }

        public event EventHandler<CacheCompleteEventArgs>? CacheComplete
        {
            add => _Bootstrapper.CacheComplete += value;

            remove => _Bootstrapper.CacheComplete -= value;
        }

        public event EventHandler<ErrorEventArgs>? Error
        {
            add => _Bootstrapper.Error += value;

            remove => _Bootstrapper.Error -= value;
        }

        public event EventHandler<ProgressEventArgs>? Progress
        {
            add => _Bootstrapper.Progress += value;

            remove => _Bootstrapper.Progress -= value;
        }

        public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage
        {
            add => _Bootstrapper.ExecuteMsiMessage += value;

            remove => _Bootstrapper.ExecuteMsiMessage -= value;
        }

        public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete
        {
            add => _Bootstrapper.ApplyComplete += value;

            remove => _Bootstrapper.ApplyComplete -= value;
        }

        public event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete
        {
            add => _Bootstrapper.ExecutePackageComplete += value;

            remove => _Bootstrapper.ExecutePackageComplete -= value;
        }

        public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress
        {
            add => _Bootstrapper.ExecuteProgress += value;

            remove => _Bootstrapper.ExecuteProgress -= value;
        }
    }
}
