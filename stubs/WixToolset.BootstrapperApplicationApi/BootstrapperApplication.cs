// Stand-in for WixToolset.BootstrapperApplicationApi's BootstrapperApplication: the base of a bootstrapper application and its engine events.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>
/// The engine calls the On... methods on its own thread; each raises its event. A derived
/// application overrides <see cref="Run"/> and may override the On... methods.
/// </summary>
public abstract class BootstrapperApplication
{
    /// <summary>Called first, with the engine and the command the bundle was started with.</summary>
    protected internal virtual void OnCreate(CreateEventArgs args)
    {
    }

    /// <summary>Runs the application; the bundle ends when it returns.</summary>
    protected internal abstract void Run();

    /// <summary>
    /// The library's class raises many more engine events, such as Progress. This stub declares
    /// only the events shown here.
    /// </summary>
    public event EventHandler<DetectBeginEventArgs>? DetectBegin;

    /// <summary>
    /// These On... methods are protected internal, so code in this assembly can raise the events.
    /// In the library they are protected.
    /// </summary>
    protected internal virtual void OnDetectBegin(DetectBeginEventArgs args) => DetectBegin?.Invoke(this, args);

    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;

    protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);

    public event EventHandler<DetectForwardCompatibleBundleEventArgs>? DetectForwardCompatibleBundle;

    protected internal virtual void OnDetectForwardCompatibleBundle(DetectForwardCompatibleBundleEventArgs args) => DetectForwardCompatibleBundle?.Invoke(this, args);

    public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;

    protected internal virtual void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args) => DetectRelatedBundle?.Invoke(this, args);

    public event EventHandler<DetectRelatedMsiPackageEventArgs>? DetectRelatedMsiPackage;

    protected internal virtual void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args) => DetectRelatedMsiPackage?.Invoke(this, args);

    public event EventHandler<DetectUpdateBeginEventArgs>? DetectUpdateBegin;

    protected internal virtual void OnDetectUpdateBegin(DetectUpdateBeginEventArgs args) => DetectUpdateBegin?.Invoke(this, args);

    public event EventHandler<DetectUpdateCompleteEventArgs>? DetectUpdateComplete;

    protected internal virtual void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args) => DetectUpdateComplete?.Invoke(this, args);

    public event EventHandler<DetectPackageBeginEventArgs>? DetectPackageBegin;

    protected internal virtual void OnDetectPackageBegin(DetectPackageBeginEventArgs args) => DetectPackageBegin?.Invoke(this, args);

    public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;

    protected internal virtual void OnDetectPackageComplete(DetectPackageCompleteEventArgs args) => DetectPackageComplete?.Invoke(this, args);

    public event EventHandler<DetectMsiFeatureEventArgs>? DetectMsiFeature;

    protected internal virtual void OnDetectMsiFeature(DetectMsiFeatureEventArgs args) => DetectMsiFeature?.Invoke(this, args);

    public event EventHandler<PlanBeginEventArgs>? PlanBegin;

    protected internal virtual void OnPlanBegin(PlanBeginEventArgs args) => PlanBegin?.Invoke(this, args);

    public event EventHandler<PlanRelatedBundleEventArgs>? PlanRelatedBundle;

    protected internal virtual void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args) => PlanRelatedBundle?.Invoke(this, args);

    public event EventHandler<PlanPackageBeginEventArgs>? PlanPackageBegin;

    protected internal virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs args) => PlanPackageBegin?.Invoke(this, args);

    public event EventHandler<PlanPackageCompleteEventArgs>? PlanPackageComplete;

    protected internal virtual void OnPlanPackageComplete(PlanPackageCompleteEventArgs args) => PlanPackageComplete?.Invoke(this, args);

    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;

    protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);

    public event EventHandler<ApplyBeginEventArgs>? ApplyBegin;

    protected internal virtual void OnApplyBegin(ApplyBeginEventArgs args) => ApplyBegin?.Invoke(this, args);

    public event EventHandler<CacheBeginEventArgs>? CacheBegin;

    protected internal virtual void OnCacheBegin(CacheBeginEventArgs args) => CacheBegin?.Invoke(this, args);

    public event EventHandler<CachePackageBeginEventArgs>? CachePackageBegin;

    protected internal virtual void OnCachePackageBegin(CachePackageBeginEventArgs args) => CachePackageBegin?.Invoke(this, args);

    public event EventHandler<CacheAcquireBeginEventArgs>? CacheAcquireBegin;

    protected internal virtual void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args) => CacheAcquireBegin?.Invoke(this, args);

    public event EventHandler<CacheAcquireProgressEventArgs>? CacheAcquireProgress;

    protected internal virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) => CacheAcquireProgress?.Invoke(this, args);

    public event EventHandler<CacheAcquireCompleteEventArgs>? CacheAcquireComplete;

    protected internal virtual void OnCacheAcquireComplete(CacheAcquireCompleteEventArgs args) => CacheAcquireComplete?.Invoke(this, args);

    public event EventHandler<CachePackageCompleteEventArgs>? CachePackageComplete;

    protected internal virtual void OnCachePackageComplete(CachePackageCompleteEventArgs args) => CachePackageComplete?.Invoke(this, args);

    public event EventHandler<CacheCompleteEventArgs>? CacheComplete;

    protected internal virtual void OnCacheComplete(CacheCompleteEventArgs args) => CacheComplete?.Invoke(this, args);

    public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;

    protected internal virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) => ExecutePackageBegin?.Invoke(this, args);

    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;

    protected internal virtual void OnExecuteProgress(ExecuteProgressEventArgs args) => ExecuteProgress?.Invoke(this, args);

    public event EventHandler<ExecuteFilesInUseEventArgs>? ExecuteFilesInUse;

    protected internal virtual void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args) => ExecuteFilesInUse?.Invoke(this, args);

    public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;

    protected internal virtual void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) => ExecuteMsiMessage?.Invoke(this, args);

    public event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete;

    protected internal virtual void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args) => ExecutePackageComplete?.Invoke(this, args);

    public event EventHandler<ExecuteCompleteEventArgs>? ExecuteComplete;

    protected internal virtual void OnExecuteComplete(ExecuteCompleteEventArgs args) => ExecuteComplete?.Invoke(this, args);

    public event EventHandler<ErrorEventArgs>? Error;

    protected internal virtual void OnError(ErrorEventArgs args) => Error?.Invoke(this, args);

    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) => ApplyComplete?.Invoke(this, args);
}
