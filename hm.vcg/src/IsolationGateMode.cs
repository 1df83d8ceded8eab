/*
 * States whether the isolation gate rests open or closed. Zero means normally open.
 */
namespace ELBELIA.Devices.VCG;

public enum IsolationGateMode
{
    NormallyOpen = 0,
    NormallyClosed = 1,
}
