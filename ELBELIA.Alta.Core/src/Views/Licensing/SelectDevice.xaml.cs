/*
 * Code-behind for a WPF user control that lists devices and marks the one the user presses as
 * selected. A view model is attached with BindViewModel, which unhooks this control from whatever
 * ViewModel currently returns, then stores the new instance, makes it the DataContext and hooks
 * its Disposed and PropertyChanged events, moving to the UI thread first when needed. ViewModel
 * returns the stored instance or, failing that, the DataContext cast to SelectDeviceViewModel. The
 * IWinView members expose the control's own layout properties and events unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using DorneBex.Core;
using DorneBex.Wpf;
using ELBELIA.Alta.ViewModels.Licensing;
using DorneBex.Mvvm.ViewModel;

using Button = System.Windows.Controls.Button;

namespace ELBELIA.Alta.Views.Licensing;

[AutoView(typeof(SelectDeviceViewModel))]
public partial class SelectDevice : UserControl, IWinView<SelectDeviceViewModel>
{
    #region additional constructors

    public SelectDevice()
    {
        InitializeComponent();
    }

    #endregion // additional constructors

    #region public properties

    /// <summary>
    /// Written only by BindViewModel; null until that method runs, even when XAML has already set a
    /// matching DataContext.
    /// </summary>
    private SelectDeviceViewModel? _boundViewModel;
    public SelectDeviceViewModel? ViewModel
    {
        get
        {
            // A DataContext of another type, or none, makes this return null when nothing has been
            // bound.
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
    /// Safe to call from a worker thread: the assignment and hooking are marshalled, and passing
    /// null leaves the control with no view model and no handlers attached.
    /// </summary>
    public void BindViewModel(SelectDeviceViewModel viewModel)
    {
        // Unbind from the last view model we were bound to.
        if (this.ViewModel != null)
        {
            // Unhooking comes first because the next steps overwrite the field ViewModel reads;
            // rebinding the same instance therefore ends with exactly one subscription per
            // handler.
            this.ViewModel.Disposed -= WhenViewModelDisposed;
            this.ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // Now update our bound view model property to match the new data context.
        if (this.Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            // Assigning DataContext is what lets bindings declared in this control's XAML resolve
            // against the view model.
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
            // Invoke runs the delegate synchronously on the UI thread, so the field and
            // DataContext are set before this method returns.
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
    /// Reading DataContext from a non-UI thread would throw, so the read is done directly when on
    /// the UI thread and through a blocking Invoke otherwise.
    /// </summary>
    private SelectDeviceViewModel? SafeCastDataContext()
    {
        if (this.Dispatcher.CheckAccess())
        {
            return this.DataContext as SelectDeviceViewModel;
        }

        return this.Dispatcher.Invoke(() => this.DataContext as SelectDeviceViewModel);
    }

    /// <summary>
    /// Any argument that is not a SelectDeviceViewModel makes this cast throw InvalidCastException;
    /// null is passed through and unbinds.
    /// </summary>
    void DorneBex.Mvvm.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
        => this.BindViewModel(( SelectDeviceViewModel ) viewModel);

    #endregion // public methods

    #region private methods

    /// <summary>
    /// Sets the selection flag on the option behind the pressed button; it only sets true and never
    /// clears other options here.
    /// </summary>
    private void PrimaryGridOnMouseDown(object sender, RoutedEventArgs e)
    {
        // The property pattern requires both a Button sender and a DeviceInUseOption DataContext;
        // any other combination changes nothing, and the event is not marked handled, so it keeps
        // routing.
        if (sender is Button { DataContext: DeviceInUseOption deviceInUseOption })
        {
            deviceInUseOption.IsSelected = true;
        }
    }

    void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not SelectDeviceViewModel viewModel)
        {
            return;
        }

        // Removes only the Disposed subscription; the PropertyChanged hook and the stored
        // reference stay until the next BindViewModel.
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// Only checks the sender type and returns; no property change does anything in this control.
    /// </summary>
    void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not SelectDeviceViewModel viewModel)
        {
            return;
        }
    }

    #endregion // private methods

    #region implicit properties from View

    /// <summary>
    /// These explicit IWinView members read and write the inherited FrameworkElement values
    /// directly, with no conversion or checks.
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
    /// Handlers go straight onto the control's own event, whichever path adds or removes them.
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
