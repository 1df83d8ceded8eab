using System;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// Allows information about a submap to be stored and retrieved.
    /// </summary>
    public class SubMapInfo
    {
        #region Fields and Consts

        /// <summary>
        /// The name comes from the identifier value and must be 1 to 50 characters, otherwise
        /// construction throws MapException.
        /// </summary>
        private const int MaximumStringLength = 50;
        private string _name;

        #endregion Fields and Consts

        #region Public

        /// <summary>
        /// Constructs a new instance of a <see cref="SubMapInfo" />.
        /// </summary>
        /// <param name="identifier">The value of the submap identifier</param>
        /// <param name="mapType">The map type of the submap.</param>
        /// <param name="startPlotPosition">The map position of the first plot of the submap.</param>
        /// <param name="endPlotPosition">The map position of the last plot of the submap.</param>
        public SubMapInfo(SubMapIdentifier identifier,
                          SubMapType mapType,
                          PlotPosition startPlotPosition,
                          PlotPosition endPlotPosition)
        {
            if(identifier == null)
            {
                throw new ArgumentNullException(nameof(identifier));
            }

            if(startPlotPosition == null)
            {
                throw new ArgumentNullException(nameof(startPlotPosition));
            }

            if(endPlotPosition == null)
            {
                throw new ArgumentNullException(nameof(endPlotPosition));
            }

            Identifier = identifier;
            StartPlotPosition = startPlotPosition;
            EndPlotPosition = endPlotPosition;
            SubMapType = mapType;
            // Set through the private setter so the length rule applies; a null identifier value
            // throws on the Length call.
            Name = identifier.Value;
        }

        /// <summary>
        /// This description is longer and used by the GUI to describe the submap.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The map position of the last plot of the submap.
        /// </summary>
        public PlotPosition EndPlotPosition { get; }

        /// <summary>
        /// The size of the submap described by the number of columns and rows.
        /// </summary>
        public MapSize MapSize => new MapSize(EndPlotPosition.Range - StartPlotPosition.Range + 1,
                                              EndPlotPosition.Row - StartPlotPosition.Row + 1);

        /// <summary>
        /// The name of the submap.
        /// </summary>
        public string Name
        {
            // Read-only from outside; only the constructor sets it.
            get => _name;
            private set
            {
                // A null value throws NullReferenceException rather than MapException.
                int length = value.Length;
                if(length > MaximumStringLength || length == 0)
                {
                    throw new MapException(Resource.NameLengthError);
                }
                _name = value;
            }
        }

        /// <summary>
        /// The ID field value of the submap.
        /// </summary>
        public SubMapIdentifier Identifier { get; }

        /// <summary>
        /// The map position of the first plot of the submap.
        /// </summary>
        public PlotPosition StartPlotPosition { get; }

        /// <summary>
        /// The map type given at construction; it is part of equality.
        /// </summary>
        public SubMapType SubMapType { get; }

        /// <summary>
        /// Determines if the plot is outside of the submap's boundary from another instance of <code>SubMapInfo</code>.
        /// </summary>
        /// <param name="plotPosition">The plot position to check with.</param>
        /// <param name="subMapInfo">The current map context instance the plot is located on.</param>
        /// <returns> Whether the plot is outside the submap or not.</returns>
        public static bool IsOutSideSubMap(PlotPosition plotPosition, SubMapInfo subMapInfo)
        {
            // With no submap there is no boundary, so nothing counts as outside; a missing plot
            // counts as outside.
            if(subMapInfo == null)
            {
                return false;
            }

            if(plotPosition == null)
            {
                return true;
            }

            // Bounds are inclusive: with ranges 3..7, range 7 is inside and range 8 is outside.
            if(plotPosition.Range > subMapInfo.EndPlotPosition.Range ||
               plotPosition.Range < subMapInfo.StartPlotPosition.Range)
            {
                return true;
            }

            if(plotPosition.Row > subMapInfo.EndPlotPosition.Row || plotPosition.Row < subMapInfo.StartPlotPosition.Row)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Determines if the plot is outside of the submap's boundary from another instance of <see cref="SubMapContext"/>.
        /// </summary>
        /// <param name="plotPosition">The plot position to check with.</param>
        /// <param name="subMapContext">The current map context instance the plot is located on.</param>
        /// <returns> Whether the plot is outside the submap or not.</returns>
        public static bool IsOutSideSubMap(PlotPosition plotPosition, SubMapContext subMapContext)
        {
            // Checks a null position first; a null context then makes both range and row checks
            // return false, so the plot counts as inside.
            if(plotPosition == null)
                return true;

            if(IsRangeOutsideSubmap(plotPosition.Range, subMapContext))
                return true;

            if(IsRowOutsideSubmap(plotPosition.Row, subMapContext))
                return true;

            return false;
        }
        /// <summary>
        /// Determines if the provided range parameter is outside of the given submaps boundary
        /// </summary>
        /// <param name="range">The range value to check against the submaps boundary</param>
        /// <param name="mapContext">The submap to check the range against</param>
        /// <returns>Boolean that states if the provided range is not equal to the ranges of the submap, is less than the submaps starting range or is
        /// greater than the submaps ending range</returns>
        public static bool IsRangeOutsideSubmap(int range, SubMapContext mapContext)
        {
            if(mapContext == null)
                return false;

            // Inclusive at both ends, like the SubMapInfo overload, but read from MapBounds
            // instead of plot positions.
            if(range > mapContext.MapBounds.EndRange || range < mapContext.MapBounds.StartRange)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines if the row value is outside of the submap's boundary from another instance of
        /// <see cref="SubMapContext"/>.
        /// </summary>
        /// <param name="row">The row value to check against the submaps boundary.</param>
        /// <param name="mapContext">The submap to check the row against.</param>
        /// <returns> Whether the plot is outside the submap or not.</returns>
        public static bool IsRowOutsideSubmap(int row, SubMapContext mapContext)
        {
            if(mapContext == null)
                return false;

            if(row > mapContext.MapBounds.EndRow || row < mapContext.MapBounds.StartRow)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Routes through object.Equals(object, object), which handles nulls on both sides before
        /// calling the instance Equals.
        /// </summary>
        public static bool operator ==(SubMapInfo left, SubMapInfo right) => Equals(left, right);

        public static bool operator !=(SubMapInfo left, SubMapInfo right) => !Equals(left, right);
        /// <summary>
        /// <see cref="object.Equals(object)"/>
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }
            if(ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type check, so derived types never compare equal.
            if(obj.GetType() != typeof(SubMapInfo))
            {
                return false;
            }
            return Equals((SubMapInfo) obj);
        }

        public bool Equals(SubMapInfo other)
        {
            // Uses the overloaded operator ==, which calls Equals(left, right) with a null
            // argument and returns false; this does not recurse infinitely.
            if(other == null)
            {
                return false;
            }

            if(ReferenceEquals(this, other))
            {
                return true;
            }
            // Identifier and Description are not compared; the name comes from the identifier
            // value, so two submaps with equal names and bounds are equal.
            return
                Equals(other._name, _name) &&
                Equals(other.EndPlotPosition, EndPlotPosition) &&
                Equals(other.StartPlotPosition, StartPlotPosition) &&
                Equals(other.SubMapType, SubMapType);
        }
        /// <summary>
        /// <see cref="object.GetHashCode()"/>
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes exactly the fields Equals compares, using the usual multiply-by-397 xor
            // combination; keep the two methods in step.
            var hashCode = _name != null ? _name.GetHashCode() : 0;
            hashCode = (hashCode*397) ^ (EndPlotPosition != null ? EndPlotPosition.GetHashCode() : 0);
            hashCode = (hashCode*397) ^ (StartPlotPosition != null ? StartPlotPosition.GetHashCode() : 0);
            hashCode = (hashCode*397) ^ SubMapType.GetHashCode();
            return hashCode;
        }
        /// <summary>
        /// Determines if the plot is outside of the submap's boundary from another instance of <code>SubMapInfo</code>.
        /// </summary>
        /// <param name="plotPosition">The plot position to check with.</param>
        /// <returns> Whether the plot is outside the submap or not.</returns>
        public bool IsOutSideSubMap(PlotPosition plotPosition) => IsOutSideSubMap(plotPosition, this);
        /// <summary>
        /// Determines if the plot is outside of the submap's boundary from another instance of <code>SubMapInfo</code>.
        /// </summary>
        /// <param name="key">The plot to check with.</param>
        /// <returns> Whether the plot is outside the submap or not.</returns>
        public bool IsOutSideSubMap(PlotKey key) => IsOutSideSubMap(new PlotPosition(key.PlotRange, key.PlotRow), this);
    }
    #endregion Public
}
