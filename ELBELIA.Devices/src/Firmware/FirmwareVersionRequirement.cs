/*
 * States which firmware versions are accepted: either one exact version, or a minimum that by
 * default must also share the minimum's major number. Instances come only from the static
 * factories because the constructor is private. Equality and hashing depend on RequiredVersion
 * alone, not on the flags.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;

    public class FirmwareVersionRequirement
    {
        private FirmwareVersionRequirement(FirmwareVersion requiredVersion)
        {
            RequiredVersion = requiredVersion;
            // Major restriction is on by default, but in the exact-version form it has no effect
            // because that check comes first.
            RestrictToMajor = true;
        }

        public bool IsSpecificVersion { get; private set; }

        public FirmwareVersion RequiredVersion { get; set; }

        public bool RestrictToMajor { get; set; }

        public static FirmwareVersionRequirement ForMinimumVersion(FirmwareVersion minimumVersion) =>
            ForMinimumVersion(minimumVersion, true);

        public static FirmwareVersionRequirement ForMinimumVersion(FirmwareVersion minimumVersion, bool restrictToMajor)
        {
            return new FirmwareVersionRequirement(minimumVersion) { RestrictToMajor = restrictToMajor };
        }

        public static FirmwareVersionRequirement ForSpecificVersion(FirmwareVersion exactVersion)
        {
            return new FirmwareVersionRequirement(exactVersion) { IsSpecificVersion = true };
        }

        /// <summary>
        /// The ordering operators compare only version numbers, ignoring release type, build time
        /// and flags.
        /// </summary>
        public static bool operator >(FirmwareVersionRequirement a, FirmwareVersionRequirement b)
        {
            return a.RequiredVersion.Version > b.RequiredVersion.Version;
        }

        public static bool operator <(FirmwareVersionRequirement a, FirmwareVersionRequirement b)
        {
            return a.RequiredVersion.Version < b.RequiredVersion.Version;
        }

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

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((FirmwareVersionRequirement)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return RequiredVersion != null ? RequiredVersion.GetHashCode() : 0;
            }
        }

        public bool IsSatisfiedBy(FirmwareVersion version)
        {
            // A bootloader version never satisfies a requirement, whatever its number.
            return version.ReleaseType != FirmwareReleaseType.Bootloader && IsSatisfiedBy(version.Version);
        }

        public bool IsSatisfiedBy(Version version)
        {
            if (IsSpecificVersion)
            {
                // Exact matching uses Version equality, so 2.1 and 2.1.0 differ because unset
                // components count as -1.
                return version == RequiredVersion.Version;
            }

            // Example for a minimum of 2.1: 2.3 passes; 3.0 passes only without RestrictToMajor;
            // 2.0 fails either way.
            return RestrictToMajor
                ? version >= RequiredVersion.Version && version.Major == RequiredVersion.Version.Major
                : version >= RequiredVersion.Version;
        }

        protected bool Equals(FirmwareVersionRequirement other)
        {
            return Equals(RequiredVersion, other.RequiredVersion);
        }
    }
}
