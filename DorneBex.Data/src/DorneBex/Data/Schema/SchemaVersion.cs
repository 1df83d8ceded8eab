/*
 * Holds a major.minor schema version that compares by value. The == and != operators go through
 * the static object.Equals, which reaches Equals(SchemaVersion), and ToString writes the same
 * invariant-culture "major.minor" text that Parse reads back.
 */
using System;
using System.Globalization;

namespace DorneBex.Data.Schema
{
    /// <summary>
    /// A major.minor schema version. Versions compare by value, so two instances of 1.3 are equal.
    /// Settable properties and the parameterless constructor let ProjectVersionInfo serialize it.
    /// </summary>
    [Serializable]
    public class SchemaVersion : IEquatable<SchemaVersion>
    {
        public SchemaVersion()
        {
        }

        public SchemaVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; set; }

        public int Minor { get; set; }

        public static bool operator ==(SchemaVersion left, SchemaVersion right)
        {
            // object.Equals returns true when both sides are the same reference, including when
            // both are null, and false when only one is null, before it calls the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(SchemaVersion left, SchemaVersion right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Reads the "major.minor" form written by ToString.
        /// </summary>
        public static SchemaVersion Parse(string value)
        {
            // Only the first two parts are read, so "2" gives 2.0 and "1.3.7" gives 1.3; a part
            // that is not a number makes int.Parse throw.
            var parts = value.Split('.');
            return new SchemaVersion(
                int.Parse(parts[0], CultureInfo.InvariantCulture),
                parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0);
        }

        public bool Equals(SchemaVersion other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return Major == other.Major && Minor == other.Minor;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SchemaVersion);
        }

        public override int GetHashCode()
        {
            // Equal versions give equal hashes; for 1.3 the hash is 397 ^ 3, which is 398.
            return (Major * 397) ^ Minor;
        }

        public override string ToString()
        {
            return Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture);
        }
    }
}
