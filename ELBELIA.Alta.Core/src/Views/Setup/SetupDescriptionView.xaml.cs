/*
 * Code-behind for a WPF user control that shows a setup description and has no interaction
 * handlers of its own. BindViewModel detaches this control's handlers from the view model
 * ViewModel currently resolves to, then stores the new SetupDescriptionViewModel, assigns it as
 * DataContext and attaches Disposed and PropertyChanged handlers, using the dispatcher when called
 * off the UI thread. ViewModel falls back from the stored instance to a cast of DataContext. The
 * explicit IWinView members pass through to the control's own properties and events.
 */
using System;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Wpf;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

[AutoView(typeof(SetupDescriptionViewModel))]
public partial class SetupDescriptionView : UserControl, IWinView<SetupDescriptionViewModel>
{
    #region additional constructors

    public SetupDescriptionView()
    {
        InitializeComponent();
    }

    #endregion // additional constructors

    #region public properties

    /// <summary>
    /// Only BindViewModel assigns this field, so a DataContext set by XAML or inherited from a
    /// parent leaves it null.
    /// </summary>
    private SetupDescriptionViewModel? _boundViewModel;
    public SetupDescriptionViewModel? ViewModel
    {
        get
        {
            // Returns null when nothing was bound and DataContext is empty or of another type.
            return _boundViewModel ?? SafeCastDataContext();
        }
    }

    DorneBex.Mvvm.ViewModel.IViewModel? DorneBex.Mvvm.IView.ViewModel
    {
        get
        {
            return this.ViewModel;
        }
    }

    #endregion // public properties

    #region public methods
    /// <summary>
    /// May be called from any thread; with a null argument both the field and the local DataContext
    /// become null and no handlers are attached.
    /// </summary>
    public void BindViewModel(SetupDescriptionViewModel viewModel)
    {
        // Unbind from the last view model we were bound to.
        if (this.ViewModel != null)
        {
            // Detaching has to precede the assignment below, since ViewModel reads
            // _boundViewModel; rebinding the same instance thus leaves one subscription of each
            // handler.
            this.ViewModel.Disposed -= WhenViewModelDisposed;
            this.ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Now update our bound view model property to match the new data context.
        if (this.Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            // DataContext is what the control's XAML bindings resolve against, and it may only be
            // set on the UI thread.
            this.DataContext = viewModel;

            // Now, hook this view model to respond to important changes.
            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Invoke waits for the UI thread to run the delegate, so binding is complete on
            // return.
            this.Dispatcher.Invoke(delegate
            {
                _boundViewModel = viewModel;
                this.DataContext = viewModel;

                // Now, hook this view model to respond to important changes.
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    /// <summary>
    /// Touching a dependency property from a thread other than the UI thread throws, so the read is
    /// marshalled synchronously when needed.
    /// </summary>
    private SetupDescriptionViewModel? SafeCastDataContext()
    {
        if (this.Dispatcher.CheckAccess())
        {
            return this.DataContext as SetupDescriptionViewModel;
        }
        else
        {
            return this.Dispatcher.Invoke(() => this.DataContext as SetupDescriptionViewModel);
        }
    }

    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
    {
        // An argument of another type throws InvalidCastException here; null passes the cast and
        // clears the binding.
        this.BindViewModel((SetupDescriptionViewModel)viewModel);
    }

    #endregion // public methods

    #region private methods

    void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not SetupDescriptionViewModel viewModel)
        {
            return;
        }

        // Only Disposed is unhooked; PropertyChanged stays attached and the field still holds the
        // instance until the next BindViewModel.
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// Filters by sender type and returns without reacting to any property.
    /// </summary>
    void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not SetupDescriptionViewModel viewModel)
        {
            return;
        }
    }

    #endregion // private methods

    #region implicit properties from View

    /// <summary>
    /// Each explicit IWinView member below returns or assigns the inherited WPF value of the same
    /// name unchanged.
    /// </summary>
    double DorneBex.Wpf.IWinView.ActualHeight
    {
        get { return this.ActualHeight; }
    }

    double DorneBex.Wpf.IWinView.ActualWidth
    {
        get { return this.ActualWidth; }
    }

    double DorneBex.Wpf.IWinView.Height
    {
        get { return this.Height; }
        set { this.Height = value; }
    }

    System.Windows.HorizontalAlignment DorneBex.Wpf.IWinView.HorizontalAlignment
    {
        get { return this.HorizontalAlignment; }
        set { this.HorizontalAlignment = value; }
    }

    bool DorneBex.Wpf.IWinView.IsFocused
    {
        get { return this.IsFocused; }
    }

    bool DorneBex.Wpf.IWinView.IsVisible
    {
        get { return this.IsVisible; }
    }

    System.Windows.Thickness DorneBex.Wpf.IWinView.Margin
    {
        get { return this.Margin; }
        set { this.Margin = value; }
    }

    double DorneBex.Wpf.IWinView.MaxHeight
    {
        get { return this.MaxHeight; }
        set { this.MaxHeight = value; }
    }

    double DorneBex.Wpf.IWinView.MaxWidth
    {
        get { return this.MaxWidth; }
        set { this.MaxWidth = value; }
    }

    double DorneBex.Wpf.IWinView.MinHeight
    {
        get { return this.MinHeight; }
        set { this.MinHeight = value; }
    }

    double DorneBex.Wpf.IWinView.MinWidth
    {
        get { return this.MinWidth; }
        set { this.MinWidth = value; }
    }

    object DorneBex.Wpf.IWinView.Tag
    {
        get { return this.Tag; }
        set { this.Tag = value; }
    }

    System.Windows.VerticalAlignment DorneBex.Wpf.IWinView.VerticalAlignment
    {
        get { return this.VerticalAlignment; }
        set { this.VerticalAlignment = value; }
    }

    System.Windows.Visibility DorneBex.Wpf.IWinView.Visibility
    {
        get { return this.Visibility; }
        set { this.Visibility = value; }
    }

    double DorneBex.Wpf.IWinView.Width
    {
        get { return this.Width; }
        set { this.Width = value; }
    }

    bool DorneBex.Wpf.IWinView.IsLoaded
    {
        get { return this.IsLoaded; }
    }

    /// <summary>
    /// Subscriptions go directly onto the control's own event, so adding through IWinView and
    /// removing on the control, or the reverse, both work.
    /// </summary>
    event System.Windows.DependencyPropertyChangedEventHandler DorneBex.Wpf.IWinView.DataContextChanged
    {
        add { this.DataContextChanged += value; }
        remove { this.DataContextChanged -= value; }
    }

    event System.Windows.DependencyPropertyChangedEventHandler DorneBex.Wpf.IWinView.IsVisibleChanged
    {
        add { this.IsVisibleChanged += value; }
        remove { this.IsVisibleChanged -= value; }
    }

    event System.Windows.Input.MouseButtonEventHandler DorneBex.Wpf.IWinView.MouseDown
    {
        add { this.MouseDown += value; }
        remove { this.MouseDown -= value; }
    }

    event System.Windows.Input.MouseButtonEventHandler DorneBex.Wpf.IWinView.MouseUp
    {
        add { this.MouseUp += value; }
        remove { this.MouseUp -= value; }
    }

    event System.Windows.RoutedEventHandler DorneBex.Wpf.IWinView.Loaded
    {
        add { this.Loaded += value; }
        remove { this.Loaded -= value; }
    }
    #endregion // implicit properties from View
}
