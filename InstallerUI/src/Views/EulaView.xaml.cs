/*
 * Code-behind for the EULA screen. It binds an EulaViewModel as the control's DataContext and
 * exposes the control's layout properties and events through IWinView. BindViewModel first
 * detaches from the previous view model. It then sets the new one and subscribes to its events on
 * the control's dispatcher thread, invoking across threads when needed.
 */
using InstallerUI.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InstallerUI.Views;

[AutoView(typeof(EulaViewModel))]
public partial class EulaView : UserControl, IView<EulaViewModel>, IWinView<EulaViewModel>
{
    #region Internal Variables
    /// <summary>
    /// Set only by BindViewModel. While it is null, ViewModel reads DataContext instead, so a view
    /// model assigned through XAML is still seen.
    /// </summary>
    private EulaViewModel? _boundViewModel = default;
    #endregion

    #region Construction
    public EulaView()
    {
        InitializeComponent();
    }
    #endregion

    #region IView
    /// <summary>
    /// If nothing is bound and the caller is off the dispatcher thread, this blocks on
    /// Dispatcher.Invoke to read DataContext.
    /// </summary>
    public EulaViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(EulaViewModel? viewModel)
    {
        // Unhooking first means that rebinding from model A to model B leaves A with no handlers
        // pointing into this view. Binding the same model twice still leaves a single
        // subscription.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property that can only be set on the dispatcher's thread,
        // which is why the two branches are identical.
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
            // Invoke blocks the caller until the assignment has run, so the binding is in place
            // when BindViewModel returns.
            Dispatcher.Invoke(new Action(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            }));
        }
    }

    private EulaViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as EulaViewModel;
        }
        else
        {
            return Dispatcher.Invoke(() =>
            {
                return DataContext as EulaViewModel;
            });
        }
    }

    void IView.BindViewModel(IViewModel? viewModel)
    {
        // A view model of any other type throws InvalidCastException here; null passes through and
        // unbinds.
        BindViewModel((EulaViewModel?)viewModel);
    }

    /// <summary>
    /// Removes only this view's Disposed handler and leaves the fields and DataContext as they are.
    /// </summary>
    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not EulaViewModel vm) return;

        vm.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not EulaViewModel vm) return;
    }
    #endregion

    #region IWinView

    /// <summary>
    /// The IWinView members are explicit implementations that forward to the control's own
    /// properties, so code holding only the interface reaches the same values.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }

    HorizontalAlignment IWinView.HorizontalAlignment { get => base.HorizontalAlignment; set => base.HorizontalAlignment = value; }

    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    Thickness IWinView.Margin { get => Margin; set => Margin = value; }

    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }

    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }

    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }

    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }

    object? IWinView.Tag { get => Tag; set => Tag = value; }

    VerticalAlignment IWinView.VerticalAlignment { get => base.VerticalAlignment; set => base.VerticalAlignment = value; }

    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }

    double IWinView.Width { get => Width; set => Width = value; }

    bool IWinView.IsLoaded => IsLoaded;

    /// <summary>
    /// Each event passes handlers to the control's own event of the same name.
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
