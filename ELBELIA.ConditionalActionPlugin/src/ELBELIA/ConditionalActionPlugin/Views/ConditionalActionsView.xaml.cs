/*
 * Displays a ConditionalActionsMenuItem and lets DorneBex code bind it through IView and read or
 * adjust layout through IWinView. BindViewModel detaches the handlers from the current view model.
 * It then stores the new model in _boundViewModel and DataContext on the dispatcher thread and
 * attaches its Disposed and PropertyChanged handlers. The ViewModel property prefers the stored
 * model and otherwise reads DataContext, marshalling to the UI thread when needed. The IWinView
 * members forward straight to the UserControl's own properties and events.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ELBELIA.ConditionalActionPlugin.ViewModels;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;

namespace ELBELIA.ConditionalActionPlugin.Views;

[DorneBex.Core.AutoView(typeof(ConditionalActionsMenuItem))]
public partial class ConditionalActionsView:
    System.Windows.Controls.UserControl,
    DorneBex.Mvvm.IView<ConditionalActionsMenuItem>,
    IWinView<ConditionalActionsMenuItem>,
    IWinView
{
    /// <summary>
    /// Set only by BindViewModel; while it is null, ViewModel falls back to whatever was assigned
    /// to DataContext directly.
    /// </summary>
    private ConditionalActionsMenuItem? _boundViewModel;

    public ConditionalActionsView()
    {
        InitializeComponent();
    }

    
    /// <summary>
    /// Declared non-nullable, but returns null when nothing was bound and DataContext is not a
    /// ConditionalActionsMenuItem.
    /// </summary>
    public ConditionalActionsMenuItem ViewModel => _boundViewModel ?? SafeCastDataContext();

    DorneBex.Mvvm.ViewModel.IViewModel DorneBex.Mvvm.IView.ViewModel => ViewModel;
    
    public void BindViewModel(ConditionalActionsMenuItem viewModel)
    {
        // Reads through ViewModel, so an unbound view also detaches from a model found in
        // DataContext; without this step a replaced model would keep raising events into this
        // view.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext belongs to the thread that owns the control, so callers on other threads go
        // through Dispatcher.Invoke, which blocks until the assignment and subscriptions finish.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            // Passing null clears the binding and leaves no handlers attached.
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
            return;
        }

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

    /// <summary>
    /// Follows the same thread rule as BindViewModel; a null or non-matching DataContext yields
    /// null instead of throwing.
    /// </summary>
    private ConditionalActionsMenuItem? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ConditionalActionsMenuItem;
        }

        return Dispatcher.Invoke(() => DataContext as ConditionalActionsMenuItem);
    }
    
    /// <summary>
    /// Non-generic entry point. A model of another type makes the cast throw InvalidCastException,
    /// while null passes through and clears the binding.
    /// </summary>
    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel) => BindViewModel((ConditionalActionsMenuItem)viewModel);

    /// <summary>
    /// Detaches only this handler; _boundViewModel, DataContext and the PropertyChanged
    /// subscription still refer to the disposed model.
    /// </summary>
    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not ConditionalActionsMenuItem vm)
        {
            return;
        }

        vm.Disposed -= WhenViewModelDisposed;
    }
    
    /// <summary>
    /// Returns early for senders of any other type and takes no action beyond that check.
    /// </summary>
    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ConditionalActionsMenuItem vm)
        {
            return;
        }
    }

    /// <summary>
    /// Explicit implementations let code holding an IWinView reach the control's own WPF members;
    /// each getter and setter forwards the value unchanged.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    System.Windows.HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }
    
    bool IWinView.IsFocused => IsFocused;

    bool IWinView.IsVisible => IsVisible;

    System.Windows.Thickness IWinView.Margin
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

    object? IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }

    System.Windows.VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    System.Windows.Visibility IWinView.Visibility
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
    /// Forwards subscriptions to the underlying WPF event, so a handler added through IWinView must
    /// be removed through it or the control alike.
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

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event RoutedEventHandler? IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }
}
