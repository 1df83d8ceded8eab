/*
 * Reports the current field position by combining the open map project's name with the navigator's
 * current observer plot, giving range and row both as absolute values and as display positions.
 * Enable and Disable only set IsEnabled, and every method completes synchronously.
 */
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage;

namespace ELBELIA.Devices.HSeriesGG;
public class WindowsFieldLocationProvider : IFieldLocationProvider
{
    private readonly INavigatorManager _navigatorManager;
    private readonly IMapProjectManager _mapProjectManager;

    public WindowsFieldLocationProvider(INavigatorManager navigatorManager, IMapProjectManager mapProjectManager)
    {
        _navigatorManager = navigatorManager ?? throw new ArgumentNullException(nameof(navigatorManager));
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
    }

    public bool IsEnabled { get; set; }

    public bool IsGeoLocationAvailable { get; set; }
    public Task Disable()
    {
        this.IsEnabled = false;
        return Task.CompletedTask;
    }

    public Task Enable()
    {
        this.IsEnabled = true;
        return Task.CompletedTask;
    }

    public Task<FieldLocationInfo> GetLocation()
    {
        var mapAccess = _mapProjectManager.MapAccess;
        // With no map access or map context the name falls back to "None", and a map named "Fake
        // Map" is reported as "None" too.
        var fieldName = mapAccess?.MapContext?.Name ?? "None";
        if (fieldName == "Fake Map")
            fieldName = "None";
        var absoluteRange = _navigatorManager.Navigator.CurrentObserverPlot.Range;
        var absoluteRow = _navigatorManager.Navigator.CurrentObserverPlot.Row;
        // Without a plot display converter the absolute value is reused, so absolute range 5 gives
        // display range 5.
        var displayRange = mapAccess?.PlotDisplayConverter?.CalculateDisplayRangePosition(absoluteRange) ?? absoluteRange;
        var displayRow = mapAccess?.PlotDisplayConverter?.CalculateDisplayRowPosition(absoluteRow) ?? absoluteRow;
        return Task.FromResult(new FieldLocationInfo(fieldName, absoluteRange, absoluteRow, displayRange, displayRow));
    }
}
