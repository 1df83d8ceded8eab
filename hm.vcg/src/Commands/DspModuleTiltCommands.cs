/*
 * Exposes twelve module calibration coefficients, four letters A to D on each of the x, y and z
 * axes, as device properties backed by one SDO object. The constructor registers each property
 * against its coefficient subindex with a shared validator and formatter and places it in the
 * gateway info grouping. Each device reply is decoded as a four-byte single, written to the
 * property matching its subindex, and then the command is completed. SaveAll writes to the commit
 * subindex, whose reply completes the command the same way. The structure matches the chassis
 * coefficient commands, with a different SDO index and command key.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    ///     Class encapsulating the commands used to communication calibration information.
    /// </summary>
    public class DspModuleTiltCommands : SDOCommand<IVCGDevice, Sdo.ModuleCoefficients>
    {
        /// <inheritdoc />
        public DspModuleTiltCommands(IComponentContainer module, IVCGDevice gg, ILoggerFactory loggerFactory)
            : base(Sdo.DspModuleCoefficientsIndex, (int)H2VCGCommandKeys.DspModule, gg, loggerFactory)
        {
            // Backs the overridden PropertyContainer with the module passed in; the gg device is
            // what the base receives as parent.
            PropertyContainer = module;

            // A single validator covering the whole float range serves all twelve coefficients,
            // matching the single-precision values the device replies with.
            var coeffRange = new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 4);
            // Shared formatters: the A, B and C rows use 4,4, and the D row uses 4,2.
            var floatValueFormatter4_4 = new DecimalValueFormatter(4, 4);
            var floatValueFormatter4_2 = new DecimalValueFormatter(4, 2);

            // Registration order runs letter by letter, A on x, y and z first; each property gets
            // its subindex, a two-letter code and membership in the gateway info grouping.
            ModuleAx = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Ax, nameof(ModuleAx), "AX", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleAy = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Ay, nameof(ModuleAy), "AY", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleAz = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Az, nameof(ModuleAz), "AZ", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            // The B row repeats the A pattern on subindices Bx, By and Bz.
            ModuleBx = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Bx, nameof(ModuleBx), "BX", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleBy = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.By, nameof(ModuleBy), "BY", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleBz = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Bz, nameof(ModuleBz), "BZ", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            // The C row repeats the pattern on subindices Cx, Cy and Cz.
            ModuleCx = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Cx, nameof(ModuleCx), "CX", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleCy = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Cy, nameof(ModuleCy), "CY", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleCz = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Cz, nameof(ModuleCz), "CZ", validator: coeffRange,
                    formatter: floatValueFormatter4_4)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            // The D row switches to the 4,2 formatter, so Dx, Dy and Dz are formatted differently
            // from the other nine.
            ModuleDx = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Dx, nameof(ModuleDx), "DX", validator: coeffRange,
                    formatter: floatValueFormatter4_2)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleDy = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Dy, nameof(ModuleDy), "DY", validator: coeffRange,
                    formatter: floatValueFormatter4_2)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);

            ModuleDz = RegisterProperty<double>(VCG.Sdo.ModuleCoefficients.Dz, nameof(ModuleDz), "DZ", validator: coeffRange,
                    formatter: floatValueFormatter4_2)
                .AsInfo(ReservedPropertyGroupings.GatewayInfoGrouping);
        }


        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Ax" />.</summary>
        public DeviceProperty<double> ModuleAx { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Ay"/>.</summary>
        public DeviceProperty<double> ModuleAy { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Az"/>.</summary>
        public DeviceProperty<double> ModuleAz { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Bx"/>.</summary>
        public DeviceProperty<double> ModuleBx { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.By"/>.</summary>
        public DeviceProperty<double> ModuleBy { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Bz"/>.</summary>
        public DeviceProperty<double> ModuleBz { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Cx"/>.</summary>
        public DeviceProperty<double> ModuleCx { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Cy"/>.</summary>
        public DeviceProperty<double> ModuleCy { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Cz"/>.</summary>
        public DeviceProperty<double> ModuleCz { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Dx"/>.</summary>
        public DeviceProperty<double> ModuleDx { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Dy"/>.</summary>
        public DeviceProperty<double> ModuleDy { get; }

        /// <summary>Property wrapper for <see cref="Sdo.ModuleCoefficients.Dz"/>.</summary>
        public DeviceProperty<double> ModuleDz { get; }


        /// <summary>
        /// Get-only, so the module handed to the constructor is fixed for the object's life.
        /// </summary>
        protected override IComponentContainer PropertyContainer { get; }


        /// <summary>
        /// Sends an empty payload to the commit subindex; the reply to it reaches the CommitIndex
        /// case below, which marks it handled and completes the command.
        /// </summary>
        public async Task SaveAll()
        {
            // Commit the changes.
            await Write((byte)Sdo.ModuleCoefficients.CommitIndex, new byte[] { }).ConfigureAwait(false);
        }

        /// <summary>
        /// Each call handles one reply: it decodes a float, routes it to one coefficient property
        /// by subindex, and finishes through the commit case.
        /// </summary>
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            var data = args.Data;
            // Decoded before the switch for every reply, including a commit reply; as a double the
            // value carries float rounding, e.g. 0.1f becomes 0.10000000149011612.
            float value = EndianAwareBitConverter.ToSingle(data.Data, 0);
            // The cases are grouped by axis rather than in registration order; a switch matches on
            // value, so the order does not change which property is set.
            switch ((Sdo.ModuleCoefficients)data.SubIndex)
            {
                // Stores into ModuleAx and then jumps to the commit case, so one coefficient reply
                // both records its value and ends the command.
                case Sdo.ModuleCoefficients.Ax:
                    await ModuleAx.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Bx:
                    await ModuleBx.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Cx:
                    await ModuleCx.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Dx:
                    await ModuleDx.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                // The y-axis group follows the same set-then-commit pattern for Ay to Dy.
                case Sdo.ModuleCoefficients.Ay:
                    await ModuleAy.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.By:
                    await ModuleBy.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Cy:
                    await ModuleCy.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Dy:
                    await ModuleDy.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                // The z-axis group follows the same set-then-commit pattern for Az to Dz.
                case Sdo.ModuleCoefficients.Az:
                    await ModuleAz.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Bz:
                    await ModuleBz.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Cz:
                    await ModuleCz.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                case Sdo.ModuleCoefficients.Dz:
                    await ModuleDz.TrySetValueAsync(value).ConfigureAwait(false);
                    goto case Sdo.ModuleCoefficients.CommitIndex;
                // Shared exit for every coefficient case and for a direct commit reply: the reply
                // is marked handled, then the pending command is completed.
                case Sdo.ModuleCoefficients.CommitIndex:
                    args.Handled = true;
                    await CompleteCommand().ConfigureAwait(false);
                    break;
                default:
                    // Any subindex without a case, inside or outside the enum, throws here.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
