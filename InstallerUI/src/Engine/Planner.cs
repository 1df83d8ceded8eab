using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.Engine;

/// <summary>
/// Plans a launch action on the engine and records what the engine will do with each package.
/// Planning runs on the engine's thread; <see cref="WaitForCompletion"/> blocks until it ends.
/// </summary>
public class Planner
{
    public Planner(BootstrapperApplication bootstrapper, IEngine engine, Bundle bundle)
    {
        _engine = engine;
        Bootstrapper = bootstrapper;
        Bundle = bundle;
    }

    protected BootstrapperApplication Bootstrapper { get; }
    protected Bundle Bundle { get; }

    /// <summary>
    /// The HRESULT planning completed with; negative when planning failed.
    /// </summary>
    public int Status { get; private set; }

    public bool PlanFailed => Status < 0;

    /// <summary>
    /// Call once: the completion source is single-use, like the detector's.
    /// </summary>
    public void Plan(LaunchAction action)
    {
        AttachEvents();

        try
        {
            _engine.Plan(action);
        }
        catch (Exception ex)
        {
            DetachEvents();
            _ = _planCompletion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Blocks until the engine reports that planning is complete.
    /// </summary>
    public void WaitForCompletion()
    {
        _planCompletion.Task.GetAwaiter().GetResult();
    }

    protected virtual void AttachEvents()
    {
        Bootstrapper.PlanBegin += WhenPlanBegins;
        Bootstrapper.PlanRelatedBundle += WhenPlanRelatedBundle;
        Bootstrapper.PlanPackageBegin += WhenPlanPackageBegin;
        Bootstrapper.PlanPackageComplete += WhenPlanPackageComplete;
        Bootstrapper.PlanComplete += WhenPlanIsComplete;
    }

    protected virtual void DetachEvents()
    {
        Bootstrapper.PlanBegin -= WhenPlanBegins;
        Bootstrapper.PlanRelatedBundle -= WhenPlanRelatedBundle;
        Bootstrapper.PlanPackageBegin -= WhenPlanPackageBegin;
        Bootstrapper.PlanPackageComplete -= WhenPlanPackageComplete;
        Bootstrapper.PlanComplete -= WhenPlanIsComplete;
    }

    protected virtual void WhenPlanBegins(object? sender, PlanBeginEventArgs e)
    {
    }

    protected virtual void WhenPlanRelatedBundle(object? sender, PlanRelatedBundleEventArgs e)
    {
    }

    protected virtual void WhenPlanPackageBegin(object? sender, PlanPackageBeginEventArgs e)
    {
    }

    /// <summary>
    /// Records the state the engine will bring the package to.
    /// </summary>
    protected virtual void WhenPlanPackageComplete(object? sender, PlanPackageCompleteEventArgs e)
    {
        var package = Bundle.FindPackage(e.PackageId);
        if (package is not null)
        {
            package.RequestedInstallState = e.Requested;
        }
    }

    protected virtual void WhenPlanIsComplete(object? sender, PlanCompleteEventArgs e)
    {
        Status = e.Status;
        DetachEvents();
        _ = _planCompletion.TrySetResult();
    }

    private readonly IEngine _engine;
    private readonly TaskCompletionSource _planCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
