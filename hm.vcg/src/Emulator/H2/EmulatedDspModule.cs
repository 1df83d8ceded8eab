/*
 * Emulates the DSP node, which answers two legacy commands and ignores the rest: command 9 gets a
 * version reply and command 126 gets a 27-byte block of analog readings. The readings start from
 * fixed raw values that the parent's Hint adjusts to imitate tilt or module orientation. Each
 * value is truncated into a little-endian 16-bit field. Replies are sent from background tasks, so
 * HandleLegacyPacket returns before they go out.
 */
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Emulator.H2;

public class EmulatedDspModule : BaseActuatorModule<H2GrainGageEmulator>
{
    public EmulatedDspModule(H2GrainGageEmulator parent, DorneBex.Core.Timers.ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        : base("DSP", VCG.DspNodeId, parent, 6, timerProvider, loggerFactory)
    {
        SuppressHeartbeatBroadcast = true;
    }

    protected override ValueTask HandleLegacyPacket(CanData data)
    {
        switch (data.CommandId)
        {
            case 9:
                {
                    var firmware = H2GrainGage.FirmwareVersionRequirement.RequiredVersion.Version;
                    // Only the third byte varies, carrying the minor part of the required firmware
                    // version; the other five bytes are fixed.
                    byte[] version = [0x00, 0x07, (byte)firmware.Minor, 0x00, 0x00, 0x01];
                    // The reply command id is the request's with bit 7 set, e.g. 9 becomes 0x89,
                    // addressed back to the request's sender with the same sequence number.
                    var response = new CanData((byte)(data.CommandId | 0x80), data.SequenceNumber, Address, data.Sender, version);
                    TaskExtensions.SafeFireAndForget(Task.Run(() => Parent.Send(response)), Logger);
                }
                break;
            case 126: // Request for ADC
                TaskExtensions.SafeFireAndForget(Task.Run(() => HandleGetAnalogReadings(data)), Logger);
                break;
        }

        return ValueTask.CompletedTask;
    }

    protected override void LoadActuatorConfiguration()
    {
        // No actuator configuration for the emulator.
    }

    private static void CopyU16(float value, byte[] data, int index)
    {
        // The cast to ushort drops the fraction, e.g. 37000.527 is sent as 37000, the bytes 0x88,
        // 0x90.
        var raw = EndianAwareBitConverter.GetBytes((ushort)value, Endianness.LittleEndian);
        Array.Copy(raw, 0, data, index, 2);
    }

    private RawDspData GetRawData()
    {
        // 0x8000 (32768) is the midpoint of the 16-bit range; fields not given another value start
        // there.
        var center = 0x8000;

        var data = new RawDspData
        {
            AccX = center,
            AccY = center,
            AccZ = center,
            Ax12D = 0f,
            CorX = 37136.72f,
            CorY = center,
            CorZ = center,
            Lc1 = 37000.527f,
            Lc2 = 37000.527f,
            Lc3 = 35698.210f,
            Lc4 = center,
            Ncpw = 0f,
            Nctw = 0f,
            Nupw = 0f,
            Nutw = 0,
        };

        // At most one hint applies. Tilt hints scale CorX and the first three load cells by 0.9
        // and move CorZ or CorY by 436.872; e.g. TiltForward gives CorZ 32768 + 436.872 =
        // 33204.872, sent as 33204. Module hints replace one acceleration axis, and any other hint
        // leaves the baseline.
        switch (Parent.Hint)
        {
            case H2EmulatorHint.TiltForward:
                data.CorX *= 0.9f;
                data.CorZ += 436.872f;
                data.Lc1 *= 0.9f;
                data.Lc2 *= 0.9f;
                data.Lc3 *= 0.9f;
                break;
            case H2EmulatorHint.TiltBack:
                data.CorX *= 0.9f;
                data.CorZ -= 436.872f;
                data.Lc1 *= 0.9f;
                data.Lc2 *= 0.9f;
                data.Lc3 *= 0.9f;
                break;
            case H2EmulatorHint.TiltLeft:
                data.CorX *= 0.9f;
                data.CorY -= 436.872f;
                data.Lc1 *= 0.9f;
                data.Lc2 *= 0.9f;
                data.Lc3 *= 0.9f;
                break;
            case H2EmulatorHint.TiltRight:
                data.CorX *= 0.9f;
                data.CorY += 436.872f;
                data.Lc1 *= 0.9f;
                data.Lc2 *= 0.9f;
                data.Lc3 *= 0.9f;
                break;
            case H2EmulatorHint.ModuleForward:
                data.AccX = 37000;
                break;
            case H2EmulatorHint.ModuleUp:
                data.AccZ = 28000;
                break;
            case H2EmulatorHint.ModuleBack:
                data.AccX = 28000;
                break;
            case H2EmulatorHint.ModuleDown:
                data.AccZ = 37000;
                break;
            case H2EmulatorHint.ModuleLeft:
                data.AccY = 28000;
                break;
            case H2EmulatorHint.ModuleRight:
                data.AccY = 37000;
                break;
        }

        return data;
    }

    private ValueTask HandleGetAnalogReadings(CanData data)
    {
        // Only requests carrying 7 in their third payload byte are answered, and the reply echoes
        // 7 in byte 25.
        if (data.Data.Length < 3 || data.Data[2] != 7)
        {
            return ValueTask.CompletedTask;
        }

        var dspValues = GetRawData();

        var bytes = new byte[27];
        // Ten 16-bit values fill bytes 0 to 19 in the order load cells, acceleration axes, then
        // the Cor axes.
        CopyU16(dspValues.Lc1, bytes, 0);
        CopyU16(dspValues.Lc2, bytes, 2);
        CopyU16(dspValues.Lc3, bytes, 4);
        CopyU16(dspValues.Lc4, bytes, 6);
        CopyU16(dspValues.AccX, bytes, 8);
        CopyU16(dspValues.AccY, bytes, 10);
        CopyU16(dspValues.AccZ, bytes, 12);
        CopyU16(dspValues.CorX, bytes, 14);
        CopyU16(dspValues.CorY, bytes, 16);
        CopyU16(dspValues.CorZ, bytes, 18);
        bytes[21] = (byte)dspValues.Ax12D;
        bytes[21] = (byte)dspValues.Ncpw;
        bytes[22] = (byte)dspValues.Nctw;
        bytes[23] = (byte)dspValues.Nupw;
        bytes[24] = (byte)dspValues.Nutw;
        bytes[25] = 7;

        // Uses command 0xFE and keeps the request's sequence number; the request's receiver takes
        // the slot the version reply fills with Address, and the request's sender gets the reply.
        var canData = new CanData(0xFE, data.SequenceNumber, data.Receiver, data.Sender, bytes);

        return Parent.Send(canData);
    }
}
