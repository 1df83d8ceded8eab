/*
 * A WPF user control shows a list of maps and a side column of sub-maps, and it widens or
 * collapses that column with a width animation as the bound view model's selection changes. The
 * view model comes from DataContext or BindViewModel. Its PropertyChanged events are moved onto
 * the UI thread and routed to UpdateSubMapVisibility, which calls AnimateColumn2. Animation
 * requests pass through a queue: only the first one starts a storyboard, and on completion the
 * column is snapped to match the current selection. A right-click toggles single and multiple
 * selection when AllowMultiSelect is true.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Views
{
  /// <summary>
  /// Interaction logic for MapProjectSelector.xaml
  /// </summary>
  public partial class MapProjectSelector : UserControl, IView<MapListViewModel>
  {
    /// <summary>
    /// Defaults to true. When false, selection-mode changes from the view model are ignored and a
    /// right-click does not toggle the mode.
    /// </summary>
    public static readonly DependencyProperty AllowMultiSelectProperty =
      DependencyProperty.Register(nameof(AllowMultiSelect), typeof(bool), typeof(MapProjectSelector), new PropertyMetadata(true));
    /// <summary>
    /// Changing this value re-evaluates whether the sub-map column is shown or collapsed.
    /// </summary>
    public static readonly DependencyProperty AllowSubMapSelectionProperty =
      DependencyProperty.Register(
        nameof(AllowSubMapSelection),
        typeof(bool),
        typeof(MapProjectSelector),
        new PropertyMetadata(true, (o, _) => ((MapProjectSelector)o).HandleAllowSubMapSelectionChanged()));

    public static DependencyProperty SubMapColumnWidthProperty =
      DependencyProperty.Register(nameof(SubMapColumnWidth), typeof(double), typeof(MapProjectSelector), new PropertyMetadata(250D));

    /// <summary>
    /// Starts signalled. AnimateColumn2 waits on it for up to 500 ms, and MyStoryboardCompleted
    /// resets it while handling the queue and sets it again afterwards.
    /// </summary>
    private readonly ManualResetEvent _animationEvent = new(true);

    /// <summary>
    /// Holds the target widths of requested animations. A storyboard starts only when the queue
    /// holds exactly one entry after enqueueing, so requests made during a running animation wait
    /// for its completion.
    /// </summary>
    private readonly ConcurrentQueue<int> _currentAnimationQueue = new();

    private enum ColumnAnimation
    {
      Show = 0,

      Collapse = 1
    }

    private bool _stopAnimate;

    public MapProjectSelector()
    {
      this.InitializeComponent();

      DataContextChanged += WhenDataContextChanged;
    }

    public bool AllowMultiSelect
    {
      get => (bool)GetValue(AllowMultiSelectProperty);
      set => SetValue(AllowMultiSelectProperty, value);
    }

    public bool AllowSubMapSelection
    {
      get => (bool)GetValue(AllowSubMapSelectionProperty);
      set => SetValue(AllowSubMapSelectionProperty, value);
    }

    public double SubMapColumnWidth
    {
      get => (double)GetValue(SubMapColumnWidthProperty);
      set => SetValue(SubMapColumnWidthProperty, value);
    }

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one. Rebinding the
    /// same instance does nothing, and null leaves the control unsubscribed.
    /// </summary>
    public void BindViewModel(MapListViewModel viewModel)
    {
      if (ViewModel == viewModel)
      {
        return;
      }

      if (ViewModel != null)
      {
        ViewModel.PropertyChanged -= WhenMapsListViewModelPropertyChanged;
      }

      ViewModel = viewModel;

      if (viewModel == null)
      {
        return;
      }

      viewModel.PropertyChanged += WhenMapsListViewModelPropertyChanged;

      _stopAnimate = true;
      _stopAnimate = false;
    }

    public MapListViewModel ViewModel { get; private set; }

    public void BindViewModel(IViewModel viewModel) => BindViewModel(viewModel as MapListViewModel);

    private void HandleAllowSubMapSelectionChanged() => UpdateSubMapVisibility();

    private void WhenDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => BindViewModel(e.NewValue as MapListViewModel);

    /// <summary>
    /// Animates the grid width between 0 and the sub-map list's actual width. Show returns early if
    /// the grid already has width, and Collapse returns early if it has none. For example, a list
    /// width of 250 and a grid width of 0 with Show animates from 0 to 250. Moves under one pixel
    /// are skipped.
    /// </summary>
    private void AnimateColumn2(ColumnAnimation state)
    {
      if (_stopAnimate)
      {
        return;
      }

      var from = 0D;
      var to = 0D;
      var size = SubMapListBox.ActualWidth;

      switch (state)
      {
        case ColumnAnimation.Show:
          if (Math.Abs(SubMapListBoxGrid.ActualWidth - 0D) >= double.Epsilon)
          {
            return;
          }

          from = 0;
          to = size;
          break;

        case ColumnAnimation.Collapse:
          if (Math.Abs(SubMapListBoxGrid.ActualWidth - 0D) < double.Epsilon)
          {
            return;
          }

          from = size;
          to = 0;
          break;
      }

      if (Math.Abs(@from - to) < 1)
      {
        return;
      }

      _animationEvent.WaitOne(500);
      _currentAnimationQueue.Enqueue(Convert.ToInt32(to));
      if (_currentAnimationQueue.Count == 1)
      {
        var st = CreateStoryBoard(@from, to, 0.3);
        st.Completed += MyStoryboardCompleted;
        st.Begin();
      }
    }

    private void Column1GotFocus(object sender, RoutedEventArgs e) => ReselectMapProject();

    private Storyboard CreateStoryBoard(double from, double to, double seconds)
    {
      var animation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(seconds)))
      {
        EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseInOut }
      };
      Storyboard.SetTarget(animation, SubMapListBoxGrid);
      Storyboard.SetTargetProperty(animation, new PropertyPath(WidthProperty));

      var storyboard = new Storyboard();
      storyboard.Children.Add(animation);
      return storyboard;
    }

    /// <summary>
    /// Empties the queue and returns the last value dequeued, or -1 if the queue was already empty.
    /// </summary>
    private int DequeueAll()
    {
      var result = -1;

      while (!_currentAnimationQueue.IsEmpty)
      {
        _currentAnimationQueue.TryDequeue(out result);
      }

      return result;
    }

    /// <summary>
    /// Drains the queue and, if requests are pending, uses a zero-length storyboard to set the grid
    /// to full sub-map width or to 0 based on the current selected map. This way the final state
    /// follows the latest selection, not the first request.
    /// </summary>
    private void MyStoryboardCompleted(object sender, EventArgs e)
    {
      _animationEvent.Reset();
      if (_currentAnimationQueue.Count > 0)
      {
        DequeueAll();

        if (ViewModel?.SelectedMap != null)
        {
          if (AllowSubMapSelection && ViewModel.SelectedMap.HasChildren)
          {
            if (SubMapListBoxGrid.ActualWidth < 1)
            {
              CreateStoryBoard(SubMapListBoxGrid.ActualWidth, SubMapListBox.ActualWidth, 0).Begin();
            }
          }
          else
          {
            if (SubMapListBoxGrid.ActualWidth > 1)
            {
              CreateStoryBoard(SubMapListBoxGrid.ActualWidth, 0, 0).Begin();
            }
          }
        }
      }

      _animationEvent.Set();
    }

    /// <summary>
    /// Events may arrive from another thread. Dispatcher.Invoke runs the handler synchronously on
    /// the UI thread because it touches controls.
    /// </summary>
    private void WhenMapsListViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (Dispatcher.CheckAccess())
      {
        HandleViewModelPropertyChange(e.PropertyName);
      }
      else
      {
        Dispatcher.Invoke(() => HandleViewModelPropertyChange(e.PropertyName));
      }
    }

    private void HandleViewModelPropertyChange(string propertyName)
    {
      var shouldUpdateSubMapVisibility =
        propertyName is nameof(ViewModel.SelectedMap) or nameof(ViewModel.HasSubmapSelection);

      if (shouldUpdateSubMapVisibility)
      {
        UpdateSubMapVisibility();
      }

      // Mirrors the view model's mode onto the list box, with Single kept as Single and any other
      // value becoming Multiple, then re-submits the current map.
      if (propertyName == nameof(ViewModel.SelectionMode))
      {
        if (!AllowMultiSelect)
        {
          return;
        }

        MapProjectListBox.SelectionMode = ViewModel!.SelectionMode == MapSelectionMode.Single
          ? SelectionMode.Single
          : SelectionMode.Multiple;

        ReselectMapProject();
      }
    }

    private void UpdateSubMapVisibility()
    {
      if (AllowSubMapSelection && ViewModel?.SelectedMap?.HasChildren == true)
      {
        AnimateColumn2(ColumnAnimation.Show);
      }
      else
      {
        AnimateColumn2(ColumnAnimation.Collapse);
      }
    }

    /// <summary>
    /// In single mode, passes the selected map back to the view model without awaiting the returned
    /// task.
    /// </summary>
    private void ReselectMapProject()
    {
      if (ViewModel?.SelectionMode == MapSelectionMode.Single)
      {
        ViewModel.SelectMap(ViewModel.SelectedMap).SafeFireAndForget();
      }
    }

    /// <summary>
    /// Switches Multiple to Single and any other mode to Multiple. The change comes back through
    /// PropertyChanged, which updates the list box.
    /// </summary>
    private void WhenMapProjectListBoxPreviewRightMouseButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (!AllowMultiSelect || ViewModel is null)
      {
        return;
      }

      ViewModel.SelectionMode = ViewModel.SelectionMode == MapSelectionMode.Multiple
        ? MapSelectionMode.Single
        : MapSelectionMode.Multiple;
    }

    /// <summary>
    /// Scrolls the newly selected item into view. Does nothing when the sender is not a ListBox or
    /// the selection was cleared.
    /// </summary>
    private void WhenSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (sender is not ListBox lb || lb.SelectedItem == null)
      {
        return;
      }

      lb.ScrollIntoView(lb.SelectedItem);
    }
  }
}
