using System.Reflection;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Tests;

public class HMGrainGageTests
{
    /// <summary>An actuator whose moves finish at once.</summary>
    public class QuickActuator : DispatchProxy
    {
        /// <summary>
        /// Members returning Task complete at once; all others return null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask : null;
    }

    [Fact]
    public async Task GleanModeIsEnteredAndLeftByMovingTheActuators()
    {
        // The gauge has no device scripts, so entering and leaving glean mode runs only the
        // actuator moves.
        var gage = new ScriptlessGage(DispatchProxy.Create<IActuator, QuickActuator>());

        await gage.EnterGlean();
        Assert.True(gage.IsGleanModeActive);

        await gage.ExitGlean();
        Assert.False(gage.IsGleanModeActive);
    }
}

/// <summary>A grain gauge with no device scripts and the given actuators.</summary>
public sealed class ScriptlessGage(params IActuator[] actuators)
    : HMGrainGage(new PythonScriptingService().CreateScriptRunner(), NullLoggerFactory.Instance)
{
    /// <summary>
    /// Subscribers are ignored, and AutoManualMode never changes.
    /// </summary>
    public override event EventHandler? AutoManualModeChanged { add { } remove { } }
    /// <summary>
    /// The actuators given to the constructor, as given.
    /// </summary>
    public override IList<IActuator> Actuators { get; } = actuators;
    public override AutoManualMode AutoManualMode => default;
    public override ICanPort CanPort => null!;
    public override int FlushesDuringStrip => 0;
    public override bool HaltOnLimitSwitchTimeout { get; set; }
    public override bool HaltOnTareWarning { get; set; }
    public override double MinimumWeightThreshold { get; set; }
    public override IMoistureCurveConfigurable MoistureCurveConfigurable { get; set; } = null!;
    public override IMoistureCurveProvider MoistureCurveProvider => null!;
    public override IDataSourceProperty MoistureDataSource => null!;
    public override IDataSourceProperty TestWeightDataSource => null!;
    public override IDataSourceProperty WeightDataSource => null!;
    public override TestWeightType TestWeightType => default;
    public override bool RepetitiveWeightSupported => false;
    public override bool SkipInitialization { get; set; }
    public override bool SkipModuleValidation { get; set; }
    public override string Name => "ScriptlessGage";
    public override string Version => "1.0.0";
    public override void Print(string data) { }
    public override Task ResetSettings() => Task.CompletedTask;
    public override Task RunTripCycle() => Task.CompletedTask;
    public override Task SetExternalTripSource(bool isExternalTripSource) => Task.CompletedTask;
    /// <summary>
    /// Enabling succeeds at once, with no device to reach.
    /// </summary>
    protected override Task<bool> EnableDevice() => Task.FromResult(true);
    protected override void OnDiagnosticsDisable() { }
    protected override void OnDiagnosticsEnable() { }
}
