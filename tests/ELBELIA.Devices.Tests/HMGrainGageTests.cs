/*
 * Drives ScriptlessGage, an HMGrainGage subclass, with DispatchProxy-generated actuators and
 * attachments. Glean mode must be entered and left by moving the actuators. A value set on the one
 * enabled data source must reach an attached attachment as a single cycle record. ScriptlessGage
 * answers the base members it overrides with fixed values or completed tasks, so the two tests
 * differ only in the actuators and data sources they pass.
 */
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
        /// DispatchProxy routes every interface call here; Task-returning members get an already
        /// completed task so awaited moves end at once, and any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask : null;
    }

    /// <summary>An attachment that keeps the data sent to it.</summary>
    public class RecordingAttachment : DispatchProxy
    {
        /// <summary>
        /// Filled in call order; the list lives on the proxy instance, so the test reads it back
        /// through a cast of the proxy.
        /// </summary>
        public List<GrainGageCycleData> Received { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only OnDataRetrieved calls are recorded, with their first argument; every call is
            // then answered the same way QuickActuator answers it.
            if (method!.Name == nameof(IGrainGageAttachment.OnDataRetrieved)) Received.Add((GrainGageCycleData)args![0]!);
            return method.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }
    }

    [Fact]
    public async Task GleanModeIsEnteredAndLeftByMovingTheActuators()
    {
        // DispatchProxy.Create returns an IActuator whose generated class derives from
        // QuickActuator, so the gage gets one actuator that completes each Task-returning call at
        // once.
        var gage = new ScriptlessGage(DispatchProxy.Create<IActuator, QuickActuator>());

        await gage.EnterGlean();
        Assert.True(gage.IsGleanModeActive);

        await gage.ExitGlean();
        Assert.False(gage.IsGleanModeActive);
    }

    [Fact]
    public async Task CycleDataIsSentToAttachmentsWhenMoistureIsDisabled()
    {
        // Local factory, so the three data sources differ only in IsEnabled; each call builds a
        // new property.
        DeviceProperty Source(bool enabled) => new("Source", "Source", null!, new DecimalPropertyValueValidator(0, 100, 2), new DefaultValueFormatter(), DevicePropertyUnits.None) { IsEnabled = enabled };
        var weight = Source(true);
        var gage = new ScriptlessGage { WeightSource = weight, MoistureSource = Source(false), TestWeightSource = Source(false) };
        var attachment = DispatchProxy.Create<IGrainGageAttachment, RecordingAttachment>();
        await gage.AttachAttachment(attachment);
        await gage.StartCollection();

        // Setting the enabled weight source is the step the test expects to produce the cycle
        // record; moisture and test weight sources are disabled, so those fields must come out
        // null.
        await weight.SetValueAsync(12.5, false);

        // The cast through object reaches RecordingAttachment because the proxy class derives from
        // it; Assert.Single fails if zero or several Cycle records arrived.
        var cycle = Assert.Single(((RecordingAttachment)(object)attachment).Received, d => d.DataType == GrainGageDataType.Cycle);
        Assert.Equal(12.5, cycle.Weight);
        Assert.Null(cycle.Moisture);
        Assert.Null(cycle.TestWeight);
    }
}

/// <summary>A grain gauge with no device scripts and the given actuators.</summary>
public sealed class ScriptlessGage(params IActuator[] actuators)
    : HMGrainGage(new PythonScriptingService().CreateScriptRunner(), NullLoggerFactory.Instance)
{
    /// <summary>
    /// Empty accessors drop every subscriber, so no handler attached to this event is ever called.
    /// </summary>
    public override event EventHandler? AutoManualModeChanged { add { } remove { } }
    public override IList<IActuator> Actuators { get; } = actuators;
    public override AutoManualMode AutoManualMode => default;
    public override ICanPort CanPort => null!;
    public override int FlushesDuringStrip => 0;
    public override bool HaltOnLimitSwitchTimeout { get; set; }
    public override bool HaltOnTareWarning { get; set; }
    public override double MinimumWeightThreshold { get; set; }
    public override IMoistureCurveConfigurable MoistureCurveConfigurable { get; set; } = null!;
    public override IMoistureCurveProvider MoistureCurveProvider => null!;
    public IDataSourceProperty MoistureSource { get; init; } = null!;
    public IDataSourceProperty TestWeightSource { get; init; } = null!;
    public IDataSourceProperty WeightSource { get; init; } = null!;
    public override IDataSourceProperty MoistureDataSource => MoistureSource;
    public override IDataSourceProperty TestWeightDataSource => TestWeightSource;
    public override IDataSourceProperty WeightDataSource => WeightSource;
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
    protected override Task<bool> EnableDevice() => Task.FromResult(true);
    protected override void OnDiagnosticsDisable() { }
    protected override void OnDiagnosticsEnable() { }
}
