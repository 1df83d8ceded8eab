/*
 * Runs the engine's detection pass off the calling thread and copies what the bootstrapper reports
 * into the shared Bundle model. The cached state and any related upgrade bundle set Installed and
 * Operation, and package and MSI feature events set CurrentState on the matching model objects.
 * Detect attaches the event handlers before starting the engine. The DetectComplete handler
 * detaches them and completes the single TaskCompletionSource that both Detect and
 * WaitForDetection return. An exception thrown by the engine call completes that task with the
 * exception instead. Protected virtual handlers let subclasses change how each event is handled.
 */
using AsyncAwaitBestPractices;
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

namespace InstallerUI.Engine;

public class Detector
{
    public Detector(BootstrapperApplication bootstrapper, IEngine engine, Bundle bundle)
    {
        _engine = engine;
        Bootstrapper = bootstrapper;
        Bundle = bundle;
    }

    protected BootstrapperApplication Bootstrapper { get; }
    protected Bundle Bundle { get; }

    public Task Detect()
    {
        // Handlers are attached before the engine starts so that no early detect event is missed.
        AttachEvents();

        // Run detection on a background thread without blocking; BA thread
        // must remain free to pump messages (especially in passive mode).
        Task.Run(() =>
        {
            try
            {
                // Only exceptions thrown directly by this call reach the catch below.
                _engine.Detect();
            }
            catch (Exception ex)
            {
                // TrySetException is used because the task may already be complete.
                _ = _detectionCompletion.TrySetException(ex);
            }
        }).SafeFireAndForget();

        // Return the task that completes when detection finishes
        return _detectionCompletion.Task;
    }

    public Task WaitForDetection()
    {
        // Returns the same task that Detect returns; it stays pending until detection completes or
        // fails.
        return _detectionCompletion?.Task ?? Task.CompletedTask;
    }

    protected virtual void AttachEvents()
    {
        Bootstrapper.DetectBegin += WhenDetectionBegins;
        Bootstrapper.DetectComplete += WhenDetectionCompletes;
        Bootstrapper.DetectMsiFeature += WhenMsiFeatureIsDetected;
        Bootstrapper.DetectPackageBegin += WhenPackageDetectionBegins;
        Bootstrapper.DetectPackageComplete += WhenPackageDetectionCompletes;
        Bootstrapper.DetectRelatedBundle += WhenRelatedBundleIsDetected;
        Bootstrapper.DetectRelatedMsiPackage += WhenRelatedMsiPackageIsDetected;
        Bootstrapper.DetectForwardCompatibleBundle += WhenForwardCompatibleBundleIsDetected;
        Bootstrapper.DetectUpdateBegin += WhenUpdateDetectionBegins;
        Bootstrapper.DetectUpdateComplete += WhenUpdatedetectionCompletes;
    }

    protected virtual void DetachEvents()
    {
        Bootstrapper.DetectBegin -= WhenDetectionBegins;
        Bootstrapper.DetectComplete -= WhenDetectionCompletes;
        Bootstrapper.DetectMsiFeature -= WhenMsiFeatureIsDetected;
        Bootstrapper.DetectPackageBegin -= WhenPackageDetectionBegins;
        Bootstrapper.DetectPackageComplete -= WhenPackageDetectionCompletes;
        Bootstrapper.DetectRelatedBundle -= WhenRelatedBundleIsDetected;
        Bootstrapper.DetectRelatedMsiPackage -= WhenRelatedMsiPackageIsDetected;
        Bootstrapper.DetectForwardCompatibleBundle -= WhenForwardCompatibleBundleIsDetected;
    }

    /// <summary>
    /// A null feature, meaning FindFeature found no matching FeatureId, is ignored.
    /// </summary>
    protected virtual void ProcessMsiFeatureDetection(PackageFeature? feature, DetectMsiFeatureEventArgs args)
    {
        if (feature is not null)
        {
            feature.CurrentState = args.State;
        }
    }

    protected virtual void ProcessPackageDetectionBegins(Package? package, DetectPackageBeginEventArgs args)
    {
    }

    protected virtual void ProcessPackageDetectionCompletes(Package? package, DetectPackageCompleteEventArgs args)
    {
        if (package is not null)
        {
            package.CurrentState = args.State;
        }
    }

    protected virtual void WhenDetectionBegins(object? sender, DetectBeginEventArgs e)
    {
        // The Cached flag from the begin event gives the first value of Installed; a related
        // upgrade bundle may later set it to true.
        Bundle.Installed = e.Cached;
    }

    protected virtual void WhenDetectionCompletes(object? sender, DetectCompleteEventArgs e)
    {
        DetachEvents();
        // The source is single-use, so once it is set, a later Detect call returns the already
        // completed task.
        _ = _detectionCompletion.TrySetResult();
    }

    protected virtual void WhenForwardCompatibleBundleIsDetected(object? sender, DetectForwardCompatibleBundleEventArgs e)
    {
    }

    protected virtual void WhenMsiFeatureIsDetected(object? sender, DetectMsiFeatureEventArgs e)
    {
        var feature = Bundle.FindFeature(e.FeatureId);
        ProcessMsiFeatureDetection(feature, e);
    }

    protected virtual void WhenPackageDetectionBegins(object? sender, DetectPackageBeginEventArgs e)
    {
        var package = Bundle.FindPackage(e.PackageId);
        ProcessPackageDetectionBegins(package, e);
    }

    protected virtual void WhenPackageDetectionCompletes(object? sender, DetectPackageCompleteEventArgs e)
    {
        var package = Bundle.FindPackage(e.PackageId);
        ProcessPackageDetectionCompletes(package, e);
    }

    protected virtual void WhenRelatedBundleIsDetected(object? sender, DetectRelatedBundleEventArgs e)
    {
        // Only upgrade relations count. With Bundle.Version 2.0.0 and a related bundle at 1.5.0,
        // the comparison is positive and Operation becomes MajorUpgrade. Equal versions also give
        // MajorUpgrade, while a newer related bundle leaves Operation unchanged.
        if (e.RelationType == RelationType.Upgrade)
        {
            // A detected related upgrade bundle means the product is installed.
            Bundle.Installed = true;
            if (VerUtil.CompareStringVersions(Bundle.Version, e.Version, false) >= 0)
            {
                Bundle.Operation = RelatedOperation.MajorUpgrade;
            }
        }
    }

    protected virtual void WhenRelatedMsiPackageIsDetected(object? sender, DetectRelatedMsiPackageEventArgs e)
    {
    }

    protected virtual void WhenUpdateDetectionBegins(object? sender, DetectUpdateBeginEventArgs e)
    {
    }

    protected virtual void WhenUpdatedetectionCompletes(object? sender, DetectUpdateCompleteEventArgs e)
    {
    }

    private readonly IEngine _engine;
    /// <summary>
    /// Created once with the detector and shared by Detect, WaitForDetection and the completion
    /// handler.
    /// </summary>
    private readonly TaskCompletionSource _detectionCompletion = new();
}
