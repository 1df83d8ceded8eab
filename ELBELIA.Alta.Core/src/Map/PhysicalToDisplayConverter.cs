/*
 * Converts plot coordinates between physical positions, which are 1-based range and row counters
 * inside the map, and display positions, which are the numbers shown to users and are built from
 * the map's start position and increments. The conversion runs in both directions and accepts
 * either integer or string input. It also computes a standard plot id from a physical position,
 * and in reverse finds the physical position of an id by estimating a range or row and scanning
 * around it. Four-row maps put two physical rows on one display row and mark the even one with the
 * filler char. Each instance keeps a plot-id offset and a cache of id-to-position matches for its
 * whole lifetime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map
{
    public class PhysicalToDisplayConverter
    {
        /// <summary>
        /// Translates to a "filler char", which is used to differentiate between 2 plots side by side, in same range, when they are in the database as the same
        /// position
        /// </summary>
        public const string FillerChar = "x";
        /// <summary>
        /// Offset between the arithmetic id guess for position (1,1) and the map's
        /// StartingPlotIdentifier. It is set by the first CalculateStandardPlotId call and
        /// subtracted from every later result, so (1,1) always maps to StartingPlotIdentifier.
        /// </summary>
        private int? _plotIdError;

        /// <summary>
        /// Cache from each standard plot id computed during a search to its physical position. The
        /// first position recorded for an id is kept, and CalculatePhysicalPosition(int) checks
        /// this cache before it searches.
        /// </summary>
        private readonly Dictionary<int, PlotPosition> _stdPlotIdToPlotPositionList = new Dictionary<int, PlotPosition>();

        /// <summary>
        /// Passing a sub-map turns on sub-plot mode. Within this class, that mode only changes
        /// which start position the display-to-physical range and row conversions subtract;
        /// increments and bounds still come from the main map.
        /// </summary>
        public PhysicalToDisplayConverter(MapInfo currentMapInfo, SubMapInfo currentSubMapInfo = null)
        {
            CurrentSelectedMap = currentMapInfo;

            if(currentSubMapInfo != null)
            {
                InSubPlotMode = true;
                CurrentSubPlotInfo = currentSubMapInfo;
            }
        }

        public MapInfo CurrentSelectedMap { get; }

        public SubMapInfo CurrentSubPlotInfo { get; }

        public bool InSubPlotMode { get; }

        /// <summary>
        /// To translate from the database stored position for a given physical / display position into a ranger string, which can then be taken apart into: 
        /// range, row, and potentially fillerChar
        /// For example: 5,3
        /// </summary>
        /// <param name="fourRowString"></param>
        /// <returns></returns>
        public static string GetRangeFromFourRowString(string fourRowString)
        {
            // Blank input, or input without a comma, yields null rather than throwing; for "5,3x"
            // the range part is "5".
            if(string.IsNullOrWhiteSpace(fourRowString) || !fourRowString.Contains(','))
            {
                return null;
            }

            return fourRowString.Split(',')[0].Trim();
        }

        /// <summary>
        /// To translate from the database stored position for a given physical / display position into a row string, which can then be taken apart into: 
        /// range, row, and potentially fillerChar
        /// For example: 5,3
        /// </summary>
        /// <param name="fourRowString"></param>
        /// <returns></returns>
        public static string GetRowFromFourRowString(string fourRowString)
        {
            if (string.IsNullOrWhiteSpace(fourRowString) || !fourRowString.Contains(','))
            {
                return null;
            }

            // The comma check above guarantees a second segment. Any filler char stays attached,
            // so "5,3x" gives "3x", and anything after a second comma is ignored.
            return fourRowString.Split(',')[1].Trim();
        }

        /// <summary>
        /// True only when the first x, after lower-casing, is also the last character and is not
        /// the first one: "3x" and "3X" count as fillers, while "x" and "3xx" do not. A null
        /// argument throws NullReferenceException at ToLowerInvariant.
        /// </summary>
        public static bool IsFiller(string displayRow)
        {
            displayRow = displayRow.ToLowerInvariant();
            var fillerIndex = displayRow.IndexOf(FillerChar, StringComparison.Ordinal);
            if(fillerIndex > 0 && fillerIndex == displayRow.Length - 1)
            {
                return true;
            }

            return false;
        }

        public static string TrimFillerChar(string column)
        {
            if (IsFiller(column)) //Remove range and filler characters from display (4 row plots)
            {
                // Replace removes each lowercase x in the string, so "12x" becomes "12".
                column = column.Replace(FillerChar, string.Empty);
            }
            return column;
        }

        /// <summary>
        /// A double counts as whole when its remainder modulo 1 is zero: 3.0 passes, 3.5 does not.
        /// </summary>
        private static bool IsInteger(double value)
        {
            return value % 1 == 0;
        }

        public PlotPosition CalculateDisplayPosition(PlotPosition physicalPosition)
        {
            // Each axis is converted and bounds-checked on its own, so an out-of-map range and an
            // out-of-map row throw different exception types. An even four-row physical row loses
            // its parity here; CalculateDisplayStringPosition restores it with the filler char.
            return new PlotPosition(CalculateDisplayRangePosition(physicalPosition.Range), CalculateDisplayRowPosition(physicalPosition.Row));
        }

        /// <summary>
        /// Maps physical range p to (p - 1) * RangeIncrement + start range, with no bounds check.
        /// For example, start 10, increment 2 and p = 3 give 14. With no map the result is 0.
        /// </summary>
        public int CalculateDisplayRangePositionUnchecked(int physicalRange)
        {
            if(CurrentSelectedMap == null)
            {
                return 0;
            }

            return (physicalRange - 1) * CurrentSelectedMap.RangeIncrement + CurrentSelectedMap.StartPlotPosition.Range;
        }

        public int CalculateDisplayRangePosition(int physicalRange)
        {
            if (CurrentSelectedMap == null)
            {
                return 0;
            }
            // Valid physical ranges run from 1 to RangesDeep inclusive; a null map returns 0
            // before this check.
            if (physicalRange > CurrentSelectedMap.MapSize.RangesDeep || physicalRange < 1)
            {
                throw new PlotPositionRangeException(Resource.RangeIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRangePosition);
            }

            return CalculateDisplayRangePositionUnchecked(physicalRange);
        }

        public string CalculateDisplayRangePosition(string physicalRange)
        {
            // int.TryParse without a provider parses in the current culture, which matches the
            // CurrentCulture formatting of the result.
            if(!int.TryParse(physicalRange, out var physicalRangeAsInt))
            {
                throw new PlotPositionRangeException(Resource.InvalidRangeValue);
            }

            var displayRange = CalculateDisplayRangePosition(physicalRangeAsInt);
            return displayRange.ToString(CultureInfo.CurrentCulture);
        }

        public int CalculateDisplayRowPositionUnchecked(int physicalRow)
        {
            if(CurrentSelectedMap == null)
            {
                return 0;
            }

            var increment = CurrentSelectedMap.RowIncrement;
            // In a four-row map two physical rows share one display row. An even row is moved down
            // to the odd row before it, so (p - 1) is even and the halving is exact. With start
            // row 1 and increment 2, physical rows 3 and 4 both give (3 - 1) * 2 / 2 + 1 = 3.
            if(CurrentSelectedMap.MapType == MapType.FourRow)
            {
                var isEven = physicalRow % 2 == 0;
                if(isEven)
                {
                    physicalRow--;
                }

                return (physicalRow - 1) * increment / 2 + CurrentSelectedMap.StartPlotPosition.Row;
            }


            // Any other map type uses (p - 1) * RowIncrement + start row: start 1, increment 2 and
            // p = 3 give 5.
            return (physicalRow - 1) * increment + CurrentSelectedMap.StartPlotPosition.Row;
        }

        public int CalculateDisplayRowPosition(int physicalRow)
        {
            if (CurrentSelectedMap == null)
            {
                return 0;
            }
            // Bounds are counted in physical rows, so in a four-row map both rows of each pair
            // fall inside 1 to RowsWide.
            if(physicalRow < 1 || physicalRow > CurrentSelectedMap.MapSize.RowsWide)
            {
                throw new PlotPositionRowException(Resource.RowIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRowPosition);
            }
            return CalculateDisplayRowPositionUnchecked(physicalRow);
        }

        public string CalculateDisplayRowPosition(string physicalRow)
        {
            // Four-row maps take a separate path that appends the filler char for even physical
            // rows; other maps return plain digits.
            if(CurrentSelectedMap.MapType == MapType.FourRow)
            {
                return CalculateDisplayRowFourRow(physicalRow);
            }

            if (!int.TryParse(physicalRow, out var physicalRowAsInt))
            {
                throw new PlotPositionRowException(Resource.InvalidRowValue);
            }
            var displayRow = CalculateDisplayRowPosition(physicalRowAsInt);
            return displayRow.ToString(CultureInfo.CurrentCulture);
        }

        public string CalculateDisplayStringPosition(PlotPosition plotPosition)
        {
            PlotPosition displayPosition = CalculateDisplayPosition(plotPosition);
            // The filler char is chosen from the physical row, because the display row no longer
            // shows which row of the pair it came from. Physical (2,4) in a four-row map starting
            // at (1,1), with range increment 1 and row increment 2, renders as "2, 3x".
            if(CurrentSelectedMap.MapType == MapType.FourRow && plotPosition.Row % 2 == 0)
            {
                return $"{displayPosition}{FillerChar}";
            }
            
            return $"{displayPosition}";
        }

        public PlotPosition CalculatePhysicalPosition(PlotPosition displayPosition)
        {
            // Range and row go through the integer overloads, which reject display values that
            // fall between increments or outside the map.
            return new PlotPosition(CalculatePhysicalRangePosition(displayPosition.Range), CalculatePhysicalRowPosition(displayPosition.Row));
        }

        public PlotPosition CalculatePhysicalPosition(int standardPlotId)
        {
            // Ids met during any earlier search are answered straight from the cache.
            if(_stdPlotIdToPlotPositionList.TryGetValue(standardPlotId, out PlotPosition foundPlotPosition))
            {
                return foundPlotPosition;
            }

            // Estimates the range (horizontal) or row (vertical) to search first; a zero
            // RepIncrement or PlotIncrement throws DivideByZeroException here. Example with
            // RepIncrement 100, PlotIncrement 1 and PlotsPerRep 20: id 107 gives plotIdInRep 7,
            // first id 100, rep ordinal 1, last id 20 and ordinalNumberInRepMap 20 - (20 - 7) = 7.
            var plotIdInRep = (standardPlotId % CurrentSelectedMap.RepIncrement) / CurrentSelectedMap.PlotIncrement;
            var firstPlotIdInThisRep = standardPlotId - (plotIdInRep * CurrentSelectedMap.PlotIncrement);
            var ordinalNumberOfRepWeAreIn = firstPlotIdInThisRep / CurrentSelectedMap.RepIncrement;
            var lastPlotIdInThisRep = CurrentSelectedMap.PlotsPerRep * ordinalNumberOfRepWeAreIn;
            var ordinalNumberInRepMap = lastPlotIdInThisRep - (CurrentSelectedMap.PlotsPerRep - plotIdInRep);

            // Returned as it is when the layout or direction matches no case below.
            PlotPosition requestedPlotPosition = new PlotPosition(1, 1); // sane default

            switch (CurrentSelectedMap.PatternDirection)
            {
                case PatternDirection.Horizontal:
                #region Horizontal
                    switch(CurrentSelectedMap.LayoutPattern)
                    {
                        case LayoutPattern.Sequential:
                        case LayoutPattern.Serpentine:
                        #region Normal or Conservation
                        // Ceiling division turns the ordinal into a range. With 4 rows, 7 / 4 = 1,
                        // plus 1 for the remainder, gives range 2, where Sequential index 7 sits
                        // at (2,3); with StartingPlotIdentifier 101 that position computes to id
                        // 107.
                        int range = ordinalNumberInRepMap / CurrentSelectedMap.MapSize.RowsWide;
                        if(ordinalNumberInRepMap % CurrentSelectedMap.MapSize.RowsWide != 0)
                        {
                            range++;
                        }

                        // On a miss, FindPlotPositionInRange leaves requestedPlotPosition
                        // untouched, but it still caches every id it computes.
                        if(!FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition))
                        {
                            // When the estimate r lies between 1 and RangesDeep - 1, the order is
                            // r, then r + 1, then r - 1 (or 3 when r is 1), then a wider scan.
                            if(range >= 1 && range < CurrentSelectedMap.MapSize.RangesDeep)
                            {
                                // look in ranges before the one we did
                                range++; // search above before looking below
                                if (!FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition))
                                {
                                    // range now holds r + 1. A value of 2 means r was 1, so there
                                    // is no lower range and range 3 is tried instead.
                                    if(range == 2)
                                    {
                                        range++;
                                    }
                                    else
                                    {
                                        range -= 2;
                                    }

                                    if (!FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition))
                                    {
                                        // range 1 here means r was 2, so ranges 1 to 3 have been
                                        // tried and the scan goes on from 4.
                                        if(range == 1)
                                        {
                                            range += 3;
                                            bool found = false;
                                            // Runs through RangesDeep, so the last range is also
                                            // scanned on this path.
                                            for(;!found && range <= CurrentSelectedMap.MapSize.RangesDeep; range++)
                                            {
                                                found = FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition);
                                            }

                                            if(!found)
                                            {
                                                throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                            }
                                        }
                                        else // we looked to the left by 1, now we need to skip left by 2
                                        {
                                            // searchedRange is 3 when r was 1, and r - 1
                                            // otherwise. If no range matches,
                                            // PositionNotFoundException is thrown.
                                            var searchedRange = range;
                                            // Restarts from range 1 and skips the range already
                                            // searched.
                                            range = 1;
                                            bool found = false;
                                            while (!found && range <= CurrentSelectedMap.MapSize.RangesDeep)
                                            {
                                                found = FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition);
                                                if(range + 1== searchedRange)
                                                {
                                                    range += 2;
                                                }
                                                else
                                                {
                                                    range++;
                                                }
                                            }

                                            if (!found)
                                            {
                                                throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                            }
                                        }
                                    }
                                }
                            }
                            else // we're at the end of the map and didn't find it, so go downward 
                            {
                                // Reached when r is at least RangesDeep or below 1. The range one
                                // lower is tried first, then the loop below walks down to range 1
                                // and throws if nothing matches.
                                range--;
                                if (!FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition))
                                {
                                    range--;
                                    bool found = false;
                                    while(!found && range >= 1)
                                    {
                                        found = FindPlotPositionInRange(standardPlotId, range, ref requestedPlotPosition);
                                        if(!found)
                                        {
                                            range--;
                                        }
                                    }

                                    if (!found)
                                    {
                                        throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                    }
                                }
                            }
                        }
                        #endregion Normal or Conservation
                        break;
                    }
                #endregion Horizontal
                    break;
                case PatternDirection.Vertical:
                #region Vertical
                    switch (CurrentSelectedMap.LayoutPattern)
                    {
                        case LayoutPattern.Sequential:
                        case LayoutPattern.Serpentine:
                        #region Normal/conservation
                        // Mirrors the horizontal search with rows in place of ranges. The ordinal
                        // divided by RangesDeep, rounded up, picks the first row, and each probe
                        // walks every range of one row.
                        int row = ordinalNumberInRepMap / CurrentSelectedMap.MapSize.RangesDeep;
                        if (ordinalNumberInRepMap % CurrentSelectedMap.MapSize.RangesDeep != 0)
                        {
                            row++;
                        }

                        if (!FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition))
                        {
                            // The same order as the horizontal case: estimated row, next row,
                            // previous row (or row 3 when the estimate is 1), then a scan of the
                            // rest.
                            if (row >= 1 && row < CurrentSelectedMap.MapSize.RowsWide)
                            {
                                // look in rows before the one we did
                                row++; // search above before looking below
                                if (!FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition))
                                {
                                    if (row == 2)
                                    {
                                        row++;
                                    }
                                    else
                                    {
                                        row -= 2;
                                    }

                                    if (!FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition))
                                    {
                                        if (row == 1)
                                        {
                                            row += 3;
                                            bool found = false;
                                            for (; !found && row <= CurrentSelectedMap.MapSize.RowsWide; row++)
                                            {
                                                found = FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition);
                                            }

                                            if (!found)
                                            {
                                                throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                            }
                                        }
                                        else // we looked to the left by 1, now we need to skip left by 2
                                        {
                                            var searchedRow = row;
                                            row = 1;
                                            bool found = false;
                                            // Like the matching horizontal loop, this condition
                                            // includes RowsWide.
                                            while (!found && row <= CurrentSelectedMap.MapSize.RowsWide)
                                            {
                                                found = FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition);
                                                if (row + 1 == searchedRow)
                                                {
                                                    row += 2;
                                                }
                                                else
                                                {
                                                    row++;
                                                }
                                            }

                                            if (!found)
                                            {
                                                throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                            }
                                        }
                                    }
                                }
                            }
                            else // we're at the end of the map and didn't find it, so go downward 
                            {
                                // The estimate is at least RowsWide or below 1: try the row one
                                // lower, then walk down to row 1.
                                row--;
                                if (!FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition))
                                {
                                    row--;
                                    bool found = false;
                                    while (!found && row >= 1)
                                    {
                                        found = FindPlotPositionInRow(standardPlotId, row, ref requestedPlotPosition);
                                        if (!found)
                                        {
                                            row--;
                                        }
                                    }

                                    if (!found)
                                    {
                                        throw new PositionNotFoundException(Resource.StandardPlotIdNotFoundInMap);
                                    }
                                }
                            }
                        }
                        #endregion Normal/conservation
                        break;
                    }
                #endregion Vertical
                    break;
            }

            return requestedPlotPosition;
        }

        /// <summary>
        /// Inverts the display formula as physical = (display - start + increment) / increment. The
        /// result is kept as a double so callers can reject values between increments: with start
        /// 10 and increment 2, display 14 gives 3.0 and display 15 gives 3.5. In sub-plot mode the
        /// sub-map's start range is used with the main map's increment.
        /// </summary>
        public double CalculatePhysicalRangePositionUnchecked(int displayRange)
        {
            if(CurrentSelectedMap.RangeIncrement == 0)
            {
                throw new DivideByZeroException(Resource.MapRowIncrementCanNotBeZero);
            }

            int adjustBy = InSubPlotMode
                               ? CurrentSubPlotInfo.StartPlotPosition.Range
                               : CurrentSelectedMap.StartPlotPosition.Range;
            int denominator = CurrentSelectedMap.RangeIncrement;


            return (double) (displayRange - adjustBy + denominator) / denominator;
        }

        public int CalculatePhysicalRangePosition(int displayRange)
        {
            double adjustedRange = CalculatePhysicalRangePositionUnchecked(displayRange);

            // A fractional result means the display value is off the increment grid
            // (InvalidRangeValue); a whole result outside 1 to RangesDeep gives
            // RangeIsOutOfBounds.
            if(IsInteger(adjustedRange))//evenly divisible
            {
                if(adjustedRange <= CurrentSelectedMap.MapSize.RangesDeep && adjustedRange > 0)//within range
                {
                    return (int)adjustedRange;
                }
                else//not within range of map
                {
                    throw new PlotPositionRangeException(Resource.RangeIsOutOfBounds);
                }
            }
            else
            {
                throw new PlotPositionRangeException(Resource.InvalidRangeValue);
            }
        }

        public int CalculatePhysicalRangePosition(string displayRange)
        {
            // Null or non-numeric text, parsed in the current culture, throws before any
            // arithmetic.
            if (displayRange == null || !int.TryParse(displayRange, out var displayRangeAsInt))
            {
                throw new PlotPositionRangeException(Resource.DisplayRangeIsNotARecognizedValue);
            }

            return CalculatePhysicalRangePosition(displayRangeAsInt);
        }

        /// <summary>
        /// Row counterpart of the range conversion: start row 1 and increment 2 turn display 5 into
        /// (5 - 1 + 2) / 2 = 3.0.
        /// </summary>
        public double CalculatePhysicalRowPositionUnchecked(int displayRow)
        {
            if(CurrentSelectedMap.RowIncrement == 0)
            {
                throw new DivideByZeroException(Resource.MapRowIncrementCanNotBeZero);
            }

            int adjustBy = InSubPlotMode ? CurrentSubPlotInfo.StartPlotPosition.Row : CurrentSelectedMap.StartPlotPosition.Row;
            int denominator = CurrentSelectedMap.RowIncrement;

            return (double) (displayRow - adjustBy + denominator) / denominator;
        }

        public int CalculatePhysicalRowPosition(int displayRow)
        {
            double adjustedRow = CalculatePhysicalRowPositionUnchecked(displayRow);

            // The same two checks as for ranges, with bounds of 1 to RowsWide.
            if (IsInteger(adjustedRow))
            {
                if (adjustedRow <= CurrentSelectedMap.MapSize.RowsWide && adjustedRow > 0)
                {
                    return (int) adjustedRow;
                }
                
                throw new PlotPositionRowException(Resource.RowIsOutOfBounds);
            }
            
            throw new PlotPositionRowException(Resource.InvalidRowValue);
        }

        public int CalculatePhysicalRowPosition(string displayRowString)
        {
            if(string.IsNullOrWhiteSpace(displayRowString))
            {
                throw new PlotPositionRowException(Resource.InvalidRowValue);
            }
            // Four-row display rows may carry the filler char, so they are decoded separately into
            // one of the two physical rows of a pair.
            if(CurrentSelectedMap.MapType == MapType.FourRow)
            {
                return CalculatePhysicalRowFromFourRowRow(displayRowString);
            }

            if(!int.TryParse(displayRowString, out var displayRowAsInt))
            {
                throw new PlotPositionRowException(Resource.InvalidRowValue);
            }
            return CalculatePhysicalRowPosition(displayRowAsInt);
        }

        /// <summary>
        /// Calculates stdId for a given PlotPosition (range,row) based on the CurrentSelectedMap ()
        /// </summary>
        /// <param name="plotPosition"></param>
        /// <returns></returns>
        public int CalculateStandardPlotId(PlotPosition plotPosition)
        {
            // With a pass width of 1, dividing by passWidth changes nothing and the modulo term is
            // always 0. Horizontal Sequential therefore reduces to RowsWide * (range - 1) + (row -
            // 1) + 1.
            const int passWidth = 1;
            // Stays 0 when the layout or direction matches none of the cases below.
            var plotIndex = 0;

            switch(CurrentSelectedMap.LayoutPattern)
            {
                case LayoutPattern.Sequential:
                    switch (CurrentSelectedMap.PatternDirection)
                    {
                        case PatternDirection.Horizontal:
                            // With 4 rows, position (2,3) gives 4 * 1 + 2 + 0 + 1 = 7.
                            plotIndex = CurrentSelectedMap.MapSize.RowsWide * ((plotPosition.Range - 1) / passWidth) +
                                        (plotPosition.Row - 1) +
                                        ((plotPosition.Range - 1) % passWidth) + 1;
                            break;
                        case PatternDirection.Vertical:
                            // Counts down the ranges of each row first: with 5 ranges, position
                            // (2,3) gives 5 * 2 + 1 + 0 + 1 = 12.
                            plotIndex = CurrentSelectedMap.MapSize.RangesDeep * ((plotPosition.Row - 1) / passWidth) +
                                        (plotPosition.Range - 1) +
                                        ((plotPosition.Row - 1) % passWidth) + 1;
                            break;
                    }

                    break;

                case LayoutPattern.Serpentine:
                    switch (CurrentSelectedMap.PatternDirection)
                    {
                        case PatternDirection.Horizontal:
                            var rangeIndex = plotPosition.Range - 1;
                            // Every second range (odd zero-based index) runs in reverse. With 4
                            // rows, position (2,3) gives 4 * 1 + (4 - 3) + 0 + 1 = 6, where
                            // Sequential gives 7.
                            var isOddRowCount = (rangeIndex % 2) == 1;
                            plotIndex = CurrentSelectedMap.MapSize.RowsWide*((plotPosition.Range - 1)/passWidth) +
                                        (isOddRowCount
                                             ? (CurrentSelectedMap.MapSize.RowsWide - plotPosition.Row)
                                             : (plotPosition.Row - 1)) +
                                        ((plotPosition.Range - 1) % passWidth) + 1;
                            break;
                        case PatternDirection.Vertical:
                            var rowIndex = plotPosition.Row - 1;
                            // Every second row runs its ranges in reverse. With 5 ranges, position
                            // (2,2) gives 5 * 1 + (5 - 2) + 0 + 1 = 9.
                            var isOddRangeCount = (rowIndex % 2) == 1;
                            plotIndex = CurrentSelectedMap.MapSize.RangesDeep*((plotPosition.Row - 1)/passWidth) +
                                        (isOddRangeCount
                                             ? (CurrentSelectedMap.MapSize.RangesDeep - plotPosition.Range)
                                             : (plotPosition.Range - 1)) +
                                        ((plotPosition.Row - 1) % passWidth) + 1;
                            break;
                    }
                    break;
            }

            var repInOrder = CurrentSelectedMap.StartingPlotIdentifier / CurrentSelectedMap.RepIncrement;//# or reps from the beginning (Ex StdId 5201 with 200 plots per rep would be 26 (5200/200))
            var plotInRep = CurrentSelectedMap.StartingPlotIdentifier % CurrentSelectedMap.RepIncrement;//index plot is away from start of rep (Ex StdId 5201 is index 1 since It's at the beginning of a rep)
            var repInMapIndex = (plotIndex + (CurrentSelectedMap.PlotsPerRep - 1)) / CurrentSelectedMap.PlotsPerRep;//What rep is this plot in relative to the Map (Plotindex 21 with 20 plots per rep would be in rep 2)
            
            var plotIndexModPlotsPerRep = plotIndex - ((repInMapIndex - 1) * CurrentSelectedMap.PlotsPerRep);//what index is this plot in the reps ongoing (Plotindex 850 with 200 plots per rep would be index 50)
            // With StartingPlotIdentifier 101, RepIncrement 100, PlotIncrement 1, PlotsPerRep 20
            // and plot index 7, this gives repInOrder 1, plotInRep 1, repInMapIndex 1, index in
            // rep 7, and a guess of 100 + 7 = 107.
            var plotIdGuess = ((repInOrder + (repInMapIndex - 1)) * CurrentSelectedMap.RepIncrement) + ((plotInRep + (plotIndexModPlotsPerRep - 1)) * CurrentSelectedMap.PlotIncrement);//plot id we expect filterStart = 48011, filterIncrement = 20203
            
            //if 1,1 is selected we want to set the error
            if(_plotIdError == null)
            {
                if(plotPosition != null && plotPosition.Range == 1 && plotPosition.Row == 1)
                {
                    // With StartingPlotIdentifier 5201, RepIncrement 200 and PlotIncrement 10,
                    // position (1,1) guesses 26 * 200 + 1 * 10 = 5210. The offset becomes 9, so
                    // (1,1) returns 5201.
                    _plotIdError = plotIdGuess - CurrentSelectedMap.StartingPlotIdentifier;
                }
                else
                {
                    // Recursing with (1,1) sets the offset before the subtraction below; the value
                    // that call returns is discarded.
                    CalculateStandardPlotId(new PlotPosition(1, 1));
                }
            }

            return plotIdGuess - _plotIdError.Value;
        }

        /// <summary>
        /// Turns a four-row display string into a physical position. The text must be digits, a
        /// comma and digits with an optional trailing x, with no spaces. A trailing x selects the
        /// even physical row of the pair, and no x selects the odd one. With start (1,1), range
        /// increment 1 and row increment 2, "5,3" gives (5,3) and "5,3x" gives (5,4). Start and
        /// increments come from the main map, and the result is not bounds-checked.
        /// </summary>
        public PlotPosition FourRowCalculatePhysical(string position)
        {
            var x = false;
            var r = new Regex(@"^\d+,\d+x?$", RegexOptions.IgnoreCase);
            if(!r.IsMatch(position))
            {
                throw new PlotPositionException(Resource.PlotPositionIsNotARecognizedPosition);
            }

            var segments = position.Split(',');
            var isX = segments[1].IndexOf('x');
            if(isX != -1)
            {
                x = true;
                segments[1] = segments[1].Trim('x');
            }

            if(!int.TryParse(segments[0], out var displayRange))
            {
                throw new PlotPositionRangeException(Resource.InvalidRangeValue);
            }

            if(!int.TryParse(segments[1], out var displayRow))
            {
                throw new PlotPositionRowException(Resource.InvalidRowValue);
            }

            if(x)
            {
                displayRow = (displayRow - CurrentSelectedMap.StartPlotPosition.Row + CurrentSelectedMap.RowIncrement) * 2 / CurrentSelectedMap.RowIncrement;
            }
            else
            {
                displayRow = (displayRow - CurrentSelectedMap.StartPlotPosition.Row + CurrentSelectedMap.RowIncrement) * 2 / CurrentSelectedMap.RowIncrement - 1;
            }

            // Integer division means a range between increments rounds down rather than throwing:
            // start 10, increment 2 and display 15 give 7 / 2 = 3.
            displayRange = (displayRange - CurrentSelectedMap.StartPlotPosition.Range + CurrentSelectedMap.RangeIncrement) / CurrentSelectedMap.RangeIncrement;

            return new PlotPosition(displayRange, displayRow);
        }

        /// <summary>
        /// Converts the row with the bounds check of the integer overload, then marks even physical
        /// rows with the filler char: physical 4, with start row 1 and increment 2, gives "3x".
        /// </summary>
        private string CalculateDisplayRowFourRow(string physicalRow)
        {
            if(!int.TryParse(physicalRow, out int physicalRowAsInt))
            {
                throw new PlotPositionRowException(Resource.RowIsNotInAValidFormat_PhysicalToDisplayConverter_CalculateDisplayRowFourRow);
            }

            var displayRow = CalculateDisplayRowPosition(physicalRowAsInt);
            var result = displayRow.ToString(CultureInfo.CurrentCulture);
            if (physicalRowAsInt % 2 == 0)
            {
                result += FillerChar;
            }

            return result;
        }

        /// <summary>
        /// Inverse of CalculateDisplayRowFourRow. Lower-casing first lets "3X" count as a filler,
        /// and removing any x sets isX. The multiply by 2 comes before the division by the
        /// increment: with start 1 and increment 2, "3x" gives (3 - 1 + 2) * 2 / 2 = 4 and "3"
        /// gives 3.
        /// </summary>
        private int CalculatePhysicalRowFromFourRowRow(string displayRowString)
        {
            var filtered = displayRowString.ToLowerInvariant().Replace(FillerChar, string.Empty);
            var isX = filtered.Length < displayRowString.Length;

            if(!int.TryParse(filtered, out var displayRow))
            {
                throw new PlotPositionRowException(Resource.InvalidRowValue);
            }

            if(isX)
            {
                displayRow = (displayRow - CurrentSelectedMap.StartPlotPosition.Row + CurrentSelectedMap.RowIncrement) * 2 / CurrentSelectedMap.RowIncrement;
            }
            else
            {
                displayRow = (displayRow - CurrentSelectedMap.StartPlotPosition.Row + CurrentSelectedMap.RowIncrement) * 2 / CurrentSelectedMap.RowIncrement - 1;
            }

            if(displayRow > CurrentSelectedMap.MapSize.RowsWide || displayRow < 0)
            {
                throw new PlotPositionRowException(Resource.RowIsOutOfBounds);
            }

            return displayRow;
        }

        /// <summary>
        /// Walks every row of one range, computing each position's standard plot id and caching it.
        /// Dictionary.Add throws ArgumentException for an id already present; that exception is
        /// swallowed, so the first position recorded stays. On the first match it sets
        /// foundPlotPosition and returns true; on a miss the ref argument keeps its old value.
        /// </summary>
        private bool FindPlotPositionInRange(int standardPlotId, int range, ref PlotPosition foundPlotPosition)
        {
            for(var row = 1; row <= CurrentSelectedMap.MapSize.RowsWide; row++)
            {
                var possiblePlotPosition = new PlotPosition(range, row);
                var foundStdPlotId = CalculateStandardPlotId(possiblePlotPosition);
                try
                {
                    _stdPlotIdToPlotPositionList.Add(foundStdPlotId, possiblePlotPosition);
                }
                catch(ArgumentException)
                {
                }

                if(foundStdPlotId == standardPlotId)
                {
                    foundPlotPosition = possiblePlotPosition;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Row counterpart: walks every range of one row with the same caching and match rules.
        /// </summary>
        private bool FindPlotPositionInRow(int standardPlotId, int row, ref PlotPosition foundPlotPosition)
        {
            for (int range = 1; range <= CurrentSelectedMap.MapSize.RangesDeep; range++)
            {
                var possiblePlotPosition = new PlotPosition(range, row);
                var foundStdPlotId = CalculateStandardPlotId(possiblePlotPosition);
                try
                {
                    _stdPlotIdToPlotPositionList.Add(foundStdPlotId, possiblePlotPosition);
                }
                catch (ArgumentException)
                {
                }

                if (foundStdPlotId == standardPlotId)
                {
                    foundPlotPosition = possiblePlotPosition;
                    return true;
                }
            }
            return false;
        }
    }
}
