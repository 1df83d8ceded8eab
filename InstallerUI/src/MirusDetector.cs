/*
 * Extends the bootstrapper's Detector so that each detection callback first runs the base handling
 * and then writes the event's details to the injected logger. The only decision it adds is in the
 * forward-compatible-bundle callback. There, an upgrade bundle tagged Mirus, in any letter case,
 * whose version is 4.6 with a patch below 4 marks the shared Bundle as requiring a manual
 * uninstall. The Process* overrides receive the package or feature looked up by the base class,
 * which may be null, along with the raw event arguments. The When* overrides receive only the
 * engine's event arguments.
 */
using System;
using InstallerUI.Engine;
using Microsoft.Extensions.Logging;
using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI
{
    public class MirusDetector : Detector
    {
        /// <summary>
        /// Receives every message written by the overrides; it is assigned once in the constructor
        /// and cannot be null after construction.
        /// </summary>
        private readonly ILogger _logger;

        public MirusDetector(BootstrapperApplication bootstrapper, IEngine engine, Bundle bundle,
            ILogger<MirusDetector> logger) : base(bootstrapper, engine, bundle)
        {
            // Only the logger is checked here: a null logger throws ArgumentNullException, while
            // bootstrapper, engine and bundle go straight to the Detector base constructor.
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override void ProcessMsiFeatureDetection(PackageFeature? feature, DetectMsiFeatureEventArgs args)
        {
            // Every override calls its base first and logs afterwards, so whatever the base does
            // for the event has already happened when the message is written.
            base.ProcessMsiFeatureDetection(feature, args);

            // A null feature leaves nothing to print, so the identifier is taken from
            // args.FeatureId instead; the package overrides below follow the same pattern with
            // args.PackageId.
            if (feature is not null)
                this._logger.LogInformation("Processing package feature: {0}", feature);
            else
                this._logger.LogInformation("Package {0} not found in bundle.", args.FeatureId);
        }

        protected override void ProcessPackageDetectionBegins(Package? package, DetectPackageBeginEventArgs args)
        {
            base.ProcessPackageDetectionBegins(package, args);

            if (package is not null)
                this._logger.LogInformation("Processing package begin: {0}", package);
            else
                this._logger.LogInformation("Package {0} not found in bundle.", args.PackageId);
        }

        protected override void ProcessPackageDetectionCompletes(Package? package, DetectPackageCompleteEventArgs args)
        {
            base.ProcessPackageDetectionCompletes(package, args);

            if (package is not null)
                this._logger.LogInformation("Processing package complete: {0}", package);
            else
                this._logger.LogInformation("Package {0} not found in bundle.", args.PackageId);
        }

        protected override void WhenDetectionBegins(object sender, DetectBeginEventArgs e)
        {
            base.WhenDetectionBegins(sender, e);

            this._logger.LogInformation("Detection beginning.");
            // Bundle is the instance held by the Detector base, the same object whose
            // RequiresManualUninstall flag the forward-compatible handler may set.
            this._logger.LogInformation("Bundle: {0}", Bundle);
            this._logger.LogInformation("Number of packages to detect: {0}", e.PackageCount);

            // e.Cached only chooses between two fixed messages; no placeholder value is logged on
            // this line.
            this._logger.LogInformation(e.Cached ? "The bundle is installed." : "The bundle is not installed.");

            this._logger.LogInformation("Detection Result: {0}", e.HResult);
        }

        protected override void WhenDetectionCompletes(object sender, DetectCompleteEventArgs e)
        {
            base.WhenDetectionCompletes(sender, e);

            this._logger.LogInformation("Detection complete.");
            this._logger.LogInformation("Status of detection: {0}", e.Status);
        }

        protected override void WhenForwardCompatibleBundleIsDetected(object sender,
            DetectForwardCompatibleBundleEventArgs e)
        {
            base.WhenForwardCompatibleBundleIsDetected(sender, e);

            this._logger.LogInformation("Detected forward compatible bundle.");
            this._logger.LogInformation("Forward compatible bundle Id: {0}", e.BundleId);
            this._logger.LogInformation("Forward compatible bundle Tag: {0}", e.BundleTag);
            this._logger.LogInformation(e.PerMachine ? "The forward compatible bundle is per machine." : "The forward compatible bundle is per user.");
            this._logger.LogInformation("Forward compatible bundle Relation Type: {0}", e.RelationType);
            this._logger.LogInformation("Forward compatible bundle Version: {0}", e.Version);
            this._logger.LogInformation("Forward compatible bundle Detection Result: {0}", e.HResult);

            // Both conditions must hold to go on: the relation must be Upgrade and the tag must
            // equal Mirus ignoring case. A tag of MIRUS passes, but any other relation type or tag
            // returns right after logging.
            if (e.RelationType != RelationType.Upgrade || !e.BundleTag.Equals("Mirus", StringComparison.OrdinalIgnoreCase))
                return;

            // The version string is parsed with false as the second argument. A null result stops
            // the handler without touching Bundle.
            var detectedVersion = VerUtil.ParseVersion(e.Version, false);

            if (detectedVersion is null)
                return;

            // The property pattern matches only major 4, minor 6 and patch 0 to 3. For example,
            // 4.6.3 sets the flag, while 4.6.4, 4.7.0 and 5.6.0 leave it as it was. This class
            // only ever sets the flag to true and never clears it, so one matching bundle keeps it
            // set for the rest of detection.
            if (detectedVersion is { Major: 4, Minor: 6, Patch: < 4u })
            {
                Bundle.RequiresManualUninstall = true;
            }
        }

        protected override void WhenMsiFeatureIsDetected(object sender, DetectMsiFeatureEventArgs e)
        {
            base.WhenMsiFeatureIsDetected(sender, e);

            this._logger.LogInformation("Detecting an msi feature.");
            this._logger.LogInformation("Feature Id: {0}", e.FeatureId);
            this._logger.LogInformation("Package Id: {0}", e.PackageId);
            this._logger.LogInformation("Feature State: {0}", e.State);
            this._logger.LogInformation("Feature Detection Result: {0}", e.HResult);
        }

        protected override void WhenPackageDetectionBegins(object sender, DetectPackageBeginEventArgs e)
        {
            base.WhenPackageDetectionBegins(sender, e);

            this._logger.LogInformation("Detecting a package.");
            this._logger.LogInformation("Package Id: {0}", e.PackageId);
            this._logger.LogInformation("Package Detection Result: {0}", e.HResult);
        }

        protected override void WhenPackageDetectionCompletes(object sender, DetectPackageCompleteEventArgs e)
        {
            base.WhenPackageDetectionCompletes(sender, e);

            this._logger.LogInformation("Package detection complete.");
            this._logger.LogInformation("Package Id: {0}", e.PackageId);
            this._logger.LogInformation("Package State: {0}", e.State);
            this._logger.LogInformation("Package Status: {0}", e.Status);
        }

        /// <summary>
        /// Related bundles are only logged: unlike the forward-compatible handler, no tag or
        /// version check is made, so Bundle is left unchanged.
        /// </summary>
        protected override void WhenRelatedBundleIsDetected(object sender, DetectRelatedBundleEventArgs e)
        {
            base.WhenRelatedBundleIsDetected(sender, e);

            this._logger.LogInformation("Detecting related bundle.");
            this._logger.LogInformation("Related Bundle Tag: {0}", e.BundleTag);
            this._logger.LogInformation(e.PerMachine ? "The Related bundle is per machine." : "The Related bundle is per user.");
            this._logger.LogInformation("Related Bundle Product Code: {0}", e.ProductCode);
            this._logger.LogInformation("Related Bundle Relation Type: {0}", e.RelationType);
            this._logger.LogInformation("Related Bundle Version: {0}", e.Version);
            this._logger.LogInformation("Related Bundle Detection Result: {0}", e.HResult);
        }

        /// <summary>
        /// Related MSI packages are logged, including e.Operation, but the operation is not acted
        /// on here.
        /// </summary>
        protected override void WhenRelatedMsiPackageIsDetected(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            base.WhenRelatedMsiPackageIsDetected(sender, e);

            this._logger.LogInformation("Detecting related msi package.");
            this._logger.LogInformation("Related Package Id: {0}", e.PackageId);
            this._logger.LogInformation("Related Package Operation: {0}", e.Operation);
            this._logger.LogInformation(e.PerMachine ? "The Related Package is per machine." : "The Related Package is per user.");
            this._logger.LogInformation("Related Package Product Code: {0}", e.ProductCode);
            this._logger.LogInformation("Related Package Version: {0}", e.Version);
            this._logger.LogInformation("Related Package Detection Result: {0}", e.HResult);
        }

        protected override void WhenUpdateDetectionBegins(object sender, DetectUpdateBeginEventArgs e)
        {
            base.WhenUpdateDetectionBegins(sender, e);

            this._logger.LogInformation("Starting update detection.");
            this._logger.LogInformation("Update location: {0}", e.UpdateLocation);
            this._logger.LogInformation("Update detection result: {0}", e.HResult);
        }

        /// <summary>
        /// This name must keep the exact casing of the base member it overrides; renaming it here
        /// alone would stop it compiling as an override.
        /// </summary>
        protected override void WhenUpdatedetectionCompletes(object sender, DetectUpdateCompleteEventArgs e)
        {
            base.WhenUpdatedetectionCompletes(sender, e);

            this._logger.LogInformation("Completed update detection.");
            this._logger.LogInformation("Update detection status: {0}", e.Status);
        }
    }
}
