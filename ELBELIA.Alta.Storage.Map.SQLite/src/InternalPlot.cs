// ELBELIA.Alta.Storage.SQLite.Map.InternalPlot.cs

using ELBELIA.Alta.Map;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Row type for the "Plot" table. A plot's primary key is computed from its range and row as
    /// range * 10000 + row, and GetPlotKey reverses it, so other tables such as PlotData can refer
    /// to a plot by a single integer.
    /// </summary>
    [Table("Plot")]
    internal class InternalPlot
    {
        #region Constructors

        /// <summary>
        /// Derives Id from the position. For range 3 and row 412 the Id is 30412. It starts both
        /// sequence counters and Observer at 0 rather than null.
        /// </summary>
        internal InternalPlot(int range, int row)
        {
            Id = GetId(range, row);

            Range = range;
            Row = row;

            HarvestSequenceNumber = 0;
            NoteTakingSequenceNumber = 0;

            Observer = 0;
        }

        /// <summary>
        /// Inverse of the position constructor. The range and row are decoded from the Id, so 30412
        /// gives range 3 and row 412.
        /// </summary>
        public InternalPlot(int plotId)
        {
            Id = plotId;
            Range = GetRangeFromId(plotId);
            Row = GetRowFromid(plotId);

            HarvestSequenceNumber = 0;
            NoteTakingSequenceNumber = 0;

            Observer = 0;
        }

        /// <summary>
        /// sqlite-net generic queries need a public parameterless constructor. Here every nullable
        /// column stays null until the row's values are assigned.
        /// </summary>
        public InternalPlot()
        {
        }

        #endregion Constructors

        #region Auto-Implemented Properties

        public int? Cycles { get; set; }

        public int? FlushCycles { get; set; }

        [Indexed]
        public int? HarvestSequenceNumber { get; set; }

        [PrimaryKey]
        public int Id { get; set; }

        [Indexed]
        public int? NoteTakingSequenceNumber { get; set; }

        [Indexed]
        public int? Observer { get; set; }

        /// <summary>
        /// Range and Row together form the unique index "RangeRow", so the table holds at most one
        /// row per position.
        /// </summary>
        [Indexed(Name = "RangeRow", Unique = true, Order = 1)]
        public int Range { get; set; }

        [Indexed(Name = "RangeRow", Unique = true, Order = 2)]
        public int Row { get; set; }

        public string SerializedCycleSubCycleCount { get; set; }

        public PlotStatus Status { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        /// <summary>
        /// Only position and Status are copied. Cycles, FlushCycles and
        /// SerializedCycleSubCycleCount stay null, while the counters and Observer are 0 from the
        /// constructor.
        /// </summary>
        public static InternalPlot FromPlot(Plot plot)
        {
            var internalPlot = new InternalPlot(plot.Position.Range, plot.Position.Row)
            {
                Status = plot.Status
            };

            return internalPlot;
        }

        public static int GetId(PlotPosition position)
        {
            return GetId(position.Range, position.Row);
        }

        public static int GetId(PlotKey plotKey)
        {
            return GetId(plotKey.PlotRange, plotKey.PlotRow);
        }

        public static PlotKey GetPlotKey(int id)
        {
            return new PlotKey(GetRangeFromId(id), GetRowFromid(id));
        }

        public Plot ToPlot()
        {
            var plot = new Plot(Range, Row)
            {
                Status = Status,
            };

            return plot;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The encoding round-trips only for rows from 0 to 9999. For example, range 2 with row
        /// 10000 would give the same Id, 30000, as range 3 with row 0.
        /// </summary>
        private static int GetId(int range, int row)
        {
            return range * 10000 + row;
        }

        private static int GetRangeFromId(int id)
        {
            return id / 10000;
        }

        private static int GetRowFromid(int id)
        {
            return id % 10000;
        }

        #endregion Private Methods
    }
}
