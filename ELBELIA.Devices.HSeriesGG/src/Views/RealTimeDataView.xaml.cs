/*
 * Builds a row of plot columns from the source collection bound from the DataContext's
 * DataSources. Replacing that collection moves the change subscription, and collection changes,
 * DataContext changes and resubscription all end in UpdateForm. Sources are grouped by display
 * position; each group gets a header in HeaderGrid, reused across rebuilds, and a grid of source
 * views in MainGrid, with dividers between groups.
 */
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Wpf;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ELBELIA.Devices.HSeriesGG.Views {
  [DorneBex.Core.AutoView(typeof(IRealTimeDataViewModel))]
  public partial class RealTimeDataView : UserControl, DorneBex.Mvvm.IView<IRealTimeDataViewModel>, IWinView<IRealTimeDataViewModel> {

    #region Constructors & Destructors

    public RealTimeDataView() {
      InitializeComponent();
      // A new DataContext with another DataSources collection arrives through the property-changed
      // callback below.
      SetBinding(RealTimeDataSourcesProperty, new Binding("DataSources"));
      DataContextChanged += OnDataContextChanged;
      // Shared size scopes let nested grids align columns or rows that declare a SharedSizeGroup.
      Grid.SetIsSharedSizeScope(this, true);
      Grid.SetIsSharedSizeScope(MainGrid, true);
    }

    #endregion Constructors & Destructors

    #region Properties

    public IEnumerable<RealTimeDataSourceViewModel>? RealTimeDataSources {
      get => (IEnumerable<RealTimeDataSourceViewModel>?)GetValue(RealTimeDataSourcesProperty);
      set => SetValue(RealTimeDataSourcesProperty, value);
    }

    #endregion Properties

    #region Fields

    public static readonly DependencyProperty RealTimeDataSourcesProperty = DependencyProperty.Register("RealTimeDataSources", typeof(IEnumerable<RealTimeDataSourceViewModel>), typeof(RealTimeDataView), new PropertyMetadata(null, OnPropertyChanged));

    /// <summary>
    /// Kept in step with HeaderGrid's children and column definitions, so the last entry of each
    /// can be removed together.
    /// </summary>
    private readonly IList<RealTimeDataPlotHeader> _plotHeaders = new List<RealTimeDataPlotHeader>();

    #endregion Fields

    #region Methods

    private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      var thisClass = (RealTimeDataView)d;
      if (e.Property.Equals(RealTimeDataSourcesProperty)) {
        thisClass.UpdateDataSourceList(e.OldValue as IEnumerable<RealTimeDataSourceViewModel>, e.NewValue as IEnumerable<RealTimeDataSourceViewModel>);
      }
    }

    /// <summary>
    /// Collection events may be raised off the UI thread; Dispatcher.Invoke runs the rebuild
    /// synchronously there, since grid children may only be changed on that thread.
    /// </summary>
    private void WhenDataSourceCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
      if (Dispatcher.CheckAccess()) {
        UpdateForm();
      } else {
        Dispatcher.Invoke(UpdateForm);
      }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
      UpdateForm();
    }

    /// <summary>
    /// Unsubscribing first stops a replaced collection from triggering rebuilds. A collection
    /// without change events is shown as it is now and is not updated later.
    /// </summary>
    private void UpdateDataSourceList(IEnumerable<RealTimeDataSourceViewModel>? oldList, IEnumerable<RealTimeDataSourceViewModel>? newList) {
      if (oldList is System.Collections.Specialized.INotifyCollectionChanged collection) {
        collection.CollectionChanged -= WhenDataSourceCollectionChanged;
      }
      if (newList is System.Collections.Specialized.INotifyCollectionChanged newCollection) {
        newCollection.CollectionChanged += WhenDataSourceCollectionChanged;
      }
      UpdateForm();
    }

    private void UpdateForm() {
      // With null or no sources, both grids and the header list are emptied.
      if (RealTimeDataSources == null || !RealTimeDataSources.Any()) {
        MainGrid.Children.Clear();
        HeaderGrid.Children.Clear();
        MainGrid.ColumnDefinitions.Clear();
        HeaderGrid.ColumnDefinitions.Clear();
        _plotHeaders.Clear();
        return;
      }

      var list = RealTimeDataSources.ToList();
      //the grid list stores grids sorted by positions, start from i=0, put items of the same display position in one grid, then put that single grid in the
      //main mrid. repeat for all unique display positions.
      var displayPositionGridRowListDictionary = new System.Collections.Generic.Dictionary<string, List<RealTimeDataSourceViewModel>>();

      // A null position falls under the empty-string key. For example, positions A, B, null, A
      // give three groups: A with the first and fourth source, B, and the empty key with the
      // third.
      foreach (var rtds in list) {
        if (rtds.DisplayPlotPosition != null) {
          if (displayPositionGridRowListDictionary.ContainsKey(rtds.DisplayPlotPosition)) {
            displayPositionGridRowListDictionary[rtds.DisplayPlotPosition].Add(rtds);
          } else {
            displayPositionGridRowListDictionary.Add(rtds.DisplayPlotPosition, new List<RealTimeDataSourceViewModel>() { rtds });
          }
        } else {
          if (displayPositionGridRowListDictionary.ContainsKey(string.Empty)) {
            displayPositionGridRowListDictionary[string.Empty].Add(rtds);
          } else {
            displayPositionGridRowListDictionary.Add(string.Empty, new List<RealTimeDataSourceViewModel>() { rtds });
          }
        }
      }

      // Removes surplus headers from the end with their header and main column definitions; 4
      // headers and 3 groups take one pass.
      while (_plotHeaders.Count > displayPositionGridRowListDictionary.Count) {
        HeaderGrid.Children.Remove(_plotHeaders.Last());
        HeaderGrid.ColumnDefinitions.Remove(HeaderGrid.ColumnDefinitions.Last());
        MainGrid.ColumnDefinitions.Remove(MainGrid.ColumnDefinitions.Last());
        _plotHeaders.Remove(_plotHeaders.Last());
      }

      MainGrid.Children.Clear();
      MainGrid.ColumnDefinitions.Clear();
      var j = 0;
      foreach (var row in displayPositionGridRowListDictionary) {
        // A header is created when index j has none yet, otherwise reused; either way it shows the
        // group's first source.
        if (_plotHeaders.Count - 1 < j) {
          var plotHeader = new RealTimeDataPlotHeader { DataContext = row.Value.First() };
          _plotHeaders.Add(plotHeader);
          HeaderGrid.Children.Add(plotHeader);
          HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition());
          Grid.SetColumn(plotHeader, j);
        } else {

          _plotHeaders[j].DataContext = row.Value.First();
        }


        // One star-width column per source, so group A above holds two views side by side.
        var thisGrid = new Grid();
        var i = 0;
        foreach (var rtds in row.Value) {
          var uiElement = new RealTimeDatasourceView { DataContext = rtds };
          thisGrid.ColumnDefinitions.Add(new ColumnDefinition());
          thisGrid.Children.Add(uiElement);
          Grid.SetColumn(uiElement, i);
          i++;
        }
        MainGrid.Children.Add(thisGrid);
        MainGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(thisGrid, j);
        Grid.SetRow(thisGrid, 1);

        // From the second group on, a right-aligned divider sits in the previous column, marking
        // each boundary with none after the last.
        if (j > 0) {
          var divider = new Border { Width = 2, Background = System.Windows.Media.Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Right, BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(1, 0, 0, 0), Opacity = 0.6 };
          Grid.SetColumn(divider, j - 1);
          MainGrid.Children.Add(divider);
        }

        j++;

      }
    }

    #endregion Methods
  }
}
