/*
 * Holds the settings of one field map: name and description, grid size, start corner, numbering
 * pattern, increments, plot and alley dimensions and two optional latitude/longitude base points.
 * Validating setters throw MapException for out-of-range values, and the constructor assigns Name
 * through its setter, so a new map is checked from the start. FieldDepth, FieldWidth and
 * TotalPlots are recomputed on each read from the plot dimensions and MapSize, so they follow
 * later changes. Equality and hashing use only the name, size, pattern direction, layout pattern
 * and start position.
 */
using System;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Alta.Map
{
    public class MapInfo
    {
        public const double DefaultAlleyLength = 914.4;
        public const double DefaultPlotLength = 6.096;
        public const double DefaultPlotWidth = 304.8;
        /// <summary>
        /// Upper length limits enforced by the Description and Name setters.
        /// </summary>
        private const int MaximumDescriptionLength = 200;
        private const int MaximumStringLength = 50;
        private string _description;
        private string _name;
        /// <summary>
        /// These defaults already satisfy the setter rules, so an untouched map never holds a
        /// rejected increment or starting identifier.
        /// </summary>
        private int _plotIncrement = 1;
        private int _rangeIncrement = 1;
        private int _repIncrement = 100;
        private int _rowIncrement = 1;
        private int _startingPlotId = 101;

        public MapInfo(string name, MapSize mapSize, PlotPosition startPlotPosition)
        {
            Name = name;
            // Local time at construction; callers replace it if the map belongs to another
            // harvest.
            HarvestDate = DateTime.Now;
            // A new map starts as range/row, horizontal and sequential; callers set other values
            // afterwards.
            MapType = MapType.RangeRow;
            PatternDirection = PatternDirection.Horizontal;
            LayoutPattern = LayoutPattern.Sequential;
            MapSize = mapSize;
            StartPlotPosition = startPlotPosition;
        }

        public double AlleyLength { get; set; } = DefaultAlleyLength;

        public double BaseLeftLatitude { get; set; }
        public double BaseLeftLongitude { get; set; }
        public double BaseRightLatitude { get; set; }
        public double BaseRightLongitude { get; set; }

        public string Description
        {
            get => _description;
            set
            {
                // A null value is ignored and the previous description stays, so null cannot be
                // used to clear it.
                if (value is null)
                    return;
                if (value.Length > MaximumDescriptionLength)
                    throw new MapException(Properties.Resource.DescriptionLengthError);
                _description = value;
            }
        }

        public double FieldDepth
        {
            // Example: PlotLength 6.096 and 10 ranges deep give 60.96.
            get { return PlotLength * MapSize.RangesDeep; }
        }

        public double FieldWidth
        {
            // Example: PlotWidth 304.8 and 4 rows wide give 304.8 * 4 * 0.01 = 12.192.
            get { return PlotWidth * MapSize.RowsWide * .01; }
        }

        public DateTime HarvestDate { get; set; }

        public bool HasLeftBasePoint
        {
            get
            {
                // The epsilon test only matches an exact zero, so the point counts as set only
                // when both coordinates are nonzero.
                if (Math.Abs(BaseLeftLatitude - 0) < double.Epsilon ||
                    Math.Abs(BaseLeftLongitude - 0) < double.Epsilon)
                {
                    return false;
                }
                return true;
            }
        }

        public bool HasRightBasePoint
        {
            get
            {
                if (Math.Abs(BaseRightLatitude - 0) < double.Epsilon ||
                    Math.Abs(BaseRightLongitude - 0) < double.Epsilon)
                {
                    return false;
                }
                return true;
            }
        }

        public LayoutPattern LayoutPattern { get; set; }

        public MapSize MapSize { get; set; }

        public MapType MapType { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                // Accepts names of 1 to 50 characters; an empty name is rejected as well as an
                // overlong one.
                if (value.Length > MaximumStringLength || value.Length == 0)
                {
                    throw new MapException(Properties.Resource.NameLengthError);
                }
                _name = value;
            }
        }

        public double PlotLength { get; set; } = DefaultPlotLength;

        public int PlotsPerRep { get; set; } = 10;

        public int PlotIncrement
        {
            get => _plotIncrement;
            set
            {
                // Each increment must be at least 1; zero or a negative step throws.
                if (value <= 0)
                    throw new MapException(Properties.Resource.ZeroOrNegativeNumberError);

                _plotIncrement = value;
            }
        }

        public double PlotWidth { get; set; } = DefaultPlotWidth;

        public PatternDirection PatternDirection { get; set; }

        public int RangeIncrement
        {
            get => _rangeIncrement;
            set
            {
                if (value <= 0)
                    throw new MapException(Properties.Resource.ZeroOrNegativeNumberError);

                _rangeIncrement = value;
            }
        }

        public int RepIncrement
        {
            get => _repIncrement;
            set
            {
                if (value <= 0)
                    throw new MapException(Properties.Resource.ZeroOrNegativeNumberError);

                _repIncrement = value;
            }
        }

        public int RowIncrement
        {
            get => _rowIncrement;
            set
            {
                if (value <= 0)
                    throw new MapException(Properties.Resource.ZeroOrNegativeNumberError);

                _rowIncrement = value;
            }
        }

        public int StartingPlotIdentifier
        {
            get => _startingPlotId;
            set
            {
                // Unlike the increments, zero is accepted here and only negative identifiers are
                // rejected.
                if (value < 0)
                    throw new MapException(Properties.Resource.NegativeNumberError);

                _startingPlotId = value;
            }
        }

        public PlotPosition StartPlotPosition { get; set; }

        public int TotalPlots
        {
            // Example: 10 ranges by 4 rows give 40 plots.
            get { return MapSize.RangesDeep * MapSize.RowsWide; }
        }

        /// <summary>
        /// The static object.Equals handles a null on either side before calling the virtual
        /// Equals.
        /// </summary>
        public static bool operator ==(MapInfo left, MapInfo right) => Equals(left, right);

        public static bool operator !=(MapInfo left, MapInfo right) => !Equals(left, right);

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type test, so an instance of a derived type never equals a MapInfo.
            if (obj.GetType() != typeof(MapInfo))
            {
                return false;
            }
            return Equals((MapInfo)obj);
        }

        public bool Equals(MapInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Increments, dimensions, description, harvest date, map type and base points are not
            // compared, so maps differing only in those are equal.
            return (Equals(other._name, _name) &&
                    Equals(other.MapSize, MapSize) &&
                    Equals(other.PatternDirection, PatternDirection) &&
                    Equals(other.LayoutPattern, LayoutPattern) &&
                    Equals(other.StartPlotPosition, StartPlotPosition));
        }

        public override int GetHashCode()
        {
            // Mixes the same five members that Equals compares, multiplying by 397 between steps,
            // so equal maps always get equal hash codes.
            var hashCode = _name != null ? _name.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ (MapSize != null ? MapSize.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ PatternDirection.GetHashCode();
            hashCode = (hashCode * 397) ^ LayoutPattern.GetHashCode();
            hashCode = (hashCode * 397) ^ (StartPlotPosition != null ? StartPlotPosition.GetHashCode() : 0);
            return hashCode;
        }
    }
}
