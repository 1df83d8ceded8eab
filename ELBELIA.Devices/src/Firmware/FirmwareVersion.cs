/*
 * Identifies a firmware build by version number, an optional build time and an optional release
 * type. Equality covers all three, which is how FirmwareInstaller tells files apart in its version
 * map. The == and != operators go through the same Equals.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;
    using System.Text;
    using ELBELIA.Devices.Properties;

    public class FirmwareVersion : IEquatable<FirmwareVersion>
    {
        public FirmwareVersion(Version version) : this(version, null)
        {
        }

        public FirmwareVersion(Version version, FirmwareReleaseType? releaseType) : this(version, null, releaseType)
        {
        }

        public FirmwareVersion(Version version, DateTime? buildDateTime, FirmwareReleaseType? releaseType)
        {
            Version = version;
            ReleaseType = releaseType;
            BuildDateTime = buildDateTime;
        }

        public DateTime? BuildDateTime { get; }

        public FirmwareReleaseType? ReleaseType { get; }

        public Version Version { get; }

        public bool Equals(FirmwareVersion other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Nullable build times compare equal when both are null.
            return Equals(BuildDateTime, other.BuildDateTime) && ReleaseType == other.ReleaseType &&
                   Version.Equals(other.Version);
        }

        /// <summary>
        /// The number is kept, but ToString shows only the bootloader text for such versions.
        /// </summary>
        public static FirmwareVersion ForBootloader(Version version) =>
            new FirmwareVersion(version, null, FirmwareReleaseType.Bootloader);

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so a derived instance never equals a base one.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((FirmwareVersion)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = BuildDateTime?.GetHashCode() ?? 0;
                hashCode = ((hashCode * 397) ^ ReleaseType?.GetHashCode()) ?? 0;
                hashCode = (hashCode * 397) ^ Version.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            // Bootloader versions print a fixed resource text and ignore the number.
            if (ReleaseType == FirmwareReleaseType.Bootloader)
            {
                return Resource.FirmwareVersion_Bootloader;
            }

            var builder = new StringBuilder();
            builder.Append(Version);

            // A null or Release type prints only the number; any other type adds a space and the
            // enum member name after it.
            if (ReleaseType.HasValue && ReleaseType.Value != FirmwareReleaseType.Release)
            {
                builder.AppendFormat(" {0}", ReleaseType);
            }

            return builder.ToString();
        }

        public static bool operator ==(FirmwareVersion left, FirmwareVersion right)
        {
            // The static object.Equals gives true for two nulls and false for one null, and
            // otherwise calls the overridden Equals.
            return Equals(left, right);
        }

        public static bool operator !=(FirmwareVersion left, FirmwareVersion right)
        {
            return !Equals(left, right);
        }
    }
}
