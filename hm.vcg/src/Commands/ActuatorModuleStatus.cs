/*
 * Holds one actuator module's reported number, bus address, current status and prior status as an
 * immutable value. Equality and hashing use only the address, so two instances with different
 * numbers or statuses compare equal when their addresses match. The == and != operators go through
 * object.Equals, which handles nulls and the exact-type check before the typed Equals.
 */
using System;

namespace ELBELIA.Devices.VCG.Commands;

public class ActuatorModuleStatus : IEquatable<ActuatorModuleStatus>
{
    public ActuatorModuleStatus(int moduleNumber, byte address, ModuleStatus status, ModuleStatus previousStatus)
    {
        ModuleNumber = moduleNumber;
        Address = address;
        Status = status;
        PreviousStatus = previousStatus;
    }

    public byte Address { get; }
    public int ModuleNumber { get; }
    public ModuleStatus PreviousStatus { get; }
    public ModuleStatus Status { get; }

    public bool Equals(ActuatorModuleStatus other)
    {
        if (ReferenceEquals(other, null))
            return false;
        if (ReferenceEquals(this, other))
            return true;

        // Only Address decides equality, which matches GetHashCode below, so dictionaries and sets
        // collapse entries by address alone.
        return Address == other.Address;
    }

    #region Overrides

    public static bool operator ==(ActuatorModuleStatus left, ActuatorModuleStatus right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ActuatorModuleStatus left, ActuatorModuleStatus right)
    {
        return !Equals(left, right);
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != GetType())
            return false;
        return Equals((ActuatorModuleStatus) obj);
    }

    public override int GetHashCode()
    {
        return Address.GetHashCode();
    }

    #endregion
}
