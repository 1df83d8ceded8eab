using System.Collections.Generic;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// Provides the manner in which the trait collection object checks for equality.
    /// </summary>
    /// <remarks>
    /// This uses the trait name for checking equality so we can determine if a trait exists in the collection already.
    /// </remarks>
    public class TraitNameEqualityComparer : IEqualityComparer<Trait>
    {
        /// <summary>
        /// Only names are compared, case-sensitively; a null trait throws, and so does a null name
        /// when hashing.
        /// </summary>
        public bool Equals(Trait x, Trait y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(Trait obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
