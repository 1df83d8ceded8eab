/*
 * WPF user control that acts as the view for a LightboxLaunchViewModel. BindViewModel stores the
 * view model in a field and in DataContext on the UI thread, moving its Disposed and
 * PropertyChanged subscriptions from the previous view model to the new one. The ViewModel
 * property prefers the bound instance and otherwise reads DataContext. The IWinView members
 * forward directly to the control's own WPF properties and events.
 */
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.Controls;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Controls;
using AutoViewAttribute = DorneBex.Core.AutoViewAttribute;

/// <summary>
/// Interaction logic for <see cref="ToolboxLaunchButton"/>.
/// </summary>
[AutoView(typeof(LightboxLaunchViewModel))]
public partial class ToolboxLaunchButton : UserControl, DorneBex.Mvvm.IView<LightboxLaunchViewModel>, IWinView<LightboxLaunchViewModel>
{
    /// <summary>
    /// Set only by BindViewModel; while it is null, ViewModel falls back to DataContext.
    /// </summary>
    private LightboxLaunchViewModel? _boundViewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="ToolboxLaunchButton"/> class.
    /// </summary>
    public ToolboxLaunchButton()
    {
        InitializeComponent();
    }

    #region IView<TLightboxLaunchViewModel>

    /// <summary>
    /// Prefers the explicitly bound view model, otherwise reads DataContext, possibly by
    /// marshalling to the UI thread, and yields null when DataContext holds another type.
    /// </summary>
    public LightboxLaunchViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    DorneBex.Mvvm.ViewModel.IViewModel DorneBex.Mvvm.IView.ViewModel => ViewModel;

    public void BindViewModel(LightboxLaunchViewModel viewModel)
    {
        // Detaches handlers from the view model currently in effect before rebinding, so a
        // replaced view model no longer raises events into this control.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property that must be set on the control's UI thread; from
        // any other thread the same steps run through a blocking Dispatcher.Invoke.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            // A null view model clears both the field and DataContext, and no handlers are
            // attached.
            if (viewModel is not null)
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

                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// Reading DataContext also needs the UI thread, so calls from other threads wait synchronously
    /// for the cast result.
    /// </summary>
    private LightboxLaunchViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as LightboxLaunchViewModel;
        }
        else
        {
            return Dispatcher.Invoke<LightboxLaunchViewModel?>(() => DataContext as LightboxLaunchViewModel);
        }
    }

    /// <summary>
    /// Casts to the concrete view model type, so another IViewModel type throws
    /// InvalidCastException, while null passes through and unbinds.
    /// </summary>
    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel) 
        => BindViewModel((LightboxLaunchViewModel)viewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not LightboxLaunchViewModel vm)
        {
            return;
        }

        // Detaches from whichever view model raised Disposed; senders of another type are ignored
        // by the check above.
        vm.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not LightboxLaunchViewModel vm)
        {
            return;
        }
    }

    #endregion

    #region IWinView

    /// <summary>
    /// Explicit implementations forward IWinView members unchanged to the inherited WPF properties,
    /// so code holding only IWinView can size, place and show the control.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }

    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }

    bool IWinView.IsFocused => IsFocused;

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

    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// Accessors pass handlers straight to the control's WPF events, so adding or removing through
    /// IWinView acts exactly as on the control.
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

    #endregion
}
