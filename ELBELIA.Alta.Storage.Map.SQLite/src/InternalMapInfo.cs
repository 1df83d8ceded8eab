// ELBELIA.Alta.Storage.SQLite.Map.InternalMapInfo.cs

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Row type for the "MapInfo" table that flattens a MapInfo into plain columns. FromMapInfo and
    /// ToMapInfo convert in each direction, storing MapSize as RangesDeep and RowsWide and the
    /// start position as StartRange and StartRow.
    /// </summary>
    [Table("MapInfo")]
    internal class InternalMapInfo
    {
        #region Auto-Implemented Properties

        /// <summary>
        /// Holds MapInfo.AlleyLength. PlotDepth likewise holds PlotLength, so column names differ
        /// from the domain names.
        /// </summary>
        public double AlleyDepth { get; set; }

        [MaxLength(200)]
        public string Description { get; set; }

        /// <summary>
        /// sqlite-net marks this as an auto-increment key, but FromMapInfo always sets it to 1, so
        /// every converted map carries the same Id.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public LayoutPattern LayoutPattern { get; set; }

        [MaxLength(50)]
        public string Name { get; set; }

        public PatternDirection PatternDirection { get; set; }

        public double PlotDepth { get; set; }

        public int PlotIncrement { get; set; }

        public int PlotsPerRep { get; set; }

        public double PlotWidth { get; set; }

        public int RangeIncrement { get; set; }

        public int RangesDeep { get; set; }

        public int RepIncrement { get; set; }

        public int RowIncrement { get; set; }

        public int RowsWide { get; set; }

        public int StartingStdPlotId { get; set; }

        public int StartRange { get; set; }

        public int StartRow { get; set; }

        public MapType Type { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        /// <summary>
        /// Copies every field of the map into one row. StartingPlotIdentifier goes to
        /// StartingStdPlotId and MapType goes to Type.
        /// </summary>
        public static InternalMapInfo FromMapInfo(MapInfo mapInfo)
        {
            var internalMapInfo = new InternalMapInfo
            {
                Id = 1,
                Name = mapInfo.Name,
                AlleyDepth = mapInfo.AlleyLength,
                Description = mapInfo.Description,
                LayoutPattern = mapInfo.LayoutPattern,
                PatternDirection = mapInfo.PatternDirection,
                PlotDepth = mapInfo.PlotLength,
                PlotIncrement = mapInfo.PlotIncrement,
                PlotWidth = mapInfo.PlotWidth,
                PlotsPerRep = mapInfo.PlotsPerRep,
                RangeIncrement = mapInfo.RangeIncrement,
                RangesDeep = mapInfo.MapSize.RangesDeep,
                RepIncrement = mapInfo.RepIncrement,
                RowIncrement = mapInfo.RowIncrement,
                RowsWide = mapInfo.MapSize.RowsWide,
                StartRange = mapInfo.StartPlotPosition.Range,
                StartRow = mapInfo.StartPlotPosition.Row,
                StartingStdPlotId = mapInfo.StartingPlotIdentifier,
                Type = mapInfo.MapType
            };

            return internalMapInfo;
        }

        public MapInfo ToMapInfo()
        {
            // Name, size and start position have to go through the MapInfo constructor, and the
            // remaining settings are assigned afterwards. Id is not read, so the row key is not
            // carried back into the domain object.
            var mapInfo = new MapInfo(Name, new MapSize(RangesDeep, RowsWide), new PlotPosition(StartRange, StartRow))
            {
                AlleyLength = AlleyDepth,
                Description = Description,
                LayoutPattern = LayoutPattern,
                MapType = Type,
                PatternDirection = PatternDirection,
                PlotLength = PlotDepth,
                PlotIncrement = PlotIncrement,
                PlotWidth = PlotWidth,
                PlotsPerRep = PlotsPerRep,
                RangeIncrement = RangeIncrement,
                RepIncrement = RepIncrement,
                RowIncrement = RowIncrement,
                StartingPlotIdentifier = StartingStdPlotId
            };

            return mapInfo;
        }

        #endregion Public Methods
    }
}
