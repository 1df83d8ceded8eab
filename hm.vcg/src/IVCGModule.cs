/*
 * A module that can communicate with the device and reads or writes values by property name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices.VCG;

public interface IVCGModule : IDeviceModule, IVCGCommunication
{
    bool IsEnabled { get; }

    /// <summary>
    /// CallerMemberName fills in propertyName with the calling member's name, so a property getter
    /// can call GetValue with no name. MaybeNull allows the result to be a default value.
    /// </summary>
    [return: MaybeNull]
    T GetValue<T>([CallerMemberName] string? propertyName = null);

    void SetValue<T>(T value, [CallerMemberName] string? propertyName = null);
    void TrySetValue<T>(T value, bool coerce = false, [CallerMemberName] string? propertyName = null);
}
