// Stand-in for the Burn engine (a host program, not rebuilt): drives detect, plan and apply of the bundle's packages on this machine without running any package.
using System.Diagnostics;

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>
/// Raises the application's events in Burn's order, one operation after another on its own thread.
/// What is "installed" is kept in <see cref="StandInEngineSettings.StateFile"/>: the bundle version,
/// then the package ids. Apply writes one line into each package's log (WixBundleLog_{id}) and
/// changes the state file only when every package succeeded.
/// </summary>
public sealed class StandInEngine : IEngine
{
    private const int ErrorInstallFailure = 1603;
    private const int EFail = unchecked((int)0x80004005);
    private const int EInstallFailure = unchecked((int)0x80070643);

    private readonly BootstrapperApplication _application;
    private readonly StandInEngineSettings _settings;
    private readonly Dictionary<string, string> _variables;
    private readonly Dictionary<string, RequestState> _plan = [];
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;
    private string? _relatedVersion;

    public StandInEngine(BootstrapperApplication application, StandInEngineSettings settings)
    {
        _application = application;
        _settings = settings;
        _variables = new Dictionary<string, string>(settings.Variables, StringComparer.Ordinal);
    }

    /// <summary>The code given to <see cref="Quit"/> last; 0 until then.</summary>
    public int ExitCode { get; private set; }

    private string Version => GetVariableString("WixBundleVersion") ?? "0.0.0.0";

    public void Detect() => Enqueue(() =>
    {
        var installed = ReadState();
        var sameVersion = installed is not null && VerUtil.CompareStringVersions(installed.Value.Version, Version, false) == 0;
        _relatedVersion = installed is not null && !sameVersion ? installed.Value.Version : null;
        _variables["WixBundleInstalled"] = sameVersion ? "1" : "0";

        Step(status => _application.OnDetectComplete(new DetectCompleteEventArgs { Status = status }), () =>
        {
            _application.OnDetectBegin(new DetectBeginEventArgs { Cached = sameVersion, PackageCount = _settings.PackageIds.Count });
            if (_relatedVersion is not null)
            {
                _application.OnDetectRelatedBundle(new DetectRelatedBundleEventArgs { RelationType = RelationType.Upgrade, Version = _relatedVersion, PerMachine = true });
            }

            foreach (var packageId in _settings.PackageIds)
            {
                _application.OnDetectPackageBegin(new DetectPackageBeginEventArgs { PackageId = packageId });
                var state = installed?.PackageIds.Contains(packageId) == true ? PackageState.Present : PackageState.Absent;
                _application.OnDetectPackageComplete(new DetectPackageCompleteEventArgs { PackageId = packageId, State = state });
            }
        });
    });

    public void Plan(LaunchAction action) => Enqueue(() =>
    {
        var installed = ReadState()?.PackageIds ?? [];
        var recommended = action switch
        {
            LaunchAction.Uninstall => RequestState.Absent,
            LaunchAction.Repair => RequestState.Repair,
            LaunchAction.Install or LaunchAction.Modify => RequestState.Present,
            _ => RequestState.None
        };
        _plan.Clear();

        Step(status => _application.OnPlanComplete(new PlanCompleteEventArgs { Status = status }), () =>
        {
            _application.OnPlanBegin(new PlanBeginEventArgs { PackageCount = _settings.PackageIds.Count });
            if (_relatedVersion is not null && action == LaunchAction.Install)
            {
                // A major upgrade removes the older bundle.
                _application.OnPlanRelatedBundle(new PlanRelatedBundleEventArgs { BundleId = "v" + _relatedVersion, RecommendedState = RequestState.Absent, State = RequestState.Absent });
            }

            foreach (var packageId in _settings.PackageIds)
            {
                var args = new PlanPackageBeginEventArgs
                {
                    PackageId = packageId,
                    State = installed.Contains(packageId) ? PackageState.Present : PackageState.Absent,
                    RecommendedState = recommended,
                    RequestedState = recommended
                };
                _application.OnPlanPackageBegin(args);
                _plan[packageId] = args.RequestedState;
                _application.OnPlanPackageComplete(new PlanPackageCompleteEventArgs { PackageId = packageId, Requested = args.RequestedState });
            }
        });
    });

    /// <summary>
    /// hwndParent is ignored here, since nothing is shown. Real Burn uses it as the parent of the
    /// windows it shows, such as elevation prompts.
    /// </summary>
    public void Apply(nint hwndParent) => Enqueue(() =>
    {
        var installed = new List<string>(ReadState()?.PackageIds ?? []);
        var planned = _settings.PackageIds.Where(_plan.ContainsKey).ToList();
        var toCache = planned.Where(id => _plan[id] is RequestState.Present or RequestState.Repair).ToList();
        // Removing a package that is not there does nothing, as in Burn.
        var toExecute = planned.Where(id => _plan[id] != RequestState.None && (_plan[id] != RequestState.Absent || installed.Contains(id))).ToList();
        if (toExecute.Any(id => _plan[id] == RequestState.Absent))
        {
            // Packages are removed in reverse chain order.
            toExecute.Reverse();
        }

        Step(status =>
        {
            if (status == 0)
            {
                WriteState(installed);
            }

            _application.OnApplyComplete(new ApplyCompleteEventArgs { Status = status, Restart = ApplyRestart.None });
        }, () =>
        {
            _application.OnApplyBegin(new ApplyBeginEventArgs { PhaseCount = 2 });

            _application.OnCacheBegin(new CacheBeginEventArgs());
            for (var i = 0; i < toCache.Count; i++)
            {
                var packageId = toCache[i];
                _application.OnCachePackageBegin(new CachePackageBeginEventArgs { PackageId = packageId, CachePayloads = 1 });
                _application.OnCacheAcquireBegin(new CacheAcquireBeginEventArgs { PackageOrContainerId = packageId, PayloadId = packageId, Source = packageId });
                _application.OnCacheAcquireProgress(new CacheAcquireProgressEventArgs { PackageOrContainerId = packageId, OverallPercentage = (i + 1) * 100 / toCache.Count });
                _application.OnCacheAcquireComplete(new CacheAcquireCompleteEventArgs { PackageOrContainerId = packageId, PayloadId = packageId });
                _application.OnCachePackageComplete(new CachePackageCompleteEventArgs { PackageId = packageId });
            }

            _application.OnCacheComplete(new CacheCompleteEventArgs());

            var status = 0;
            for (var i = 0; i < toExecute.Count && status == 0; i++)
            {
                var packageId = toExecute[i];
                var requested = _plan[packageId];
                _application.OnExecutePackageBegin(new ExecutePackageBeginEventArgs { PackageId = packageId });
                if (packageId == _settings.FailingPackageId)
                {
                    var message = $"Package {packageId} failed: Windows Installer error {ErrorInstallFailure}.";
                    Log(LogLevel.Error, message);
                    _application.OnError(new ErrorEventArgs { ErrorType = ErrorType.WindowsInstaller, PackageId = packageId, ErrorCode = ErrorInstallFailure, ErrorMessage = message });
                    status = EInstallFailure;
                }
                else
                {
                    WritePackageLog(i, packageId, requested);
                    installed.Remove(packageId);
                    if (requested != RequestState.Absent)
                    {
                        installed.Add(packageId);
                    }

                    _application.OnExecuteProgress(new ExecuteProgressEventArgs { PackageId = packageId, ProgressPercentage = 100, OverallPercentage = (i + 1) * 100 / toExecute.Count });
                }

                _application.OnExecutePackageComplete(new ExecutePackageCompleteEventArgs { PackageId = packageId, Status = status });
            }

            _application.OnExecuteComplete(new ExecuteCompleteEventArgs { Status = status });
            return status;
        });
    });

    /// <summary>
    /// This only records the code. Real Burn's Quit also makes the engine shut down.
    /// </summary>
    public void Quit(int exitCode) => ExitCode = exitCode;

    public void Log(LogLevel level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level}: {message}{Environment.NewLine}";
        var logFile = GetVariableString("WixBundleLog");
        lock (_gate)
        {
            if (string.IsNullOrEmpty(logFile))
            {
                Trace.Write(line);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            File.AppendAllText(logFile, line);
        }
    }

    public string GetVariableString(string name) => _variables.GetValueOrDefault(name)!;

    public long GetVariableNumeric(string name) => long.TryParse(GetVariableString(name), out var value) ? value : 0;

    public string GetVariableVersion(string name) => GetVariableString(name);

    /// <summary>
    /// formatted is ignored here and the value is stored as given. Real Burn keeps the [Variable]
    /// references in a formatted value and expands them when the value is read.
    /// </summary>
    public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

    /// <summary>Lets earlier operations finish first, as Burn runs one at a time.</summary>
    private void Enqueue(Action operation)
    {
        lock (_gate)
        {
            _queue = _queue.ContinueWith(_ => operation(), TaskScheduler.Default);
        }
    }

    /// <summary>Runs the events of one operation, then its completion with their status; a handler's exception fails the operation.</summary>
    private void Step(Action<int> complete, Action events) => Step(complete, () =>
    {
        events();
        return 0;
    });

    private void Step(Action<int> complete, Func<int> events)
    {
        int status;
        try
        {
            status = events();
        }
        catch (Exception e)
        {
            Log(LogLevel.Error, e.ToString());
            status = EFail;
        }

        complete(status);
    }

    private (string Version, List<string> PackageIds)? ReadState()
    {
        if (!File.Exists(_settings.StateFile))
        {
            return null;
        }

        var lines = File.ReadAllLines(_settings.StateFile);
        return (lines.FirstOrDefault() ?? "0.0.0.0", [.. lines.Skip(1).Where(l => l.Length > 0)]);
    }

    private void WriteState(List<string> installed)
    {
        if (installed.Count == 0)
        {
            File.Delete(_settings.StateFile);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_settings.StateFile)!);
        File.WriteAllLines(_settings.StateFile, [Version, .. installed]);
    }

    /// <summary>Burn names package logs after the bundle log: {bundle log}_{index}_{package}.log.</summary>
    private void WritePackageLog(int index, string packageId, RequestState requested)
    {
        var bundleLog = GetVariableString("WixBundleLog");
        if (string.IsNullOrEmpty(bundleLog))
        {
            return;
        }

        var packageLog = Path.Combine(Path.GetDirectoryName(bundleLog)!, $"{Path.GetFileNameWithoutExtension(bundleLog)}_{index:000}_{packageId}.log");
        _variables["WixBundleLog_" + packageId] = packageLog;
        Directory.CreateDirectory(Path.GetDirectoryName(packageLog)!);
        File.AppendAllText(packageLog, $"Stand-in engine: {requested} of package {packageId}, nothing run.{Environment.NewLine}");
    }
}
