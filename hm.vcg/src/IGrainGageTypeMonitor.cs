/*
 * Receives a device and the event data when that device's GrainGage type changes.
 */
namespace ELBELIA.Devices.VCG;

internal interface IGrainGageTypeMonitor
{
    void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e);
}
