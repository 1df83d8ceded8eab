/*
 * Defines four reserved identifier names, each with a prebuilt String-typed Identifier carrying a
 * resource display name and a sort order. IsReserved tests a name against all four. The sort
 * orders are RangeRow 1, StdId 2, NavigationSequence 5 and identifierFilter 6.
 */
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map
{
    public static class ReservedIdentifiers
    {
        public const string StandardPlotId = "StdId";
        public const string RangeRow = "RangeRow";
        public const string IdentifierFilter = "identifierFilter";
        public const string NavigationSequence = "NavigationSequence";

        public static bool IsReserved(string identifierName)
        {
            // string.Equals(string) compares ordinally and case-sensitively, so "stdid" is not
            // reserved, and a null name gives false.
            return StandardPlotId.Equals(identifierName) || RangeRow.Equals(identifierName) ||
                   IdentifierFilter.Equals(identifierName) || NavigationSequence.Equals(identifierName);
        }

        /// <summary>
        /// static readonly fixes only the reference. DisplayName and SortOrder are assigned through
        /// the initialiser, so they are settable, and a change made through this shared instance is
        /// seen by every user of it.
        /// </summary>
        public static readonly Identifier RangeRowIdentifier = new Identifier(RangeRow, DataType.String)
                                                               {
                                                                   DisplayName = Resource.Range_Row,
                                                                   SortOrder = 1
                                                               };
        public static readonly Identifier StandardPlotIdIdentifier = new Identifier(StandardPlotId, DataType.String)
                                                                     {
                                                                         DisplayName = Resource.StandardPlotId_PlotId,
                                                                         SortOrder = 2
                                                                     };
        public static readonly Identifier IdentifierFilterIdentifier = new Identifier(IdentifierFilter, DataType.String)
                                                                       {
                                                                           DisplayName = Resource.ReservedIdentifiers_IdentifierFilter_Identifier_Filter,
                                                                           SortOrder = 6
                                                                       };
        public static readonly Identifier NavigationSequenceIdentifier = new Identifier(NavigationSequence, DataType.String)
                                                                         {
                                                                             DisplayName = Resource.NavigationSequence_Sequence__,
                                                                             SortOrder = 5
                                                                         };
    }
}
