/*
 * Carries a digital-input CAN frame to preview handlers, which set Handled to skip the default
 * decoding.
 */
namespace ELBELIA.Devices.VCG.Commands;

public class DigitalInputCanDataReceivedEventArgs(CanData canData)
{
    public CanData CanData { get; } = canData;

    public bool Handled { get; set; }
}
