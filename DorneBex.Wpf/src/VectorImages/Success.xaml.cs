/*
 * Vector icon control that can also act as an IWinView. A view model is attached through
 * BindViewModel, and each size, alignment, state and event member of the interface forwards to the
 * control's own inherited member, so code that holds only the interface reads and changes this
 * control directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.VectorImages;

public partial class Success : UserControl, IWinView
{
    public Success()
    {
        InitializeComponent();
    }

    public void BindViewModel(IViewModel viewModel)
    {
        // Dispatcher.Invoke runs the assignments on the control's UI thread and blocks until they
        // finish, so BindViewModel can be called from another thread and returns only after both
        // values are set.
        Dispatcher.Invoke(() =>
        {
            ViewModel = viewModel;
            DataContext = viewModel;
        });
    }

    /// <summary>
    /// Null until BindViewModel runs, since only that method sets it.
    /// </summary>
    public IViewModel? ViewModel { get; private set; }

    // IWinView
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    double IWinView.Height { get => Height; set => Height = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsLoaded => IsLoaded;
    bool IWinView.IsVisible => IsVisible;
    Thickness IWinView.Margin { get => Margin; set => Margin = value; }
    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
    object IWinView.Tag { get => Tag; set => Tag = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
    double IWinView.Width { get => Width; set => Width = value; }
    /// <summary>
    /// Handlers added through the interface attach to the control's own event, so they can be
    /// removed through either path.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }
    event MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
    event MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
    event RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
}
