/*
 * Lets a vector image control serve as an IWinView. BindViewModel stores the view model and sets
 * it as DataContext within one dispatcher call. Each IWinView property and event is an explicit
 * implementation that forwards unchanged to the control's own member of the same name, so code
 * holding the interface reads and writes the real control.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace DorneBex.Wpf.VectorImages;

/// <summary>
/// Interaction logic for Failure.xaml
/// </summary>
public partial class Failure : UserControl, IWinView
{
    public Failure()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the method returns only after both assignments are
    /// done; on the UI thread the delegate runs directly.
    /// </summary>
    public void BindViewModel(IViewModel viewModel)
    {
        // Binding occurs on the dispatcher thread.
        Dispatcher.Invoke(()=>
        {
            // Assigned before DataContext, so DataContextChanged handlers already see ViewModel
            // set.
            ViewModel = viewModel;
            DataContext = viewModel;
        });
    }
    /// <summary>
    /// Null until BindViewModel runs; only that method sets it.
    /// </summary>
    public IViewModel? ViewModel { get; private set; }

    /// <summary>
    /// These forwards are read-only because the interface exposes no setters.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }
    HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }
    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsVisible => IsVisible;
    Thickness IWinView.Margin
    {
        get => Margin;
        set => Margin = value;
    }
    double IWinView.MaxHeight
    {
        get => MaxHeight;
        set => MaxHeight = value;
    }
    double IWinView.MaxWidth
    {
        get => MaxWidth;
        set => MaxWidth = value;
    }
    double IWinView.MinHeight
    {
        get => MinHeight;
        set => MinHeight = value;
    }
    double IWinView.MinWidth
    {
        get => MinWidth;
        set => MinWidth = value;
    }
    object IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }
    VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }
    Visibility IWinView.Visibility
    {
        get => Visibility;
        set => Visibility = value;
    }
    double IWinView.Width
    {
        get => Width;
        set => Width = value;
    }
    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// Handlers are added to and removed from the control's own events, so removing through the
    /// interface undoes exactly what was added through it.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -=value;
    }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }
    event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }
    event RoutedEventHandler IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }
}
