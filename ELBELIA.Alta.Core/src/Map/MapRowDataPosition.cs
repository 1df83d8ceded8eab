/*
 * Locates one row of map data by plot key, cycle and sub-cycle, with an optional tag and, when
 * built from a Plot, that plot and its cycle counts. Range and Row are read from the key, and
 * RowType classifies the row from the other values.
 */
using System;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map
{
    public readonly struct MapRowDataPosition
    {
        public MapRowDataPosition(PlotKey key, int cycle = 0, int subCycle = 0, object tag = null)
        {
            Key = key;
            Cycle = cycle;
            SubCycle = subCycle;
            Tag = tag;
        }

        /// <summary>
        /// A null plot chains a null Key, so Range and Row then read 0.
        /// </summary>
        public MapRowDataPosition(Plot plot, CycleCounts cycleCounts, int cycle = 0, int subCycle = 0,
                                  object tag = null) : this(plot?.Key, cycle, subCycle, tag)
        {
            Plot = plot;
            CycleCounts = cycleCounts;
        }

        public int Range => Key?.PlotRange ?? 0;

        public int Row => Key?.PlotRow ?? 0;

        public PlotKey Key { get; }

        public Plot Plot { get; }

        public CycleCounts CycleCounts { get; }

        public int Cycle { get; }

        public int SubCycle { get; }

        public object Tag { get; }

        public RowDataType RowType
        {
            get
            {
                // Order matters: a tag or any negative index wins, then a sub-cycle beats a cycle.
                // Example: Cycle 2, SubCycle 1, no tag gives SubCycle; Cycle 2, SubCycle 0 gives
                // Cycle.
                if (Tag != null || Cycle < 0 || SubCycle < 0)
                    return RowDataType.Other;
                if (SubCycle > 0)
                    return RowDataType.SubCycle;
                if (Cycle > 0)
                    return RowDataType.Cycle;
                return RowDataType.Plot;
            }
        }

        public override string ToString() => $"{Range}, {Row}: {Cycle}.{SubCycle} {RowType} {Tag}";
    }
}
