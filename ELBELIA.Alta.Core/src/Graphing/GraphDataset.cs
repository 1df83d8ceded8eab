/*
 * Extends a chart dataset with a parallel list of nullable y values, so a blank point is stored as
 * null here while the chart gets double.MaxValue. Each add or delete runs through
 * Dispatcher.SafeInvoke, changes both lists, then raises DatasetUpdated.
 */
using System.Collections.ObjectModel;
using com.quinncurtis.chart2dwpf;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace ELBELIA.Alta.Graphing;

public class GraphDataset : SimpleDataset
{
    public delegate void VisibilityChangedEventArgs(GraphDataset sender, Visibility newVisibility);

    private readonly ILogger _logger;
    private readonly List<double?> _yValues;
    private Visibility _visibility;

    public GraphDataset(string sname, double[] x, double[] y, ChartAttribute attributes, ILogger<GraphDataset> logger):
        this(sname,x,y,attributes, double.MaxValue, logger)
    { }

    /// <summary>
    /// The y values are copied so the nullable list starts in step with the chart data.
    /// MaximumDisparity is only stored here.
    /// </summary>
    public GraphDataset(string sname, double[] x, double[] y, ChartAttribute attributes, double maximumDisparity, ILogger<GraphDataset> logger) : base(sname, x, y)
    {
        ChartAttributes = attributes;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        MaximumDisparity = maximumDisparity;
        _yValues = [];
        foreach(var value in y)
        {
            _yValues.Add(value);
        }
    }

    public ChartAttribute ChartAttributes { get; }
    public IList<string> LabelsList { get; set; }
    public double MaximumDisparity { get; set; }

    public Visibility Visibility
    {
        get => _visibility;
        // VisibilityChanged fires on every assignment, even when the value is unchanged.
        set
        {
            _visibility = value;

            VisibilityChanged?.Invoke(this, _visibility);
        }
    }

    public double XOffset { get; set; }

    public void AddBlankDataPoint()
    {
        Dispatcher.SafeInvoke(() =>
        {
            _yValues.Add(null);
            // The x value is one past the current point count plus the offset, so with 4 points
            // and XOffset 0 it is 5.
            base.AddDataPoint(XData.Length + XOffset + 1, double.MaxValue);
            NotifyDatasetUpdate();
        });
    }

    public void AddDataPoint(double x, double y)
    {
        Dispatcher.SafeInvoke(() =>
        {
            _yValues.Add(y);
            base.AddDataPoint(x + XOffset, y);

            NotifyDatasetUpdate();
        });
    }

    public void AddDataPoint(string plotX, double y)
    {
        Dispatcher.SafeInvoke(() =>
        {
            _yValues.Add(y);
            base.AddDataPoint(XData.Length + XOffset + 1, y);
            // Only this overload adds labels, so labels line up with points only when every point
            // comes through it.
            LabelsList ??= [];
            LabelsList.Add(plotX);

            NotifyDatasetUpdate();
        });
    }

    public event EventHandler DatasetUpdated;

    public void DeleteDataPoint(int index)
    {
        Dispatcher.SafeInvoke(() =>
        {
            // A bad index makes RemoveAt throw before the chart data changes; the error is logged,
            // not rethrown, and no update event fires.
            try
            {
                _yValues.RemoveAt(index);
                base.DeleteDataPoint(index);
                NotifyDatasetUpdate();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Encountered exception while deleting a datapoint. Index: {Index}", index);
            }
        });
    }

    public ReadOnlyCollection<double?> GetYDataList()
    {
        // Wraps the live list instead of copying it, so later changes show through.
        return new ReadOnlyCollection<double?>(_yValues);
    }

    public event VisibilityChangedEventArgs VisibilityChanged;

    private void NotifyDatasetUpdate()
    {
        DatasetUpdated?.Invoke(this, EventArgs.Empty);
    }
}
