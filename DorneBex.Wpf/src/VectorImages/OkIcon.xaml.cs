/*
 * A XAML-defined user control that also implements IWinView. Code that holds it only through that
 * interface can bind a view model, read or set its size, alignment, visibility and tag, and
 * subscribe to its input, load and visibility events. Each interface member forwards to the
 * matching inherited WPF member, so changes made through either path reach the same properties and
 * events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Mvvm.ViewModel;

namespace DorneBex.Wpf.VectorImages;

/// <summary>
/// Interaction logic for OkIcon.xaml
/// </summary>
public partial class OkIcon : UserControl,IWinView
{
    public OkIcon()
    {

        InitializeComponent();
    }

    public void BindViewModel(IViewModel viewModel)
    {
        // Dispatcher.Invoke runs both assignments synchronously on the control's UI thread, so a
        // worker thread can bind safely. Setting DataContext raises DataContextChanged for
        // IWinView subscribers.
        Dispatcher.Invoke(() =>
        {
            ViewModel = viewModel;
            DataContext = viewModel;
        });
    }

    /// <summary>
    /// Null until BindViewModel runs; assigning DataContext directly does not update it.
    /// </summary>
    public IViewModel? ViewModel { get; private set; }
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => base.HorizontalAlignment = value; }
    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Thickness IWinView.Margin { get => Margin; set => Margin = value; }
    double IWinView.MaxHeight { get => MaxHeight; set => base.MaxHeight = value; }
    double IWinView.MaxWidth { get => MaxWidth; set => base.MaxWidth = value; }
    double IWinView.MinHeight { get => MinHeight; set => base.MinHeight = value; }

    double IWinView.MinWidth { get => MinWidth; set => base.MinWidth = value; }

    object? IWinView.Tag { get => Tag; set => Tag = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => base.VerticalAlignment = value; }
    Visibility IWinView.Visibility { get => Visibility; set => base.Visibility = value; }
    double IWinView.Width { get => Width; set => base.Width = value; }

    bool IWinView.IsLoaded => IsLoaded;


    /// <summary>
    /// The handler goes straight to the inherited event, so a remove through the interface undoes
    /// an add made through it.
    /// </summary>
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }

    event MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event MouseButtonEventHandler IWinView.MouseUp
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
