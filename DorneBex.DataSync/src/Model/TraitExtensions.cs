using System.Linq;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync.Model
{
    /// <summary>
    /// Helper extensions for <see cref="Trait"/> objects.
    /// </summary>
    public static class TraitExtensions
    {
        /// <summary>
        /// Helper function that determines if the given trait is a special logic value trait <see cref="LogicValueTypes.ConditionalLogic"/>.
        /// </summary>
        /// <param name="trait"></param>
        /// <returns></returns>
        public static bool IsFormCondition(this Trait trait) => trait is not null && trait.DataType == DataType.Logic &&
                                                                trait.ValueType == (int)LogicValueTypes.ConditionalLogic;

        /// <summary>
        /// Checks to see if this Link can be considered a subsection.
        /// </summary>
        /// <param name="trait"></param>
        /// <param name="explicitExclusions">If true, then the given exclusions will save this Link from being considered a subsection (i.e the Link is <see cref="LinkValueTypes.HierarchyLevel"/> will be excluded). If false, only the provided types will be considered to be acceptable.</param>
        /// <param name="explicitTypes"></param>
        /// <returns></returns>
        public static bool IsSubsection(this Trait trait, bool explicitExclusions = true,
                                        params LinkValueTypes[]? explicitTypes)
        {
            // Only Link traits can be subsections; a null trait is false.
            if (trait?.DataType == DataType.Link)
            {
                if (explicitTypes is not null && explicitTypes.Length > 0)
                {
                    // In exclusion mode, a missing ValueType becomes 0 and is checked against the
                    // list. A trait that is not excluded falls through to the general subsection
                    // check.
                    if (explicitExclusions)
                    {
                        var isExcluded = explicitTypes.ToList()
                                                      .Contains((LinkValueTypes)trait.ValueType.GetValueOrDefault());
                        if (isExcluded)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // In inclusion mode the list alone decides the result and the general
                        // check is skipped. A missing ValueType never matches.
                        if (!trait.ValueType.HasValue)
                            return false;
                        return explicitTypes.ToList()
                                            .Contains((LinkValueTypes)trait.ValueType.Value);
                    }
                }

                return StorageExtensions.IsSubsection(trait);
            }

            return false;
        }

        /// <summary>
        /// Checks this Link to see if it's a relationship.
        /// </summary>
        /// <param name="trait"></param>
        /// <param name="valueTypes">A type within this list must be a match to return true.</param>
        /// <returns></returns>
        public static bool IsRelationship(this Trait trait, params LinkValueTypes[]? valueTypes)
        {
            if (trait?.DataType != DataType.Link)
                return false;

            // With no types given, any Link counts as a relationship.
            if (valueTypes is null || valueTypes.Length == 0)
                return true;

            // A null ValueType never equals an int, so it never matches.
            return valueTypes.Any(valueType => (int)valueType == trait.ValueType);
        }
            

        /// <summary>
        /// Checks the given trait to see if it's a Related Table To Link record.
        /// </summary>
        /// <param name="trait"></param>
        /// <returns></returns>
        public static bool IsRelatedTable(this Trait trait) => trait?.DataType == DataType.Link &&
                                                               trait.ValueType == (int)LinkValueTypes.RelatedTable;
    }
}
