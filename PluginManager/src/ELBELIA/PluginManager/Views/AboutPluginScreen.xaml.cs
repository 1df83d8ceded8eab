/*
 * Code-behind for the WPF view tied to AboutPluginViewModel. BindViewModel stores the view model
 * both in a field and in DataContext, moves its handlers from the old view model to the new one,
 * and hops to the UI thread when needed. The ViewModel property prefers the stored field and falls
 * back to reading DataContext, also on the UI thread. The explicit IView and IWinView members
 * forward to the FrameworkElement base, so callers can size, show and listen to the view through
 * the interfaces alone.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.CodeGen;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using ELBELIA.PluginManager.ViewModels;

namespace ELBELIA.PluginManager.Views;

[AutoViewAttribute(typeof(AboutPluginViewModel))]
public partial class AboutPluginScreen : IWinView<AboutPluginViewModel>
{
    private AboutPluginViewModel? _boundViewModel;

    public AboutPluginScreen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns null when nothing was bound and DataContext is not an AboutPluginViewModel.
    /// </summary>
    public AboutPluginViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();
    public void BindViewModel(AboutPluginViewModel? viewModel)
    {
        // Detaches from the current view model first, so binding the same instance twice leaves a
        // single subscription.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property and must be set on the owning thread.
        // Dispatcher.Invoke is synchronous, so the binding is complete when BindViewModel returns
        // from either branch.
        if (CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            // Passing null clears both the field and DataContext without attaching handlers.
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
    /// Reads DataContext on the UI thread and blocks a background caller until the read finishes.
    /// The result is null for any other type.
    /// </summary>
    private AboutPluginViewModel? SafeCastDataContext()
    {
        if (CheckAccess())
        {
            return DataContext as AboutPluginViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as AboutPluginViewModel);
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so this can still return null when
    /// nothing is bound.
    /// </summary>
    DorneBex.Mvvm.ViewModel.IViewModel IView.ViewModel => ViewModel!;
    /// <summary>
    /// A null argument passes through, while a view model of another type throws
    /// InvalidCastException from the cast.
    /// </summary>
    void IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel? viewModel) => BindViewModel((AboutPluginViewModel?)viewModel);
    /// <summary>
    /// Removes only the Disposed handler from the disposed view model. Senders of any other type
    /// are ignored.
    /// </summary>
    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        if (sender is not AboutPluginViewModel viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not AboutPluginViewModel viewModel)
        {
            return;
        }
    }

    /// <summary>
    /// Each IWinView member is implemented explicitly and forwards to the same-named
    /// FrameworkElement member, so reads and writes act on the real WPF control.
    /// </summary>
    double IWinView.ActualHeight => base.ActualHeight;
    double IWinView.ActualWidth => base.ActualWidth;
    double IWinView.Height { get => base.Height; set => base.Height = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => base.HorizontalAlignment; set => base.HorizontalAlignment = value; }
    bool IWinView.IsFocused => base.IsFocused;
    bool IWinView.IsVisible => base.IsVisible;
    Thickness IWinView.Margin { get => base.Margin; set => base.Margin = value; }
    double IWinView.MaxHeight { get => base.MaxHeight; set => base.MaxHeight = value; }
    double IWinView.MaxWidth { get => base.MaxWidth; set => base.MaxWidth = value; }
    double IWinView.MinHeight { get => base.MinHeight; set => base.MinHeight = value; }
    double IWinView.MinWidth { get => base.MinWidth; set => base.MinWidth = value; }
    object? IWinView.Tag { get => base.Tag; set => base.Tag = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => base.VerticalAlignment; set => base.VerticalAlignment = value; }
    Visibility IWinView.Visibility { get => base.Visibility; set => base.Visibility = value; }
    double IWinView.Width { get => base.Width; set => base.Width = value; }
    bool IWinView.IsLoaded { get => base.IsLoaded; }

    /// <summary>
    /// The add and remove accessors attach subscribers directly to the underlying WPF events, so
    /// they fire exactly as the control raises them.
    /// </summary>
    event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged { add => base.DataContextChanged += value; remove => base.DataContextChanged -= value; }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged { add => base.IsVisibleChanged += value; remove => base.IsVisibleChanged -= value; }
    event MouseButtonEventHandler IWinView.MouseDown { add => base.MouseDown += value; remove => base.MouseDown -= value; }
    event MouseButtonEventHandler IWinView.MouseUp { add => base.MouseUp += value; remove => base.MouseUp -= value; }
    event RoutedEventHandler IWinView.Loaded { add => base.Loaded += value; remove => base.Loaded -= value; }
}
