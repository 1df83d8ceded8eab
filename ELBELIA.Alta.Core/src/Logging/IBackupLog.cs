/*
 * Contract for a CSV backup log. Initialize binds it to a map name and an ICsvWriter, and
 * Initialized reports whether that has happened. SortHeader returns an ordered header list that
 * WriteHeader can write. The Log methods record cycles, plot totals, raw rows and trait data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;

using DorneBex.Core.IO;

namespace ELBELIA.Alta.Logging
{
    public interface IBackupLog
    {
        bool Initialized { get; }

        string MapName { get; }

        void Initialize(string mapName, ICsvWriter writer);
        /// <summary>
        /// This overload takes a physical plot plus a converter; the next takes display range and
        /// row as ready strings.
        /// </summary>
        void LogCycle(DateTime time, CycleData data, int cycleCount, PlotPosition physicalPlot, PhysicalToDisplayConverter plotDisplayConverter, string id2);

        void LogCycle(DateTime time, CycleData cycleData, int cycleCount, string displayRange, string displayRow,
            string id2);

        void LogData(DateTime time, Dictionary<string, string> data, PlotPosition plot, Identifier id2);

        void LogData(IList<string> data);

        void LogPlotTotal(DateTime time, PlotData data, PlotPosition physicalPlot, PhysicalToDisplayConverter plotDisplayConverter,
            string id2);

        Task LogTraitData(IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, TraitData data);

        Task LogTraitData(IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext,
            TraitDataKey traitData, string stringValue);

        IList<string> SortHeader(IEnumerable<string> header);
        void WriteHeader(IList<string> header);
    }
}
