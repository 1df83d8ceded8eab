/*
 * A node in the configuration tree: a key, display name and sort order, with its child groups and
 * the configurations filed under it. Equality and hash code use only GroupKey plus the exact
 * runtime type, so two instances with the same key compare equal. The constructor is protected
 * internal, so instances are made inside this assembly, as the container does, or by subclasses.
 */
using System.Collections.Generic;

namespace DorneBex.Core.Configurations
{
    public class ConfigurationGroup
    {
        protected internal ConfigurationGroup(int key, string displayName, int sortOrder)
        {
            GroupKey = key;
            DisplayName = displayName;
            SortOrder = sortOrder;
            Children = new List<ConfigurationGroup>();
            Configurations = new List<DeviceConfiguration>();
        }

        public IList<ConfigurationGroup> Children { get; private set; }

        public IList<DeviceConfiguration> Configurations { get; private set; }

        public string DisplayName { get; set; }

        public int GroupKey { get; }

        /// <summary>
        /// The protected internal setter lets the container change the sort order when a group is
        /// registered again.
        /// </summary>
        public int SortOrder { get; protected internal set; }

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type match: an instance of a subclass with the same key is not equal.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ConfigurationGroup) obj);
        }

        public override int GetHashCode()
        {
            return GroupKey;
        }

        public override string ToString()
        {
            return $"GroupKey: {GroupKey}, DisplayName: {DisplayName}";
        }

        protected bool Equals(ConfigurationGroup other)
        {
            return GroupKey == other.GroupKey;
        }
    }
}
