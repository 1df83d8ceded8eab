/*
 * Code-behind for a WPF user control bound to a TraitHarvestSetupViewModel. BindViewModel, which
 * callers can also reach through the non-generic IView interface, unhooks the Disposed and
 * PropertyChanged handlers from the view model that currently resolves. It then records the new
 * one, sets it as DataContext and hooks both handlers, marshalling to the dispatcher thread when
 * needed. ViewModel returns the recorded instance, or else DataContext read on the UI thread. The
 * IWinView members forward sizing, layout, visibility and input events to the inherited control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.Alta.Views.HarvestSetup;

/// <summary>
/// Interaction logic for TraitHarvestSetup.xaml
/// </summary>
[AutoView(typeof(ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel))]
public partial class TraitHarvestSetup : UserControl, IView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>, IWinView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>
{
    #region IView

    /// <summary>
    /// Set only by BindViewModel. When it is null, ViewModel uses whatever DataContext holds
    /// instead, so a view model supplied by XAML or a parent element still resolves.
    /// </summary>
    private ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel? _boundViewModel;

    public TraitHarvestSetup() => InitializeComponent();

    public ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <summary>
    /// Routes through the typed property so that IView and IView&lt;T&gt; always report the same
    /// instance, including the DataContext fallback.
    /// </summary>
    IViewModel? IView.ViewModel => (this as IView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>).ViewModel;


    /// <summary>
    /// Unhooking comes before hooking, so binding the same view model again ends with one
    /// subscription of each event rather than two. The unhook runs on the caller's thread, while
    /// the rest may run on the dispatcher.
    /// </summary>
    public void BindViewModel(ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel viewModel)
    {
        // Unbind view model
        if ((this as IView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>).ViewModel is not null)
        {
            (this as IView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>).ViewModel!.Disposed -= WhenViewModelDisposed;
            (this as IView<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel>).ViewModel!.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Bind view model
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Invoke waits for the UI thread to finish these steps, so the view is bound by the
            // time this method returns.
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
    /// DataContext is a dependency property that must be read on the control's own thread, so calls
    /// from other threads read it through a blocking Invoke.
    /// </summary>
    private ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel? SafeCastDataContext()
    {
        return Dispatcher.CheckAccess()
            ? (DataContext as ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel)
            : Dispatcher.Invoke(() => (DataContext as ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel));
    }

    /// <summary>
    /// A view model that is not a TraitHarvestSetupViewModel throws InvalidCastException here
    /// rather than being bound.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel)viewModel);

    #region Bound View Model Events

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel viewModel)
        {
            return;
        }
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel viewModel)
        {
            return;
        }
        // Any case added here runs on the thread that raised PropertyChanged, which is not
        // necessarily the UI thread.
        switch (e.PropertyName)
        {
            default:
                break;
        }
    }

    #endregion Bound View Model Events

    #endregion IView

    #region IWinView

    /// <summary>
    /// These explicit members forward to the inherited control members without caching, so every
    /// read or write through IWinView hits the live control.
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

    object? IWinView.Tag { get => Tag; set => Tag = value; }

    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }

    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

    double IWinView.Width { get => Width; set => Width = value; }

    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// The add and remove accessors act on the control's own event, so subscribing through one path
    /// and unsubscribing through the other works.
    /// </summary>
    event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }

    event MouseButtonEventHandler? IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event MouseButtonEventHandler? IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event RoutedEventHandler? IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    #endregion IWinView
}
