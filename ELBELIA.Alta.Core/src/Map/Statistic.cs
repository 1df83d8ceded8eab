using System;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// Represents a statistic and a display name for UI purposes.
    /// </summary>
    public class Statistic
    {
        /// <summary>
        /// Constructs a new instance of a <see cref="Statistic"/>.
        /// </summary>
        /// <param name="name">The name of the statistic.</param>
        /// <param name="displayName">The display name of the statistic.</param>
        public Statistic([System.ComponentModel.Localizable(false)] string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        /// <summary>
        /// The display name of the statistic.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// The name of the statistic.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// <see cref="object.Equals(object)"/>
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality and hashing use only Name; DisplayName is ignored, so two statistics with
            // the same name and different localized labels are equal.
            if(obj == null)
            {
                return false;
            }
            if(ReferenceEquals(this,
                               obj))
            {
                return true;
            }
            // Exact type match, so a subclass instance never equals a base Statistic even with the
            // same name.
            if(obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((Statistic) obj);
        }
        /// <summary>
        /// <see cref="object.GetHashCode()"/>
        /// </summary>
        public override int GetHashCode()
        {
            // Matches Equals, where two null names compare equal.
            if(Name == null)
                return 0;

            return Name.GetHashCode();
        }

        /// <summary>
        /// Sees if two statistics are equal.
        /// </summary>
        protected bool Equals(Statistic other) => string.Equals(Name,
                                                                other.Name);
    }
}
