/*
 * Translates plot positions and navigation directions between the real map and a transformed
 * frame; the Up-primary, Right-secondary pair is the one layout that needs no change. The
 * constructor checks that the primary and secondary directions lie on different axes and records
 * one Transformation for each. It then fills two dictionaries that are exact inverses of each
 * other. The position methods only look up those dictionaries, while the direction method works
 * from the recorded Transformation values alone. Nothing changes after construction, so no call
 * order is needed beyond building the instance.
 */
namespace ELBELIA.Alta.Navigation;

using Map;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Every mapping is computed once in the constructor, so a different map size or direction pair
/// needs a new instance.
/// </summary>
public class MapTransformer {
    /// <summary>
    /// Each member names how the actual map is turned to reach the transformed frame; the values
    /// are distinct bits, but the constructor never combines them and assigns at most one to each
    /// Transformation property.
    /// </summary>
    public enum Transformation {
        NoChange          = 0,
        FlippedVertical   = 1,
        FlippedHorizontal = 2,
        RotatedLeft       = 4,
        RotatedRight      = 8,
    }

    /// <summary>
    /// Maps each actual position to its transformed counterpart; it is left null on the
    /// no-transform shortcut, which is why both lookup methods test the flag first.
    /// </summary>
    private readonly Dictionary<PlotPosition, PlotPosition> _actualToTransformed;
    /// <summary>
    /// Inverse of the dictionary above: each pair is added to both in the same loop step, so
    /// looking a position up in one and the result in the other returns the starting position.
    /// </summary>
    private readonly Dictionary<PlotPosition, PlotPosition> _transfromedToActual;
    /// <summary>
    /// Set only for the Up/Right pair; when true the dictionaries are never created and the
    /// position methods return their input.
    /// </summary>
    private readonly bool                                    _noTransformNeccessary;

    /// <summary>
    /// Same as MapSize for Up or Down primaries, and built from the two dimensions in reversed
    /// argument order for Left or Right primaries, since rotation exchanges ranges and rows; it
    /// stays unset on the Up/Right shortcut.
    /// </summary>
    private MapSize _transformedMapSize;

    /// <summary>
    /// The mapping is kind of confusing at this point, so we build two dictionaries to go back and forth between the PrimaryDirection
    ///  and the *secondary* direction.  That way we can deal with only two directions in the navigation code
    ///
    /// Transformations are indicated for the primary and secondary directions separately.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public MapTransformer(MapSize mapsize, NavigationDirection primaryDirection, NavigationDirection secondaryDirection) {
        MapSize           = mapsize;
        OriginalPrimary   = primaryDirection;
        OriginalSecondary = secondaryDirection;

        // Up/Right is the identity layout, so the constructor stops here: both Transformation
        // properties keep their default NoChange and neither dictionary is built.
        if (primaryDirection == NavigationDirection.Up && secondaryDirection == NavigationDirection.Right) {
            _noTransformNeccessary = true;
            return;
        }

        // Each list starts as the 1-based coordinates in order, e.g. RangesDeep 3 gives [1, 2, 3];
        // reversing a list or swapping the two lists encodes the direction pair, and the final
        // loop reads the result.
        var rangeSpace = Enumerable.Range(1, MapSize.RangesDeep)
                                   .ToArray();
        var transformedRanges = new List<int>(rangeSpace);

        var rowSpace = Enumerable.Range(1, MapSize.RowsWide)
                                 .ToArray();
        var transformedRows = new List<int>(rowSpace);

        // Up and Down primaries keep ranges as ranges, while Left and Right swap the two lists so
        // ranges and rows exchange roles; the secondary must lie on the other axis or an
        // InvalidOperationException is thrown.
        switch (OriginalPrimary) {
            case NavigationDirection.Up:
                _transformedMapSize = mapsize;
                PrimaryTransformation = Transformation.NoChange;
                switch (OriginalSecondary) {
                    case NavigationDirection.Up:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionCannotMatchPrimaryDirection);
                    case NavigationDirection.Down:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsUp_MapTransformer_MapTransformer);
                    case NavigationDirection.Left:
                        SecondaryTransformation = Transformation.FlippedHorizontal;
                        // Secondary Left mirrors the row order, e.g. with RowsWide 4 the list
                        // becomes [4, 3, 2, 1].
                        transformedRows.Reverse();
                        break;
                    case NavigationDirection.Right:
                        SecondaryTransformation = Transformation.NoChange;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                break;
            case NavigationDirection.Down:
                _transformedMapSize = mapsize;
                PrimaryTransformation = Transformation.FlippedVertical;
                // Primary Down mirrors the ranges; with RangesDeep 3 the list is [3, 2, 1], so
                // actual range 1 maps to transformed range 3.
                transformedRanges.Reverse();

                switch (OriginalSecondary) {
                    case NavigationDirection.Up:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsDown_MapTransformer_MapTransformer);
                    case NavigationDirection.Down:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionCannotMatchPrimaryDirection);
                    case NavigationDirection.Left:
                        SecondaryTransformation = Transformation.FlippedHorizontal;
                        transformedRows.Reverse();
                        break;
                    case NavigationDirection.Right:
                        SecondaryTransformation = Transformation.NoChange;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                break;
            case NavigationDirection.Left:
                _transformedMapSize = new MapSize(MapSize.RowsWide, MapSize.RangesDeep);

                // After the swap transformedRanges holds the row numbers and transformedRows holds
                // the range numbers, so later reversals act on the opposite axis from what the
                // variable names suggest.
                SwapRangeRow(ref transformedRanges, ref transformedRows);
                PrimaryTransformation = Transformation.RotatedRight;

                switch (OriginalSecondary) {
                    case NavigationDirection.Up:
                        SecondaryTransformation = Transformation.RotatedRight;
                        // transformedRanges is the row list here, so this reverses row order.
                        transformedRanges.Reverse();
                        break;
                    case NavigationDirection.Down:
                        SecondaryTransformation = Transformation.RotatedLeft;
                        // Left with Down mirrors both axes on top of the swap.
                        transformedRows.Reverse();
                        transformedRanges.Reverse();
                        break;
                    case NavigationDirection.Left:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionCannotMatchPrimaryDirection);
                    case NavigationDirection.Right:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionMustBeUpOrDownWhenPrimaryIsRight_MapTransformer_MapTransformer);
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                break;
            case NavigationDirection.Right:
                _transformedMapSize = new MapSize(MapSize.RowsWide, MapSize.RangesDeep);
                SwapRangeRow(ref transformedRanges, ref transformedRows);

                PrimaryTransformation = Transformation.RotatedLeft;

                switch (OriginalSecondary) {
                    case NavigationDirection.Up:
                        SecondaryTransformation = Transformation.RotatedRight;
                        break;
                    case NavigationDirection.Down:
                        SecondaryTransformation = Transformation.RotatedLeft;
                        // transformedRows holds the range numbers after the swap, so this reverses
                        // range order.
                        transformedRows.Reverse();
                        break;
                    case NavigationDirection.Left:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionMustBeUpOrDownWhenPrimaryIsLeft_MapTransformer_MapTransformer);
                    case NavigationDirection.Right:
                        throw new InvalidOperationException(Properties.Resource.SecondaryDirectionCannotMatchPrimaryDirection);
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Each list is a permutation of 1..n, so every position occurs once as a key in each
        // dictionary and Dictionary.Add never meets a duplicate.
        _actualToTransformed  = new Dictionary<PlotPosition, PlotPosition>();
        _transfromedToActual = new Dictionary<PlotPosition, PlotPosition>();

        // Example, primary Down and secondary Right with RangesDeep 3 and RowsWide 2: ranges [3,
        // 2, 1], rows [1, 2]; actual (1, 1) pairs with transformed (3, 1) and actual (3, 2) with
        // (1, 2). Under rotation the outer loop runs over the swapped list, i.e. RowsWide times.
        for (var r = 0; r < transformedRanges.Count; r++) {
            for (var c = 0; c < transformedRows.Count; c++) {
                var actual     = new PlotPosition(r + 1, c + 1);
                PlotPosition transfomed;

                // Under rotation the lists are swapped, so the row list supplies the actual range
                // coordinate and the range list supplies the actual row coordinate, while the loop
                // index gives the transformed position.
                if (PrimaryTransformation == Transformation.RotatedLeft || PrimaryTransformation == Transformation.RotatedRight) {
                    // Example, primary Right and secondary Down with RangesDeep 3 and RowsWide 2:
                    // the lists are [1, 2] and [3, 2, 1]; transformed (1, 1) comes from actual (3,
                    // 1) and transformed (2, 3) from actual (1, 2).
                    transfomed = new PlotPosition(r + 1, c + 1);
                    actual     = new PlotPosition(transformedRows[c], transformedRanges[r]);
                }
                else {
                    // Without rotation the loop indices give the actual position and the reordered
                    // lists give the transformed one; reversal is its own inverse, so the same
                    // lists serve both dictionaries.
                    transfomed = new PlotPosition(transformedRanges[r], transformedRows[c]);
                }

                _actualToTransformed.Add(actual, transfomed);
                _transfromedToActual.Add(transfomed, actual);
            }
        }
    }

    public MapSize              MapSize                 { get; }
    public NavigationDirection  OriginalPrimary         { get; }
    public NavigationDirection  OriginalSecondary       { get; }
    public Transformation       PrimaryTransformation   { get; }
    public Transformation       SecondaryTransformation { get; }

    /// <summary>
    /// Converts a direction from the actual map into the transformed frame, using
    /// PrimaryTransformation or SecondaryTransformation as chosen by isPrimary; flips accept only
    /// directions on their own axis, rotations accept all four, and anything else throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public NavigationDirection ActualToTransformed(NavigationDirection direction, bool isPrimary) {
        if (isPrimary) {
            switch (PrimaryTransformation) {
                // NoChange passes the direction through only when it lies on the same axis as the
                // original direction of that kind; e.g. original primary Up accepts Up or Down and
                // rejects Left.
                case Transformation.NoChange:
                    switch (OriginalPrimary) {
                        case NavigationDirection.Up:
                        case NavigationDirection.Down:
                            if (direction == NavigationDirection.Up || direction == NavigationDirection.Down) {
                                return direction;
                            }
                            throw new ArgumentOutOfRangeException(nameof(direction));
                        

                        case NavigationDirection.Left:
                        case NavigationDirection.Right:
                            if (direction == NavigationDirection.Left || direction == NavigationDirection.Right) {
                                return direction;
                            }
                            throw new ArgumentOutOfRangeException(nameof(direction));
                        
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                case Transformation.FlippedVertical:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Down;
                        case NavigationDirection.Down:
                            return NavigationDirection.Up;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
            
                case Transformation.FlippedHorizontal:
                    switch (direction) {
                        case NavigationDirection.Left:
                            return NavigationDirection.Right;
                        case NavigationDirection.Right:
                            return NavigationDirection.Left;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                // A quarter turn counter-clockwise: Up becomes Left, Left becomes Down, Down
                // becomes Right, Right becomes Up.
                case Transformation.RotatedLeft:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Left;
                        case NavigationDirection.Down:
                            return NavigationDirection.Right;
                        case NavigationDirection.Left:
                            return NavigationDirection.Down;
                        case NavigationDirection.Right:
                            return NavigationDirection.Up;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                // The clockwise quarter turn, the inverse of the RotatedLeft table: applying one
                // and then the other gives back the input direction.
                case Transformation.RotatedRight:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Right;
                        case NavigationDirection.Down:
                            return NavigationDirection.Left;
                        case NavigationDirection.Left:
                            return NavigationDirection.Up;
                        case NavigationDirection.Right:
                            return NavigationDirection.Down;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        else {
            // Same table as the primary branch, but keyed on SecondaryTransformation and, for
            // NoChange, on OriginalSecondary.
            switch (SecondaryTransformation) {
                case Transformation.NoChange:
                    switch (OriginalSecondary) {
                        case NavigationDirection.Up:
                        case NavigationDirection.Down:
                            if (direction == NavigationDirection.Up || direction == NavigationDirection.Down) {
                                return direction;
                            }
                            throw new ArgumentOutOfRangeException(nameof(direction));
                        

                        case NavigationDirection.Left:
                        case NavigationDirection.Right:
                            if (direction == NavigationDirection.Left || direction == NavigationDirection.Right) {
                                return direction;
                            }
                            throw new ArgumentOutOfRangeException(nameof(direction));
                        
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                case Transformation.FlippedVertical:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Down;
                        case NavigationDirection.Down:
                            return NavigationDirection.Up;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
            
                case Transformation.FlippedHorizontal:
                    switch (direction) {
                        case NavigationDirection.Left:
                            return NavigationDirection.Right;
                        case NavigationDirection.Right:
                            return NavigationDirection.Left;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                case Transformation.RotatedLeft:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Left;
                        case NavigationDirection.Down:
                            return NavigationDirection.Right;
                        case NavigationDirection.Left:
                            return NavigationDirection.Down;
                        case NavigationDirection.Right:
                            return NavigationDirection.Up;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                case Transformation.RotatedRight:
                    switch (direction) {
                        case NavigationDirection.Up:
                            return NavigationDirection.Right;
                        case NavigationDirection.Down:
                            return NavigationDirection.Left;
                        case NavigationDirection.Left:
                            return NavigationDirection.Up;
                        case NavigationDirection.Right:
                            return NavigationDirection.Down;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(direction));
                    }
                
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }
    }


    /// <summary>
    /// On the Up/Right shortcut the input comes back unchanged. Otherwise a position outside the
    /// map is not found, TryGetValue leaves default(PlotPosition), and that is returned with no
    /// exception; lookups depend on PlotPosition's equality.
    /// </summary>
    public PlotPosition ActualToTransformed(PlotPosition pos) {
        if (_noTransformNeccessary) {
            return pos;
        }

        _actualToTransformed.TryGetValue(pos, out var returnValue);

        return returnValue;
    }

    /// <summary>
    /// Inverse of ActualToTransformed: for any in-map position p,
    /// TransformedToActual(ActualToTransformed(p)) equals p, and a missing key likewise yields
    /// default(PlotPosition).
    /// </summary>
    public PlotPosition TransformedToActual(PlotPosition pos) {
        if (_noTransformNeccessary) {
            return pos;
        }

        _transfromedToActual.TryGetValue(pos, out var returnValue);

        return returnValue;
    }

    /// <summary>
    /// Exchanges the two list references through ref parameters, so the caller's variables change
    /// while no element is copied or reordered.
    /// </summary>
    private void SwapRangeRow(ref List<int> ranges, ref List<int> rows) {
        var temp = ranges;
        ranges = rows;
        rows   = temp;
    }
}
