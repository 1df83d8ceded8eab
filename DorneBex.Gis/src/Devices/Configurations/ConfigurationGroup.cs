/*
 * A node in the configuration group tree that holds child groups and the configurations filed
 * under it. Equality and hashing depend only on GroupKey. The constructor is protected internal,
 * so groups are created inside the assembly, as ConfigurationContainer does, or by subclasses.
 */
using System.Collections.Generic;

namespace DorneBex.Gis.Devices.Configurations
{
    public class ConfigurationGroup
    {
        #region Constructors

        protected internal ConfigurationGroup(int key, string displayName, int sortOrder) {
            GroupKey = key;
            DisplayName = displayName;
            SortOrder = sortOrder;

            Children = new List<ConfigurationGroup>();
            Configurations = new List<ReceiverConfiguration>();
        }

        #endregion Constructors

        #region Properties

        public IList<ConfigurationGroup> Children { get; }

        public IList<ReceiverConfiguration> Configurations { get; }

        public string DisplayName { get; set; }

        public int GroupKey { get; }

        /// <summary>
        /// The setter is protected internal so the container can update the order when a group is
        /// registered again.
        /// </summary>
        public int SortOrder { get; protected internal set; }

        #endregion Properties

        #region Methods

        public override bool Equals(object obj) {
            if (obj is null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // Requires the exact runtime type, so a subclass instance never equals a base instance
            // that has the same key.
            if (obj.GetType() != this.GetType()) {
                return false;
            }

            return Equals((ConfigurationGroup)obj);
        }

        /// <summary>
        /// The hash is the key itself, which agrees with Equals comparing only GroupKey.
        /// </summary>
        public override int GetHashCode() {
            return GroupKey;
        }

        public override string ToString() {
            return string.Format("GroupKey: {0}, DisplayName: {1}", GroupKey, DisplayName);
        }

        protected bool Equals(ConfigurationGroup other) {
            return GroupKey == other.GroupKey;
        }

        #endregion Methods
    }
}
