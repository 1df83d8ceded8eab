/*
 * Defines an ordered, enum-like type whose instances get an integer index and a name recorded in a
 * shared static registry. Comparison, equality, hashing and the int conversions all work on that
 * index, while ToString returns the recorded name. Names come from the public static fields of the
 * type passed to the protected constructor. The string constructor only accepts names already
 * registered.
 */
using System.ComponentModel;
using System.Reflection;

namespace DorneBex.Licensing;

public class Platform : IComparable<Platform>
{
    public static readonly Platform Default;
    /// <summary>
    /// Maps each registered name to its index. It is created in the static constructor before
    /// Default, so it exists when Default registers itself.
    /// </summary>
    private static readonly Dictionary<string, int> Platforms;

    protected readonly int Index;

    protected Type? DerivedType;

    protected string? VariableName;

    static Platform()
    {
        Platforms = new Dictionary<string, int>();
        Default = new Platform();
    }

    public Platform() : this(typeof(Platform))
    {
    }

    public Platform(string name)
    {
        if (Platforms.ContainsKey(name))
        {
            VariableName = name;
            Index = Platforms[name];
        }
        else
        {
            throw new InvalidEnumArgumentException("platform does not contain '" + name + "'");
        }
    }

    protected Platform(Type type)
    {
        DerivedType = type;
        FieldInfo[] fields = DerivedType.GetFields(BindingFlags.Static | BindingFlags.Public);
        int currIndex = 0;
        // Each new instance takes the current registry size as its index. For the first instance
        // the registry is empty, so Index and currIndex are 0 and the name comes from fields[0].
        Index = Platforms.Count;

        if (Platforms.Count >= 1)
        {
            currIndex = Platforms.Count - 1;
        }

        if (fields.Length > 0 && currIndex < fields.Length)
        {
            VariableName = fields[currIndex].Name;
        }
        else
        {
            VariableName = string.Empty;
        }

        // TryAdd leaves an existing entry unchanged when the name is already registered.
        Platforms.TryAdd(VariableName, Index);
    }

    public int CompareTo(Platform? other)
    {
        return Compare(this, other);
    }

    public static int Compare(Platform? mp1, Platform? mp2)
    {
        // Null sorts before any instance and two nulls compare equal; otherwise the lower index
        // comes first.
        if (mp1 is null && mp2 is null)
        {
            return 0;
        }

        if (mp1 is null)
        {
            return -1;
        }

        if (mp2 is null)
        {
            return 1;
        }

        if (mp1.Index == mp2.Index)
        {
            return 0;
        }

        if (mp1.Index < mp2.Index)
        {
            return -1;
        }

        return 1;
    }

    public static bool operator ==(Platform? p1, Platform? p2)
    {
        return Compare(p1, p2) == 0;
    }

    public static explicit operator int(Platform platform)
    {
        return platform.Index;
    }

    public static explicit operator Platform(int value)
    {
        // Throws IndexOutOfRangeException when no registered platform has this index.
        if (Platforms is null || !Platforms.ContainsValue(value))
        {
            throw new IndexOutOfRangeException($"platform does not contian {value}");
        }

        return new Platform(Platforms.ElementAt(value).Key);
    }

    public static bool operator >(Platform p1, Platform p2)
    {
        return Compare(p1, p2) > 0;
    }

    public static bool operator >=(Platform p1, Platform p2)
    {
        return Compare(p1, p2) >= 0;
    }

    public static bool operator !=(Platform? p1, Platform? p2)
    {
        return !(p1 == p2);
    }

    public static bool operator <(Platform p1, Platform p2)
    {
        return Compare(p1, p2) < 0;
    }

    public static bool operator <=(Platform p1, Platform p2)
    {
        return Compare(p1, p2) <= 0;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if ((object)this == obj)
        {
            return true;
        }

        // Instances must share the exact runtime type, so a derived instance never equals a base
        // instance with the same index.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Platform)obj);
    }

    public override int GetHashCode()
    {
        return Index;
    }

    public override string ToString()
    {
        return VariableName!;
    }

    protected bool Equals(Platform? other)
    {
        if (other == null)
        {
            return false;
        }

        return Index == other.Index;
    }
}
