/*
 * Reads and writes eight chassis tilt coefficients, one SDO subindex each, on the node two above
 * the module's address. Retrieve reads the subindexes in turn. ProcessSdoReply decodes each reply
 * as a little-endian float and stores it in the matching field of _pendingCoefficients, and
 * Retrieve copies that into Coefficients at the end. Store writes each requested value in the same
 * order. Both paths share _pendingCoefficients.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Devices;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using ChassisCoefficientIndex = ELBELIA.Devices.VCG.VCG.Sdo.ChassisCoefficients;

namespace ELBELIA.ServiceApp.Commands;

public class ChassisCoefficientsCommand : StandaloneSDOCommand<ChassisCoefficientIndex>, IChassisCoefficientsCommand
{
    /// <summary>
    /// Gathers the decoded reply values during Retrieve; Coefficients is assigned from it only
    /// after the last read.
    /// </summary>
    private ChassisCoefficients _pendingCoefficients;

    public ChassisCoefficientsCommand(ModuleInterface module, ILoggerFactory loggerFactory)
        : base(CAN_IndexId.VCG_ChassisCoefficientIndexId, (byte)ChassisCoefficientIndex.CommitIndex, module, loggerFactory)
    {
        ReceiverNodeId = (byte)(module.Address + 2);
    }

    public ChassisCoefficients Coefficients { get; set; }

    /// <summary>
    /// Get all coefficients.
    /// </summary>
    public async Task Retrieve()
    {
        Logger.LogInformation("Retrieving all DSP chassis tilt coefficients.");
        ChassisCoefficientIndex[] subIndexes = new ChassisCoefficientIndex[]
        {
            ChassisCoefficientIndex.Ap,
            ChassisCoefficientIndex.Bp,
            ChassisCoefficientIndex.Cp,
            ChassisCoefficientIndex.Dp,
            ChassisCoefficientIndex.At,
            ChassisCoefficientIndex.Bt,
            ChassisCoefficientIndex.Ct,
            ChassisCoefficientIndex.Dt
        };
        // Each read is awaited before the next is sent, so the subindexes are requested one at a
        // time in the order Ap to Dt.
        foreach (ChassisCoefficientIndex subIndex in subIndexes)
        {
            await Read(subIndex);
        }

        // Coefficients is updated once here, after all eight reads, rather than on each reply.
        Coefficients = _pendingCoefficients;

        Logger.LogInformation("Retrieve chassis tilt complete: {0}.", _pendingCoefficients);
    }

    /// <summary>
    /// Set all coefficients.
    /// </summary>
    public async Task Store(ChassisCoefficients coefficients)
    {
        Coefficients = coefficients;
        _pendingCoefficients = coefficients;
        Logger.LogInformation("Storing all DSP chassis tilt coefficients: {0}.", coefficients);

        (ChassisCoefficientIndex subIndex, double value)[] subIndexes = new (ChassisCoefficientIndex subIndex, double value)[]
        {
            (ChassisCoefficientIndex.Ap, _pendingCoefficients.Ap),
            (ChassisCoefficientIndex.Bp, _pendingCoefficients.Bp),
            (ChassisCoefficientIndex.Cp, _pendingCoefficients.Cp),
            (ChassisCoefficientIndex.Dp, _pendingCoefficients.Dp),
            (ChassisCoefficientIndex.At, _pendingCoefficients.At),
            (ChassisCoefficientIndex.Bt, _pendingCoefficients.Bt),
            (ChassisCoefficientIndex.Ct, _pendingCoefficients.Ct),
            (ChassisCoefficientIndex.Dt, _pendingCoefficients.Dt)
        };

        foreach ((ChassisCoefficientIndex subIndex, double value) in subIndexes)
        {
            Logger.LogDebug("Storing module coefficient: {0} = {1}.", subIndex, value);
            // Each write is awaited before the next is sent, using the same subindex order as
            // Retrieve.
            await Write(value, subIndex);
        }
        // Reassigned from the requested values; write acknowledgements carry no coefficient data.
        Coefficients = coefficients;
        Logger.LogInformation("Store chassis tilt complete.");
    }

    protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        CanData data = args.Data;
        // The first four data bytes are decoded as a little-endian float before the subindex is
        // checked, so every reply that reaches this method is decoded the same way.
        var value = EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Little);

        Logger.LogDebug("Chassis coefficient SDO reply: {0} = {1}.", data.SubIndex, value);
        // The subindex picks the coefficient that gets the value. For example, a reply on Ct whose
        // bytes decode to 0.5 sets _pendingCoefficients.Ct to 0.5.
        switch ((ChassisCoefficientIndex)data.SubIndex)
        {
            case ChassisCoefficientIndex.Ap:
                _pendingCoefficients.Ap = value;
                break;
            case ChassisCoefficientIndex.Bp:
                _pendingCoefficients.Bp = value;
                break;
            case ChassisCoefficientIndex.Cp:
                _pendingCoefficients.Cp = value;
                break;
            case ChassisCoefficientIndex.Dp:
                _pendingCoefficients.Dp = value;
                break;
            case ChassisCoefficientIndex.At:
                _pendingCoefficients.At = value;
                break;
            case ChassisCoefficientIndex.Bt:
                _pendingCoefficients.Bt= value;
                break;
            case ChassisCoefficientIndex.Ct:
                _pendingCoefficients.Ct = value;
                break;
            case ChassisCoefficientIndex.Dt:
                _pendingCoefficients.Dt = value;
                break;
            default:
                // Any subindex outside the eight coefficients throws here, before the reply is
                // marked handled, so the command does not complete.
                throw new ArgumentOutOfRangeException();
        }
        args.Handled = true;
        return CompleteCommand();
    }
}
