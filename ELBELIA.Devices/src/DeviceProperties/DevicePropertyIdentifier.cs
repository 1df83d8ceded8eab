/*
 * Wraps a property name in a value type whose equality, hashing and text form depend only on that
 * name, using the default string comparer, which is ordinal and case-sensitive. Strings convert to
 * it explicitly with validation, and it converts back to string implicitly.
 */
using System.Text;

namespace ELBELIA.Devices.DeviceProperties;

public readonly struct DevicePropertyIdentifier(string Name) : IEquatable<DevicePropertyIdentifier>
{
    public string Name { get; init; } = Name;

    public static explicit operator DevicePropertyIdentifier(string name)
    {
        // Null, empty and whitespace-only names are all rejected with ArgumentNullException.
        if (!string.IsNullOrWhiteSpace(name)) return new DevicePropertyIdentifier(name);
        throw new ArgumentNullException(nameof(name));
    }

    public static implicit operator string(DevicePropertyIdentifier identifier) => identifier.Name;

    /// <summary>
    /// Pairs the property with its Value as read at the moment of the call.
    /// </summary>
    public static DevicePropertyValueCapture Capture(IDeviceProperty property) =>
        new(property, property.Value);

    /// <summary>
    /// Produces text of the form DevicePropertyIdentifier { Name = Speed }.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(DevicePropertyIdentifier));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        return true;
    }

    public static bool operator !=(DevicePropertyIdentifier left, DevicePropertyIdentifier right)
    {
        return !(left == right);
    }

    public static bool operator ==(DevicePropertyIdentifier left, DevicePropertyIdentifier right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // A default instance has a null Name; the default comparer hashes it to zero and treats
        // two null names as equal.
        return EqualityComparer<string>.Default.GetHashCode(Name);
    }

    public override bool Equals(object? obj)
    {
        return obj is DevicePropertyIdentifier && Equals((DevicePropertyIdentifier)obj);
    }

    public bool Equals(DevicePropertyIdentifier other)
    {
        return EqualityComparer<string>.Default.Equals(Name, other.Name);
    }

    public void Deconstruct(out string Name)
    {
        Name = this.Name;
    }
}
