/*
 * Declares Excel export of heat maps and yield maps. Each export has four overloads: one writes to
 * a file name and one writes into an IWorksheet the caller supplies, and each of these comes with
 * and without a CancellationToken. Only the heat map worksheet overloads return data
 * (ExcelMapExporter.HeatMapData); the rest return a plain Task. ProgressChanged reports progress
 * through ProgressChangedEventArgs.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map.Excel;

public interface IExcelMapExporter
{
    Task ExportHeatMap(string filename, Trait trait, double min, double max, DevicePropertyUnits units, Storage.Map.RepetitiveId repetitiveId);

    Task ExportHeatMap(string filename, Trait trait, double min, double max, DevicePropertyUnits units, Storage.Map.RepetitiveId repetitiveId, System.Threading.CancellationToken token);

    /// <summary>
    /// The worksheet overloads name their bounds minRaw and maxRaw, where the file overloads use
    /// min and max.
    /// </summary>
    Task<ExcelMapExporter.HeatMapData> ExportHeatMap(IWorksheet worksheet, Trait trait, double minRaw, double maxRaw, DevicePropertyUnits units, Storage.Map.RepetitiveId repetitiveId);

    Task<ExcelMapExporter.HeatMapData> ExportHeatMap(IWorksheet worksheet, Trait trait, double minRaw, double maxRaw, DevicePropertyUnits units, Storage.Map.RepetitiveId repetitiveId, System.Threading.CancellationToken token);

    Task ExportYieldMap(string filename, YieldSettings settings, System.Threading.CancellationToken token);

    Task ExportYieldMap(string filename, YieldSettings settings);

    Task ExportYieldMap(IWorksheet worksheet, YieldSettings settings);

    Task ExportYieldMap(IWorksheet worksheet, YieldSettings settings, System.Threading.CancellationToken token);

    event EventHandler<ProgressChangedEventArgs>? ProgressChanged;
}
