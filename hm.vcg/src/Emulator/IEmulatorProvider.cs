/*
 * Creates emulators. Because T is covariant, a provider of a derived emulator can be used where a
 * provider of a base emulator is expected.
 */
namespace ELBELIA.Devices.VCG.Emulator;

public interface IEmulatorProvider<out T>
    where T : global::ELBELIA.Devices.VCG.Emulator.Emulator
{
    T Create();
}
