// Stand-in for chart2dwpf's SimpleDataset: a named series of x/y values that a chart plots, owned by the UI thread.
using System.Windows.Threading;

namespace com.quinncurtis.chart2dwpf;

public class SimpleDataset : DispatcherObject
{
    private readonly List<double> _x;
    private readonly List<double> _y;

    public SimpleDataset(string sname, double[] x, double[] y)
    {
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        if (x.Length != y.Length)
        {
            throw new ArgumentException("The x and y arrays must be of the same length.", nameof(y));
        }

        DataName = sname;
        _x = [.. x];
        _y = [.. y];
    }

    public string DataName { get; set; }

    public double[] XData => [.. _x];

    public double[] YData => [.. _y];

    public int NumberDatapoints => _x.Count;

    public void AddDataPoint(double x, double y)
    {
        _x.Add(x);
        _y.Add(y);
    }

    public void DeleteDataPoint(int index)
    {
        _x.RemoveAt(index);
        _y.RemoveAt(index);
    }
}
