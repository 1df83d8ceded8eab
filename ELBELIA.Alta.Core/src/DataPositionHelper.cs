/*
 * Assembles a DataPosition for one physical range and row from several parts: three identifier
 * values, the display range and row, the navigator's current observer, and a sequence number in
 * the navigator's navigation order. Each await runs after the previous one finishes and uses
 * ConfigureAwait(false), so continuations need not return to the caller's context.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Delegate for getting DataPosition with more context.
    /// </summary>
    public static class DataPositionHelper
    {
        public static async Task<DataPosition> GetDataPosition(int physicalRange, int physicalRow,
            IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, INavigator navigator)
        {
            var plotKey = new PlotKey(physicalRange, physicalRow);

            string id1 = await identifierContext.GetId1Value(plotKey).ConfigureAwait(false);
            string id2 = await identifierContext.GetId2Value(plotKey).ConfigureAwait(false);
            string id3 = await identifierContext.GetId3Value(plotKey).ConfigureAwait(false);

            string rangeRow = await mapStorageAccess.DataExtractor.GetIdentifierValue(
                new IdentifierDataKey("RangeRow", plotKey),
                StringFilterComparison.IsExactly, string.Empty).ConfigureAwait(false);
            // The stored value is split on commas, so "3,7" gives display range "3" and display
            // row "7". Any value without exactly two parts leaves both empty.
            string[] displayRangeRow = rangeRow.Split(',');
            string displayRange = string.Empty;
            string displayRow = string.Empty;
            if (displayRangeRow.Length == 2)
            {
                displayRange = displayRangeRow[0];
                displayRow = displayRangeRow[1];
            }

            // Uses the plot's own sequence number when storage returns one. Otherwise, including
            // when no plot exists for the key, the number is one past the last, so a last number
            // of 41 yields 42.
            int sequenceNumber;
            var plot = await mapStorageAccess.CachedStorage.GetPlot(new PlotKey(physicalRange, physicalRow)).ConfigureAwait(false);
            if (plot != null)
            {
                int? sequenceFromRowBefore = await mapStorageAccess.CachedStorage
                    .GetSequenceNumber(plot.Key, navigator.NavigationOrder, RepetitiveId.None).ConfigureAwait(false);
                if (sequenceFromRowBefore == null)
                {
                    //Danger Zone! This is different from cached-storage's version of this that acts as optimized not-full-row count.
                    int max = await mapStorageAccess.CachedStorage.GetLastSequenceNumber(navigator.NavigationOrder).ConfigureAwait(false);
                    sequenceNumber = max + 1;
                }
                else
                {
                    sequenceNumber = sequenceFromRowBefore ?? 0;
                }
            }
            else
            {
                //Danger Zone! This is different from cached-storage's version of this that acts as optimized not-full-row count.
                int max = await mapStorageAccess.CachedStorage.GetLastSequenceNumber(navigator.NavigationOrder).ConfigureAwait(false);
                sequenceNumber = max + 1;
            }

            var dataPosition = new DataPosition(physicalRange, physicalRow, displayRange, displayRow,
                navigator.CurrentObserver, sequenceNumber, id1, id2, id3);
            return dataPosition;
        }
    }
}
