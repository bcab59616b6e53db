using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Brarebex.NoSpamProxy.Setup.UI.Settings;

namespace Brarebex.NoSpamProxy.Setup.UI.Installer
{
    /// <summary>
    /// Sets the engine going: detect, plan the command's action, apply, stop. Engine events arrive
    /// on the engine's thread; the window and Stop are used on the dispatcher of the thread that
    /// created this view model, so that stopping shuts that dispatcher down.
    /// </summary>
    public sealed class InstallerMainViewModel
    {
        private readonly ISettingsService _SettingsService;
        private readonly IBootstrapper _Bootstrapper;
        private readonly Dispatcher _Dispatcher;
        /// <summary>
        /// Locally installed features of the products that a package replaces, by package id.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _FeaturesToMigrate = new();
        private readonly HashSet<string> _ResolvedSources = new();
        private bool _DowngradeDetected;
        private Window? _Window;

        public InstallerMainViewModel(ISettingsService settingsService)
        {
            _SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _Bootstrapper = settingsService.Bootstrapper;
            _Dispatcher = Dispatcher.CurrentDispatcher;

            _Bootstrapper.DowngradeDetected += (_, _) => _DowngradeDetected = true;
            _Bootstrapper.MajorUpgradeDetected += BootstrapperOnMajorUpgradeDetected;
            _Bootstrapper.DetectComplete += BootstrapperOnDetectComplete;
            _Bootstrapper.PlanMsiFeature += BootstrapperOnPlanMsiFeature;
            _Bootstrapper.PlanComplete += BootstrapperOnPlanComplete;
            _Bootstrapper.ResolveSource += BootstrapperOnResolveSource;
            _Bootstrapper.ApplyComplete += BootstrapperOnApplyComplete;

            _Bootstrapper.Detect();
        }

        /// <summary>
        /// Shows a plain window with the bundle name and the overall progress, then closes the
        /// splash screen.
        /// </summary>
        public void ShowEditItemDialog()
        {
            var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 24, Margin = new Thickness(16) };
            _Bootstrapper.Progress += (_, e) => _Dispatcher.InvokeAsync(() => progress.Value = e.OverallPercentage);

            _Window = new Window
            {
                Title = _SettingsService.BootstrapperMetadata.Name,
                Content = progress,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            _Window.Show();
            _Bootstrapper.CloseSplashScreen();
        }

        private void BootstrapperOnMajorUpgradeDetected(object? sender, MajorUpgradeDetectedEventArgs e)
        {
            if (!_FeaturesToMigrate.TryGetValue(e.PackageId, out var features))
            {
                _FeaturesToMigrate[e.PackageId] = features = new HashSet<string>();
            }

            features.UnionWith(e.Features);
        }

        private void BootstrapperOnDetectComplete(object? sender, DetectCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                Finish(ActionResult.Failure, $"Detection failed with error 0x{e.Status:X8}.");
                return;
            }

            var reason = GetReasonNotToInstall();
            if (reason != null)
            {
                Finish(ActionResult.Failure, reason);
                return;
            }

            _Bootstrapper.Plan(_Bootstrapper.Action);
        }

        /// <summary>
        /// Null when nothing stands against the command's action.
        /// </summary>
        private string? GetReasonNotToInstall()
        {
            if (_Bootstrapper.Action != LaunchAction.Install)
            {
                return null;
            }

            var existingInstallation = _SettingsService.ExistingInstallation;
            var defaultValues = _SettingsService.DefaultValues;

            if (_DowngradeDetected)
            {
                return "A newer version is already installed. Setup cannot install an older version over it.";
            }

            if (existingInstallation.ServiceContractExpiresOn < defaultValues.RequiredServiceContractDate)
            {
                return $"The service contract of the installed licence ended on {existingInstallation.ServiceContractExpiresOn:d}. This version requires a service contract that runs at least until {defaultValues.RequiredServiceContractDate:d}.";
            }

            if (existingInstallation.Version != null && existingInstallation.Version < defaultValues.MinimalNoSpamProxyVersionForUpdate)
            {
                return $"The installed version {existingInstallation.Version} cannot be updated. Update it to version {defaultValues.MinimalNoSpamProxyVersionForUpdate} first.";
            }

            return null;
        }

        private void BootstrapperOnPlanMsiFeature(object? sender, PlanMsiFeatureEventArgs e)
        {
            // Features of the replaced product stay installed.
            if (_FeaturesToMigrate.TryGetValue(e.PackageId, out var features) && features.Contains(e.FeatureId))
            {
                e.State = FeatureState.Local;
            }
        }

        private void BootstrapperOnPlanComplete(object? sender, PlanCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                Finish(ActionResult.Failure, $"Planning failed with error 0x{e.Status:X8}.");
                return;
            }

            // The window's handle can only be taken on its own thread.
            _Dispatcher.InvokeAsync(() => _Bootstrapper.Apply(_Window));
        }

        private void BootstrapperOnResolveSource(object? sender, ResolveSourceEventArgs e)
        {
            // Once for each package or container, the source is set to the original bundle's and
            // the engine tries again; a second miss is left to the engine.
            if (_ResolvedSources.Add(e.PackageOrContainerId))
            {
                _Bootstrapper.SetOriginalBundleSource(e.PackageOrContainerId, e.PayloadId);
                e.Result = Result.Retry;
            }
        }

        private void BootstrapperOnApplyComplete(object? sender, ApplyCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                Finish(ActionResult.Failure, $"Setup failed with error 0x{e.Status:X8}.");
                return;
            }

            Finish(ActionResult.Success);
        }

        /// <summary>
        /// Logs the reason of a failure and, with a window, shows it; then stops the engine on the
        /// UI thread.
        /// </summary>
        private void Finish(ActionResult result, string? reason = null)
        {
            if (reason != null)
            {
                _SettingsService.Logger.Log(reason, LogLevel.Error);
            }

            _Dispatcher.InvokeAsync(() =>
            {
                if (reason != null && _Window != null)
                {
                    MessageBox.Show(_Window, reason, _Window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                _Bootstrapper.Stop(result);
            });
        }
    }
}
