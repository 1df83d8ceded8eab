// ELBELIA.Alta.Storage.SQLite.Map.PlotData.cs

using System;
using ELBELIA.Alta.Map;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// One stored measurement per plot, descriptor, repetition and cycle. Of the four typed value
    /// columns, the conversion methods read only the one selected by the DataType passed in, and
    /// PlotId is decoded into a plot key through InternalPlot.GetPlotKey.
    /// </summary>
    internal class PlotData
    {
        #region Constants

        /// <summary>
        /// Cycle that the constructor uses when none is given.
        /// </summary>
        public const int TotalCycle = 0;

        #endregion Constants

        #region Constructors

        /// <summary>
        /// Stamps the row with local time when it is created. ToTraitData later passes this stored
        /// TimeStamp to the trait.
        /// </summary>
        public PlotData()
        {
            TimeStamp = DateTime.Now;
        }

        internal PlotData(int plotId, DateTime? repetitiveId, string descriptorName, int cycle = TotalCycle)
            : this()
        {
            DescriptorName = descriptorName;
            Cycle = cycle;

            RepId = repetitiveId;
            PlotId = plotId;
        }

        #endregion Constructors

        #region Auto-Implemented Properties

        /// <summary>
        /// PlotId, DescriptorName, RepId and Cycle, in that order, form the unique index "DataKey".
        /// Because SQLite treats NULLs as distinct in unique indexes, rows with a null RepId or
        /// Cycle are not held to one per key by this index.
        /// </summary>
        [Indexed(Name = "DataKey", Unique = true, Order = 4)]
        public int? Cycle { get; set; }

        public DateTime? DateTimeData { get; set; }

        public double? DecimalData { get; set; }

        [Indexed(Name = "DataKey", Unique = true, Order = 2)]
        public string DescriptorName { get; set; }

        /// <summary>
        /// Nullable. ToTraitData treats null the same as false.
        /// </summary>
        [Indexed]
        public bool? Exported { get; set; }

        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public int? NumericData { get; set; }

        [Indexed(Name = "DataKey", Unique = true, Order = 1)]
        public int PlotId { get; set; }

        [Indexed(Name = "DataKey", Unique = true, Order = 3)]
        public DateTime? RepId { get; set; }

        [MaxLength(500)]
        public string StringData { get; set; }

        public DateTime TimeStamp { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        /// <summary>
        /// Builds the identifier value from the column that matches descriptorType. RepId, Cycle,
        /// Exported and TimeStamp are not used. Null column values pass through unchanged, and any
        /// other type throws ArgumentOutOfRangeException.
        /// </summary>
        public IdentifierData ToIdentifierData(DataType descriptorType)
        {
            var key = new IdentifierDataKey(DescriptorName, InternalPlot.GetPlotKey(PlotId));

            switch (descriptorType)
            {
                case DataType.Int:
                    return new IdentifierData(key, NumericData, DataType.Int);

                case DataType.Float:
                    return new IdentifierData(key, DecimalData, DataType.Float);

                case DataType.DateTime:
                    return new IdentifierData(key, DateTimeData, DataType.DateTime);

                case DataType.String:
                    return new IdentifierData(key, StringData, DataType.String);
            }

            throw new ArgumentOutOfRangeException("dataType");
        }

        /// <summary>
        /// A null RepId becomes RepetitiveId.None, and any other value is cast to RepetitiveId.
        /// Null numeric or date columns become 0 or default(DateTime), while a null string passes
        /// through as null. Cycle is not passed on, and any unknown type throws.
        /// </summary>
        public TraitData ToTraitData(DataType descriptorType)
        {
            TraitData traitData;

            switch (descriptorType)
            {
                case DataType.Int:
                    traitData = TraitData.Create(InternalPlot.GetPlotKey(PlotId), DescriptorName, RepId == null ? RepetitiveId.None : (RepetitiveId)RepId, NumericData ?? 0, null);
                    break;

                case DataType.Float:
                    traitData = TraitData.Create(InternalPlot.GetPlotKey(PlotId), DescriptorName, RepId == null ? RepetitiveId.None : (RepetitiveId)RepId, DecimalData ?? 0, null);
                    break;

                case DataType.DateTime:
                    traitData = TraitData.Create(InternalPlot.GetPlotKey(PlotId), DescriptorName, RepId == null ? RepetitiveId.None : (RepetitiveId)RepId, DateTimeData ?? default(DateTime), null);
                    break;

                case DataType.String:
                    traitData = TraitData.Create(InternalPlot.GetPlotKey(PlotId), DescriptorName, RepId == null ? RepetitiveId.None : (RepetitiveId)RepId, StringData, null);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("descriptorType");
            }

            // Only a stored true marks the trait exported. Null and false both leave it unmarked.
            if (Exported != null)
            {
                if (Exported.Value)
                    traitData.MarkAsExported();
            }

            // Replaces the trait's timestamp with the time saved in the row, so the trait reports
            // when the value was stored rather than when it was converted.
            traitData.OverrideTimeStamp(TimeStamp);

            return traitData;
        }

        #endregion Public Methods
    }
}
