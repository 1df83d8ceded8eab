/*
 * Exposes eight chassis weighting coefficients, a Plot set and a Test set, as device properties
 * backed by one SDO object. The constructor registers each property against its coefficient
 * subindex with a shared validator and formatter and places it in the gateway info grouping. Each
 * device reply is decoded as a four-byte single and routed by subindex to the matching property,
 * after which the command is completed. SaveAll writes to the commit subindex, and the reply to
 * that write also completes the command.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    ///     Class encapsulating commands used to get and set the sensor's Plot and Test weighting scheme.
    /// </summary>
    public class DspChassisTiltCommands : SDOCommand<IVCGDevice, Sdo.ChassisCoefficients>
    {
        /// <inheritdoc />
        public DspChassisTiltCommands(IComponentContainer module, IVCGDevice parent, ILoggerFactory loggerFactory)
            : base(Sdo.DspChassisCoefficentsIndex, (int)H2VCGCommandKeys.DspChassis, parent, loggerFactory)
        {
            // Backs the overridden PropertyContainer with the module passed in, kept apart from
            // the parent device given to the base.
            PropertyContainer = module;

            // One validator instance spans the full float range and is shared by all eight
            // coefficients, since every reply is decoded as a single.
            var coeffRange = new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 4);
            // Formatters are built once and shared: A, B and C coefficients use the 4,4 formatter,
            // while D coefficients use the 4,2 one.
            var floatValueFormatter4_4 = new DecimalValueFormatter(4, 4);
            var floatValueFormatter4_2 = new DecimalValueFormatter(4, 2);

            // Each registration binds a property to its coefficient subindex and a short code,
            // then adds it to the gateway info grouping; the Plot set uses subindices Ap to Dp.
            PlotWeightA = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Ap, nameof(PlotWeightA), "PA",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            PlotWeightB = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Bp, nameof(PlotWeightB), "PB",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            PlotWeightC = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Cp, nameof(PlotWeightC), "PC",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            // The D coefficient takes the 4,2 formatter instead of 4,4, so it is formatted
            // differently from A to C.
            PlotWeightD = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Dp, nameof(PlotWeightD), "PD",
                validator: coeffRange, formatter: floatValueFormatter4_2)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            // The Test set mirrors the Plot set on subindices At to Dt, with the same validator
            // and formatter pattern.
            TestWeightA = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.At, nameof(TestWeightA), "TA",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            TestWeightB = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Bt, nameof(TestWeightB), "TB",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            TestWeightC = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Ct, nameof(TestWeightC), "TC",
                validator: coeffRange, formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            TestWeightD = RegisterProperty<double>(VCG.Sdo.ChassisCoefficients.Dt, nameof(TestWeightD), "TD",
                validator: coeffRange, formatter: floatValueFormatter4_2)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        }

        /// <summary>
        ///     Plot weighting coefficient ap.
        /// </summary>
        public DeviceProperty<double> PlotWeightA { get; }

        /// <summary>
        ///     Plot weighting coefficient bp.
        /// </summary>
        public DeviceProperty<double> PlotWeightB { get; }

        /// <summary>
        ///     Plot weighting coefficient cp.
        /// </summary>
        public DeviceProperty<double> PlotWeightC { get; }

        /// <summary>
        ///     Plot weighting coefficient dp.
        /// </summary>
        public DeviceProperty<double> PlotWeightD { get; }

        /// <summary>
        ///     Test weighting coefficient at.
        /// </summary>
        public DeviceProperty<double> TestWeightA { get; }

        /// <summary>
        ///     Test weighting coefficient bt.
        /// </summary>
        public DeviceProperty<double> TestWeightB { get; }

        /// <summary>
        ///     Test weighting coefficient ct.
        /// </summary>
        public DeviceProperty<double> TestWeightC { get; }

        /// <summary>
        ///     Test weighting coefficient dt.
        /// </summary>
        public DeviceProperty<double> TestWeightD { get; }

        /// <summary>
        /// Get-only, so the module given to the constructor stays fixed for the object's life.
        /// </summary>
        protected override IComponentContainer PropertyContainer { get; }

        /// <summary>
        /// Sends an empty payload to the commit subindex; the device's reply to that subindex lands
        /// in the CommitIndex case of ProcessSdoReply, which completes the command.
        /// </summary>
        public async Task SaveAll()
        {
            // Commit the changes.
            await Write((byte)Sdo.ChassisCoefficients.CommitIndex, new byte[] { }).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles one reply per call: it decodes the value, stores it into the property matching
        /// the reply's subindex, and then marks the reply handled and completes the command.
        /// </summary>
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            var data = args.Data;
            // The four bytes are decoded as a float before the switch runs, and widening to double
            // exposes float rounding: 0.1f arrives as 0.10000000149011612.
            float value = EndianAwareBitConverter.ToSingle(data.Data, 0);

            // The raw subindex is cast to the enum; any value without a case falls to default and
            // throws.
            switch ((Sdo.ChassisCoefficients)data.SubIndex)
            {
                case Sdo.ChassisCoefficients.Ap:
                    await PlotWeightA.TrySetValueAsync(value).ConfigureAwait(false);
                    // Jumping to the commit case means a single coefficient reply both stores its
                    // value and completes the command, so each read finishes after one reply.
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Bp:
                    await PlotWeightB.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Cp:
                    await PlotWeightC.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Dp:
                    await PlotWeightD.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.At:
                    await TestWeightA.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Bt:
                    await TestWeightB.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Ct:
                    await TestWeightC.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.Dt:
                    await TestWeightD.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ChassisCoefficients.CommitIndex;
                case Sdo.ChassisCoefficients.CommitIndex:
                    // Marking the reply handled happens before completion for every path through
                    // this case, whether reached directly or by jump.
                    args.Handled = true;
                    await CompleteCommand().ConfigureAwait(false);
                    break;
                default:
                    // Reached for any subindex not listed, including values outside the enum.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
