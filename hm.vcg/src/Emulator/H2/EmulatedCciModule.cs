/*
 * Emulates the CCI node by watching bit 0 of byte 7 in each RPDO1 payload; when that bit goes from
 * clear to set it sends one fixed response frame, then passes the payload on to the base handler.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public class EmulatedCciModule(H2GrainGageEmulator parent, DorneBex.Core.Timers.ITimerProvider timerProvider, ILoggerFactory loggerFactory) : EmulatorModule<H2GrainGageEmulator>("CCI", VCG.CCINodeId, parent, timerProvider, loggerFactory)
{
    private byte _lastFlags;

    protected override ValueTask HandleRpdo1(byte[] data)
    {
        // Reading byte 7 means a payload shorter than 8 bytes throws IndexOutOfRangeException.
        byte flags = data[7];
        if (flags.IsBitSet(0))
        {
            // Comparing with the previous byte means a payload that keeps bit 0 set triggers no
            // further response until the bit has been cleared once.
            if (!_lastFlags.IsBitSet(0))
            {
                //CCI standard answer for 0%, 0% for other potis, on TPDO1(Status)
                CanFrame response = IsoCanFrame.Create((byte)0xEF, Address, (byte)0, [0xFE, 0xFF]);

                Task.Run(() => Parent.Send(response.ToCanData())).SafeFireAndForget();
            }
        }

        _lastFlags = flags;

        return base.HandleRpdo1(data);
    }
}
