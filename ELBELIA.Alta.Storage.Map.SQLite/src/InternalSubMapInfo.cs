// ELBELIA.Alta.Storage.SQLite.Map.InternalSubMapInfo.cs

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Row type for the "SubMapInfo" table. It stores a named rectangular region of the map as
    /// start and end range and row columns, and converts to and from SubMapInfo.
    /// </summary>
    [Table("SubMapInfo")]
    internal class InternalSubMapInfo
    {
        #region Auto-Implemented Properties

        public int EndRange { get; set; }

        public int EndRow { get; set; }

        /// <summary>
        /// The name is the primary key, so each sub-map name occurs at most once in the table.
        /// </summary>
        [PrimaryKey]
        [MaxLength(50)]
        public string Name { get; set; }

        public int StartRange { get; set; }

        public int StartRow { get; set; }

        public SubMapType Type { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        public static InternalSubMapInfo FromSubMapInfo(SubMapInfo subMapInfo)
        {
            var internalSubMapInfo = new InternalSubMapInfo
            {
                EndRange = subMapInfo.EndPlotPosition.Range,
                EndRow = subMapInfo.EndPlotPosition.Row,
                Name = subMapInfo.Name,
                StartRange = subMapInfo.StartPlotPosition.Range,
                StartRow = subMapInfo.StartPlotPosition.Row,
                Type = subMapInfo.SubMapType
            };

            return internalSubMapInfo;
        }

        public SubMapInfo ToSubMapInfo()
        {
            // The stored name string is turned back into a SubMapIdentifier through that type's
            // explicit conversion. Both corner positions are rebuilt from their column pairs.
            var subMapInfo = new SubMapInfo((SubMapIdentifier)Name, Type,
                                            new PlotPosition(StartRange, StartRow),
                                            new PlotPosition(EndRange, EndRow));

            return subMapInfo;
        }

        #endregion Public Methods
    }
}
