/*
 * Names a plugin group by a key and a display label, with equality based on the key alone.
 */
using System;

namespace ELBELIA.Plugins
{
    public class PluginGrouping : IEquatable<PluginGrouping>
    {
        public PluginGrouping(string groupName, string groupDisplayName)
        {
            GroupName = groupName;
            GroupDisplayName = groupDisplayName;
        }

        public string GroupDisplayName { get; }
        public string GroupName { get; }

        public bool Equals(PluginGrouping? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // The comparison is ordinal and case-insensitive and ignores the display name, so Data
            // with label "Data Files" equals DATA with label "Other".
            return string.Equals(GroupName, other.GroupName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator ==(PluginGrouping? left, PluginGrouping? right)
        {
            // The static object.Equals handles null on either side, then calls the overridden
            // Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(PluginGrouping? left, PluginGrouping? right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Unlike the typed overload, this one also requires the same runtime type, so a
            // derived instance is never equal through this path.
            if (obj.GetType() != GetType())
                return false;
            return Equals((PluginGrouping)obj);
        }

        public override int GetHashCode()
        {
            // Hashes with the same case-insensitive comparer that Equals uses, so equal groups
            // hash alike; a null name hashes to 0.
            return GroupName is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(GroupName);
        }
    }
}
