/*
 * Runs a test-weight load-cell calibration on a grain gage as a chain of state objects.
 * StartCalibration returns the first state, and each state's Transition sends calibration commands
 * to the device, waits for a device calibration state, and then returns either the next state or
 * an error transition. The load cell 3 coefficient read before the empty step is passed from state
 * to state, so the final summary can show the old and new values. Cancelling or completing sends
 * an abort only while the device reports a calibration in progress.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Calibration;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.Properties;
using Microsoft.Extensions.Logging;
using CalibrationCommands = ELBELIA.Devices.VCG.Commands.CalibrationCommands;

namespace ELBELIA.Devices.HSeriesGG.Calibration
{
	/// <summary>
	/// Keeps the gage and logger factory that every state it creates receives.
	/// </summary>
	public class GatewayTestWeightLoadCellCalibration : ICalibrator
	{
		#region Construction

		public GatewayTestWeightLoadCellCalibration(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
		{
			// Both dependencies are checked at construction, so the states and logging never meet
			// a null gage or factory.
			_grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			_logger = _loggerFactory.CreateLogger<GatewayTestWeightLoadCellCalibration>();
		}

		#endregion

		#region Fields

		private readonly IH2GrainGage _grainGage;
		private readonly ILoggerFactory _loggerFactory;
		private readonly ILogger _logger;

		#endregion

		#region ICalibrator Members

		public string Name => Resource.Cal_DspTestWeightLoadCellCalibration;
		public bool TareOnCompletion => true;

		public bool Advanced { get; set; }

		public Task CancelCalibration()
		{
			var commands = _grainGage.Commands.Calibration;
			// For example, if the state is EmptyCalibrationComplete, Abort is sent; if it is None
			// or Aborted, a completed task is returned and the device is not contacted.
			if (commands.CalibrationState is not (CalibrationCommands.State.None or CalibrationCommands.State.Aborted))
				return commands.Send(CalibrationCommands.TestWeightLoadCellCalibration.Abort);

			return Task.CompletedTask;
		}

		public Task CompleteCalibration()
		{
			// Completion has no finish command of its own: it sends the same abort as cancelling
			// whenever the device state is still active.
			return CancelCalibration();
		}

		public ICalibrationState StartCalibration()
		{
			_logger.LogInformation($@"Beginning test weight calibration");
			return new TestWeightCalibrationStartState(_grainGage, _loggerFactory);
		}

		#endregion

		/// <summary>
		/// Fixes CanTransition once per state; only RemoveWeightState passes false.
		/// </summary>
		public abstract class TestWeightH2CalibrationState : H2CalibrationState
		{
			protected TestWeightH2CalibrationState(bool canTransition, IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(grainGage, loggerFactory)
			{
				CanTransition = canTransition;
			}
		}

		public class TestWeightCalibrationStartState : TestWeightH2CalibrationState
		{
			#region Construction

			public TestWeightCalibrationStartState(IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(true, grainGage, loggerFactory)
			{
				Message = Resource.Cal_EnsureLevelGrainGage + Environment.NewLine + Environment.NewLine + Resource.Cal_EnterCalibrationWeight;
				TransitionMessage = Resource.Cal_BucketSettingWeight;

				// Adding the setting here lets the user enter the weight before Transition reads
				// it.
				SettingProperties.Add(CalibrationWeightProperty);
			}

			#endregion

			#region Fields

			private IDeviceSetting _calibrationWeightProperty;

			#endregion

			#region Properties

			/// <summary>
			/// Created lazily and then cached, so the object added to SettingProperties is the same
			/// one whose Value Transition reads.
			/// </summary>
			public IDeviceSetting CalibrationWeightProperty => _calibrationWeightProperty ??= CreateCalibrationWeightProperty();

			private static IDeviceSetting CreateCalibrationWeightProperty()
			{
				// The validator is built with 450 and 15000 as its bounds and 2 decimals, and
				// values are shown in the gage's weight data units.
				return new DeviceProperty(
					"c_weight",
					Resource.CalibrationWeightPropertyDisplayName,
					null,
					new DecimalPropertyValueValidator(450d, 15000d, 2),
					new DecimalValueFormatter(2, 2),
					GrainGageDataUnits.WeightDataSourceUnits);
			}

			#endregion

			public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
			{
				var calibrationWeight = (double)CalibrationWeightProperty.Value;
				Logger.LogInformation(@"Beginning test weight calibration with weight {CalibrationMass:N1}", calibrationWeight);
				// No device command is sent yet; the entered weight is only handed to the
				// empty-bucket step.
				return Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new CalibrateEmptyState(calibrationWeight, GrainGage, LoggerFactory)));
			}
		}

		public class CalibrateEmptyState : TestWeightH2CalibrationState
		{
			#region Construction

			public CalibrateEmptyState(double calibrationMass, IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(true, grainGage, loggerFactory)
			{
				// Narrowed to float because this value is sent with the BeginEmpty command.
				_calibrationMass = (float)calibrationMass;

				Message = Resource.CAL_H2RemoveWeightFromBucket;
				TransitionMessage = Resource.Cal_EmptyBucketTransitionMessage;

				// Shows the live load cell 3 voltage while the bucket is emptied.
				DataProperties.Add(GrainGage.DiagnosticModule.LoadCell3Voltage);
			}

			#endregion

			#region Fields

			private readonly float _calibrationMass;

			#endregion

			public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
			{
				// Captured from the cached value before any command runs, so it holds the
				// coefficient from before this calibration changed it.
				var originalLoadCell = GrainGage.Commands.TestWeightSensor.LoadCell3Coefficient.Value;
				try
				{
					await GrainGage.Commands.Calibration.Send(CalibrationCommands.TestWeightLoadCellCalibration.BeginEmpty, _calibrationMass);
				}
				catch (Exception e)
				{
					// A failed send becomes an error transition instead of an exception.
					return new CalibrationStateTransition(VCG.Properties.Resources.CalibrateEmptyState_Transition_Failed_to_begin_test_weight_calibration, e);
				}

				// A non-null result from Wait, such as the timeout case, is returned unchanged and
				// the state does not advance.
				var result = await Wait(CalibrationCommands.State.EmptyCalibrationComplete,
					VCG.Properties.Resources.CalibrateEmptyState_Transition_Timeout_waiting_for_empty_test_weight_calibration_to_complete, cancellationToken, 25000);
				if (result != null)
					return result;

				// The pre-calibration coefficient moves on to the weighing step.
				return new CalibrationStateTransition(new CalibratingState(originalLoadCell, GrainGage, LoggerFactory));
			}
		}

		public class CalibratingState : TestWeightH2CalibrationState
		{
			#region Construction

			public CalibratingState(double originalLoadCell, IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(true, grainGage, loggerFactory)
			{
				_originalLoadCell = originalLoadCell;

				Message = Resource.CAL_H2TestWeightAddWeight;
				TransitionMessage = Resource.Cal_GenericTransitionMessage;
				DataProperties.Add(GrainGage.DiagnosticModule.LoadCell3Voltage);
				// The wildcard pattern lets any file beginning with this name be used as the
				// instruction video.
				VideoPath = DeviceResources.FindResourceFile(grainGage, @"H2AddTestWeight*");
			}

			#endregion

			#region Fields

			private readonly double _originalLoadCell;

			#endregion

			public override async Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
			{
				try
				{
					// No mass goes with this command; the weight was already sent with BeginEmpty.
					await GrainGage.Commands.Calibration.Send(CalibrationCommands.TestWeightLoadCellCalibration.BeginWeight);
				}
				catch (Exception e)
				{
					return new CalibrationStateTransition(VCG.Properties.Resources.CalibratingState_Transition_Failed_to_receive_response_from_left_calibration__Command_did_not_respond__Power_Cycle_GrainGage__Reconnect_and_try_again_, e);
				}

				var result = await Wait(CalibrationCommands.State.TwCalibrationComplete,
					VCG.Properties.Resources.CalibratingState_Transition_Timeout_waiting_for_left_weight_calibration_to_complete__Power_Cycle_GrainGage__Reconnect_and_try_again_, cancellationToken, 25000);
				if (result != null)
					return result;

				// Done is sent only after TwCalibrationComplete is reached, and it is outside the
				// try, so a failure here escapes Transition rather than becoming an error
				// transition.
				await GrainGage.Commands.Calibration.Send(CalibrationCommands.TestWeightLoadCellCalibration.Done);

				return new CalibrationStateTransition(new NewCoefficientsState(_originalLoadCell, GrainGage, LoggerFactory));
			}
		}

		public class NewCoefficientsState : TestWeightH2CalibrationState
		{
			/// <summary>
			/// Coefficient from before the calibration, shown as the old value in the summary.
			/// </summary>
			private readonly double _originalLoadCell1;

			public NewCoefficientsState(double originalLoadCell1, IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(true, grainGage, loggerFactory)
			{
				_originalLoadCell1 = originalLoadCell1;
			}

			public override async Task Initialize()
			{
				// The device is queried first so that Value holds the newly computed coefficient,
				// not the cached one.
				await GrainGage.Commands.TestWeightSensor.LoadCell3Coefficient.QueryPropertyValue();
				var loadCell = GrainGage.Commands.TestWeightSensor.LoadCell3Coefficient.Value;
				var property = GrainGage.Commands.TestWeightSensor.LoadCell3Coefficient;
				// The summary has the property name, the old and new coefficients converted to
				// display units, and the short unit label.
				Message = string.Format(Resource.Cal_BDSWeightSummary,
					property.DisplayName,
					DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(property, _originalLoadCell1),
					DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(property, loadCell),
					DevicePropertyFormatter.ConvertToDisplayUnitsShort(property.DevicePropertyUnits));
				Logger.LogInformation(@"Completed test weight calibration {Message}", Message);
			}

			public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
			{
				// Moves to the final step, where the user takes the weight out.
				return Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new RemoveWeightState(GrainGage, LoggerFactory)));
			}
		}

		public class RemoveWeightState : TestWeightH2CalibrationState
		{
			/// <summary>
			/// Passing false marks this as the last state, with nothing to transition to.
			/// </summary>
			public RemoveWeightState(IH2GrainGage grainGage, ILoggerFactory loggerFactory) : base(false, grainGage, loggerFactory)
			{
				Message = Resource.Cal_RemoveCalibrationWeight;

				VideoPath = DeviceResources.FindResourceFile(grainGage, @"H2RemoveTestWeight");
			}

			public override Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken)
			{
				// Because CanTransition is false here, Transition is not expected to be called,
				// and it throws if it is.
				throw new NotSupportedException();
			}
		}
	}
}
