/*
 * Code-behind for the progress view. It builds the XAML content, takes its view model from any
 * thread, and exposes its WPF layout, visibility and input members through IWinView. Code that
 * holds only an IWinView can then size, align, show and watch the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.Views;

/// <summary>
/// The view DorneBexWpfViewRegisterer pairs with ProgressViewModel: status text, a progress bar and,
/// while the work can be cancelled, a cancel button.
/// </summary>
[AutoView(typeof(ProgressViewModel))]
public partial class ProgressView : UserControl, IWinView
{
    public ProgressView()
    {
        // Loads the XAML-defined parts; without this call the view has no content.
        InitializeComponent();
    }

    /// <summary>
    /// May be called from any thread; the assignment runs on the UI thread.
    /// </summary>
    public void BindViewModel(IViewModel viewModel)
    {
        // Dispatcher.Invoke blocks the caller until the delegate has run, so the view model is set
        // by the time this method returns. Called on the UI thread, it runs at once.
        Dispatcher.Invoke(() =>
        {
            ViewModel = viewModel;
            // DataContext is what the XAML bindings read; the ViewModel property only keeps the
            // same object for code.
            DataContext = viewModel;
        });
    }

    /// <summary>
    /// Stays null until BindViewModel runs; nothing else sets it.
    /// </summary>
    public IViewModel? ViewModel { get; private set; }

    /// <summary>
    /// Each explicit IWinView member below forwards to the control's own member of the same name,
    /// so reads and writes through the interface act on the control itself.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    /// <summary>
    /// Height and Width are the requested size, while ActualHeight and ActualWidth are the laid-out
    /// size and stay 0 before the first layout pass.
    /// </summary>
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
    /// Handlers added through IWinView are attached to the control's own events, so removing them
    /// through either the interface or the control detaches them.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }
    event MouseButtonEventHandler IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
    event MouseButtonEventHandler IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
    event RoutedEventHandler IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
}
