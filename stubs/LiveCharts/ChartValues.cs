// Stand-in for LiveCharts' IChartValues and ChartValues<T>: an observable list of the points a series draws.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace LiveCharts;

public interface IChartValues : IList, INotifyCollectionChanged
{
}

public class ChartValues<T> : ObservableCollection<T>, IChartValues
{
    public ChartValues()
    {
    }

    public ChartValues(IEnumerable<T> values) : base(values)
    {
    }
}
