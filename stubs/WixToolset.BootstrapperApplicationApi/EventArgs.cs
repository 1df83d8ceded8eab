// Stand-in for WixToolset.BootstrapperApplicationApi's event arguments: what the engine reports for each detect, plan and apply step.
namespace WixToolset.BootstrapperApplicationApi;

/// <summary>HResult: the engine's result for the step (0 = success).</summary>
public class HResultEventArgs : EventArgs
{
    /// <summary>
    /// HResult can be set only when the args are built. In the library it is settable, so a handler
    /// can hand a failure code back to the engine.
    /// </summary>
    public int HResult { get; init; }
}

/// <summary>Status: the HRESULT the step ended with (0 = success).</summary>
public class StatusEventArgs : HResultEventArgs
{
    public int Status { get; init; }
}

public class CreateEventArgs : EventArgs
{
    public CreateEventArgs(IEngine engine, IBootstrapperCommand command)
    {
        Engine = engine;
        Command = command;
    }

    public IEngine Engine { get; }

    public IBootstrapperCommand Command { get; }
}

/// <summary>
/// The library's detect-begin args also carry a Cancel flag that a handler can set to stop
/// detection. This stub has no such flag, and neither do its other args.
/// </summary>
public class DetectBeginEventArgs : HResultEventArgs
{
    /// <summary>This bundle is cached on the machine, i.e. installed.</summary>
    public bool Cached { get; init; }

    public int PackageCount { get; init; }
}

public class DetectCompleteEventArgs : StatusEventArgs;

public class DetectForwardCompatibleBundleEventArgs : HResultEventArgs
{
    public string BundleId { get; init; } = string.Empty;
    public string BundleTag { get; init; } = string.Empty;
    public bool PerMachine { get; init; }
    public RelationType RelationType { get; init; }
    public string Version { get; init; } = string.Empty;
}

public class DetectRelatedBundleEventArgs : HResultEventArgs
{
    public string BundleTag { get; init; } = string.Empty;
    public bool PerMachine { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public RelationType RelationType { get; init; }
    public string Version { get; init; } = string.Empty;
}

public class DetectRelatedMsiPackageEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public RelatedOperation Operation { get; init; }
    public bool PerMachine { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
}

public class DetectUpdateBeginEventArgs : HResultEventArgs
{
    public string UpdateLocation { get; init; } = string.Empty;
}

public class DetectUpdateCompleteEventArgs : StatusEventArgs;

public class DetectPackageBeginEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
}

public class DetectPackageCompleteEventArgs : StatusEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public PackageState State { get; init; }
}

public class DetectMsiFeatureEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public string FeatureId { get; init; } = string.Empty;
    public FeatureState State { get; init; }
}

public class PlanBeginEventArgs : HResultEventArgs
{
    public int PackageCount { get; init; }
}

public class PlanRelatedBundleEventArgs : HResultEventArgs
{
    public string BundleId { get; init; } = string.Empty;
    public RequestState RecommendedState { get; init; }

    /// <summary>What will be done with the related bundle; the application may change it.</summary>
    public RequestState State { get; set; }
}

public class PlanPackageBeginEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;

    /// <summary>The detected state.</summary>
    public PackageState State { get; init; }

    public RequestState RecommendedState { get; init; }

    /// <summary>What will be done with the package; the application may change it.</summary>
    public RequestState RequestedState { get; set; }
}

public class PlanPackageCompleteEventArgs : StatusEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public RequestState Requested { get; init; }
}

public class PlanCompleteEventArgs : StatusEventArgs;

public class ApplyBeginEventArgs : HResultEventArgs
{
    public int PhaseCount { get; init; }
}

public class ApplyCompleteEventArgs : StatusEventArgs
{
    /// <summary>
    /// Restart can only be None, since the stub's ApplyRestart has no other value. The library also
    /// reports a required or an initiated restart, and its args have an Action that a handler sets
    /// to ask for one.
    /// </summary>
    public ApplyRestart Restart { get; init; }
}

public class CacheBeginEventArgs : HResultEventArgs;

public class CachePackageBeginEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public int CachePayloads { get; init; }
    public long PackageCacheSize { get; init; }
}

public class CacheAcquireBeginEventArgs : HResultEventArgs
{
    public string PackageOrContainerId { get; init; } = string.Empty;
    public string PayloadId { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
}

public class CacheAcquireProgressEventArgs : HResultEventArgs
{
    public string PackageOrContainerId { get; init; } = string.Empty;
    public int OverallPercentage { get; init; }
}

public class CacheAcquireCompleteEventArgs : StatusEventArgs
{
    public string PackageOrContainerId { get; init; } = string.Empty;
    public string PayloadId { get; init; } = string.Empty;
}

public class CachePackageCompleteEventArgs : StatusEventArgs
{
    public string PackageId { get; init; } = string.Empty;
}

public class CacheCompleteEventArgs : StatusEventArgs;

public class ExecutePackageBeginEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
}

public class ExecuteProgressEventArgs : HResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public int ProgressPercentage { get; init; }
    public int OverallPercentage { get; init; }
}

public class ExecutePackageCompleteEventArgs : StatusEventArgs
{
    public string PackageId { get; init; } = string.Empty;
}

public class ExecuteCompleteEventArgs : StatusEventArgs;

/// <summary>Result: the application's answer to the engine.</summary>
public class ResultEventArgs : HResultEventArgs
{
    /// <summary>
    /// The library's args for errors, files in use and MSI messages also give the engine's
    /// Recommendation. Here a handler sees only Result.
    /// </summary>
    public Result Result { get; set; }
}

public class ExecuteFilesInUseEventArgs : ResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public IList<string> Files { get; init; } = [];
}

public class ExecuteMsiMessageEventArgs : ResultEventArgs
{
    public string PackageId { get; init; } = string.Empty;
    public int MessageType { get; init; }
    public string Message { get; init; } = string.Empty;
    public IList<string> Data { get; init; } = [];
    public int UIHint { get; init; }
}

public class ErrorEventArgs : ResultEventArgs
{
    public ErrorType ErrorType { get; init; }
    public string PackageId { get; init; } = string.Empty;
    public int ErrorCode { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public IList<string> Data { get; init; } = [];
    public int UIHint { get; init; }
}
