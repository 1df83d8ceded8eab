using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views;

/// <summary>
/// Interaction logic for MapSelectionView.xaml
/// </summary>
[AutoView(typeof(MapSelectionViewModel))]
public partial class MapSelectionView : UserControl, IView<MapSelectionViewModel>, IWinView<MapSelectionViewModel>
{
  public MapSelectionView()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Falls back to DataContext while BindViewModel has not run, so the view model is readable
  /// whichever way it was assigned.
  /// </summary>
  public MapSelectionViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

  IViewModel IView.ViewModel => ViewModel;

  private MapSelectionViewModel? _boundViewModel;

  /// <summary>
  /// Unhooks from the previously exposed view model before hooking the new one, so handlers never
  /// stay attached to two view models at once.
  /// </summary>
  public void BindViewModel(MapSelectionViewModel viewModel)
  {
    // ViewModel may be the DataContext fallback here, so handlers are removed from whatever is
    // exposed now.
    if (ViewModel != null)
    {
      ViewModel.Disposed -= WhenViewModelDisposed;
      ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
    }

    // DataContext is a dependency property and may only be set on the dispatcher thread, so
    // off-thread callers are marshalled synchronously.
    if (Dispatcher.CheckAccess())
    {
      _boundViewModel = viewModel;
      DataContext = viewModel;
      // A null view model clears the binding and DataContext without attaching anything.
      if (viewModel != null)
      {
        viewModel.Disposed += WhenViewModelDisposed;
        viewModel.PropertyChanged += WhenViewModelPropertyChanged;
      }
    }
    else
    {
      Dispatcher.Invoke(() =>
      {
        _boundViewModel = viewModel;
        DataContext = viewModel;
        if (viewModel != null)
        {
          viewModel.Disposed += WhenViewModelDisposed;
          viewModel.PropertyChanged += WhenViewModelPropertyChanged;
        }
      });
    }
  }

  /// <summary>
  /// Reading DataContext also needs the dispatcher thread, so other threads wait for a synchronous
  /// dispatcher call.
  /// </summary>
  private MapSelectionViewModel SafeCastDataContext()
  {
    if (Dispatcher.CheckAccess())
    {
      return DataContext as MapSelectionViewModel;
    }

    return Dispatcher.Invoke(() => DataContext as MapSelectionViewModel);
  }

  /// <summary>
  /// The explicit cast throws for a view model of another type, while a null argument passes
  /// through and clears the binding.
  /// </summary>
  void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MapSelectionViewModel)viewModel);

  /// <summary>
  /// Detaches only the Disposed handler; the PropertyChanged subscription stays until the next
  /// BindViewModel call.
  /// </summary>
  private void WhenViewModelDisposed(object? sender, EventArgs e)
  {
    if (sender is not MapSelectionViewModel viewModel)
    {
      return;
    }

    viewModel.Disposed -= WhenViewModelDisposed;
  }

  private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (sender is not MapSelectionViewModel viewModel)
    {
      return;
    }
  }

  #region IWinView Implementation
  /// <summary>
  /// Gets the actual height.
  /// </summary>
  double IWinView.ActualHeight => ActualHeight;

  /// <summary>
  /// Gets the actual width.
  /// </summary>
  double IWinView.ActualWidth => ActualWidth;

  /// <summary>
  /// Gets or sets the height.
  /// </summary>
  double IWinView.Height
  {
    get => Height;
    set => Height = value;
  }

  /// <summary>
  /// Gets or sets the horizontal alignment.
  /// </summary>
  HorizontalAlignment IWinView.HorizontalAlignment
  {
    get => HorizontalAlignment;
    set => HorizontalAlignment = value;
  }

  /// <summary>
  /// Gets a value indicating whether this instance is focused.
  /// </summary>
  bool IWinView.IsFocused => IsFocused;

  /// <summary>
  /// Gets a value indicating whether this instance is visible.
  /// </summary>
  bool IWinView.IsVisible => IsVisible;

  /// <summary>
  /// Gets or sets the margin.
  /// </summary>
  Thickness IWinView.Margin
  {
    get => Margin;
    set => Margin = value;
  }

  /// <summary>
  /// Gets or sets the max height.
  /// </summary>
  double IWinView.MaxHeight
  {
    get => MaxHeight;
    set => MaxHeight = value;
  }

  /// <summary>
  /// Gets or sets the max width.
  /// </summary>
  double IWinView.MaxWidth
  {
    get => MaxWidth;
    set => MaxWidth = value;
  }

  /// <summary>
  /// Gets or sets the minimum height.
  /// </summary>
  double IWinView.MinHeight
  {
    get => MinHeight;
    set => MinHeight = value;
  }

  /// <summary>
  /// Gets or sets the minimum width.
  /// </summary>
  double IWinView.MinWidth
  {
    get => MinWidth;
    set => MinWidth = value;
  }

  /// <summary>
  /// Gets or sets the tag.
  /// </summary>
  object IWinView.Tag
  {
    get => Tag;
    set => Tag = value;
  }

  /// <summary>
  /// Gets or sets the vertical alignment.
  /// </summary>
  VerticalAlignment IWinView.VerticalAlignment
  {
    get => VerticalAlignment;
    set => VerticalAlignment = value;
  }

  /// <summary>
  /// Gets or sets the visibility.
  /// </summary>
  Visibility IWinView.Visibility
  {
    get => Visibility;
    set => Visibility = value;
  }

  /// <summary>
  /// Gets or sets the width.
  /// </summary>
  double IWinView.Width
  {
    get => Width;
    set => Width = value;
  }

  /// <summary>
  /// Gets a value indicating whether this instance is loaded.
  /// </summary>
  bool IWinView.IsLoaded => IsLoaded;

  /// <summary>
  /// Occurs when the data context changed.
  /// </summary>
  event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
  {
    add => DataContextChanged += value;
    remove => DataContextChanged -= value;
  }

  /// <summary>
  /// Occurs when the 'IsVisible' changed.
  /// </summary>
  event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
  {
    add => IsVisibleChanged += value;
    remove => IsVisibleChanged -= value;
  }

  /// <summary>
  /// Occurs when the mouse is down.
  /// </summary>
  event MouseButtonEventHandler IWinView.MouseDown
  {
    add => MouseDown += value;
    remove => MouseDown -= value;
  }

  /// <summary>
  /// Occurs when the mouse is up.
  /// </summary>
  event MouseButtonEventHandler IWinView.MouseUp
  {
    add => MouseUp += value;
    remove => MouseUp -= value;
  }

  /// <summary>
  /// Occurs when load.
  /// </summary>
  event RoutedEventHandler IWinView.Loaded
  {
    add => Loaded += value;
    remove => Loaded -= value;
  }
  #endregion
}
