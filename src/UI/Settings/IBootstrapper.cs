/*
 * Abstracts the Burn engine for the setup's view models, which read its state and variables, start
 * its phases and subscribe to its events through this interface. A run goes Detect, Plan, Apply,
 * then Stop. InstallerMainViewModel starts each step from the previous phase's completion event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brarebex.NoSpamProxy.Setup.UI.Settings
{
    /// <summary>
    /// The Burn bootstrapper application as the setup sees it: engine variables merged with
    /// command-line options, detection results, the engine's operations and its events.
    /// </summary>
    public interface IBootstrapper
    {
        bool IsInstalled { get; }

        event EventHandler? Quit;

        IReadOnlyCollection<string> RelatedBundles { get; }

        InstallationType InstallationType { get; }

        /// <summary>
        /// InstallerMainViewModel only records that this fired and refuses an install afterwards.
        /// </summary>
        event EventHandler? DowngradeDetected;

        void SetOriginalBundleSource(string packageOrContainerId, string payloadId);

        bool TryGetNumericValue(string name, out long value);

        /// <summary>
        /// Here and in SetStringValue, the compiler supplies caller as the calling member's name,
        /// so callers pass only the name and the value.
        /// </summary>
        void SetNumericValue(string name, long value, [CallerMemberName] string caller = "");

        bool TryGetStringValue(string name, out string? value);

        void SetStringValue(string name, string? value, [CallerMemberName] string caller = "");

        event EventHandler<MajorUpgradeDetectedEventArgs>? MajorUpgradeDetected;

        LaunchAction Action { get; }

        Display Display { get; }

        Restart Restart { get; }

        string LayoutDirectory { get; set; }

        ResumeType Resume { get; }

        Version BundleVersion { get; }

        Version? InstalledBundleVersion { get; }

        Version? LegacyWebPortalBundleVersion { get; }

        void Detect();

        /// <summary>
        /// Takes the window for its handle; InstallerMainViewModel calls this on that window's
        /// dispatcher thread.
        /// </summary>
        void Apply(Window? window);

        void Plan(LaunchAction action);

        void Stop(ActionResult result);

        void CloseSplashScreen();

        event EventHandler<DetectBeginEventArgs>? DetectBegin;

        event EventHandler<DetectMsiFeatureEventArgs>? DetectMsiFeature;

        event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;

        event EventHandler<DetectCompleteEventArgs>? DetectComplete;

        event EventHandler<PlanRelatedBundleEventArgs>? PlanRelatedBundle;

        event EventHandler<PlanPackageBeginEventArgs>? PlanPackageBegin;

        /// <summary>
        /// Handlers may change the feature's planned State.
        /// </summary>
        event EventHandler<PlanMsiFeatureEventArgs>? PlanMsiFeature;

        event EventHandler<PlanCompleteEventArgs>? PlanComplete;

        event EventHandler<ApplyBeginEventArgs>? ApplyBegin;

        event EventHandler<CacheBeginEventArgs>? CacheBegin;

        event EventHandler<CacheAcquireProgressEventArgs>? CacheAcquireProgress;

        /// <summary>
        /// A handler may set Result to Retry after changing the source, so the engine looks again.
        /// </summary>
        event EventHandler<ResolveSourceEventArgs>? ResolveSource;

        event EventHandler<CacheAcquireCompleteEventArgs>? CacheAcquireComplete;

        event EventHandler<CacheCompleteEventArgs>? CacheComplete;

        event EventHandler<ErrorEventArgs>? Error;

        /// <summary>
        /// Raised on the engine's thread, so UI updates must be marshalled to the dispatcher, as
        /// ShowEditItemDialog does.
        /// </summary>
        event EventHandler<ProgressEventArgs>? Progress;

        event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;

        event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

        event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete;

        event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    }
}
