using System;
using System.Windows;

using DorneBex.Core;

using DorneBex.Wpf;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Devices.HSeriesGG.Views;


/// <summary>
/// Toolbox view for selecting calibration operations.
/// Allows user to choose between different calibration routines.
/// </summary>
[AutoView(typeof(CalibrationSelectorViewModel))]
public partial class CalibrationSelectorToolbox : IView<CalibrationSelectorViewModel>, IWinView<CalibrationSelectorViewModel>
{

    #region constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public CalibrationSelectorToolbox()
    {
        InitializeComponent();
    }


    #endregion

    #region IView implementation
    /// <summary>
    /// Takes precedence over DataContext when ViewModel is read, so a later DataContext change does
    /// not replace a model bound here.
    /// </summary>
    private CalibrationSelectorViewModel? boundViewModel = default;


    #region accessors

    /// <summary>
    /// Generic-typed view model.
    /// </summary>
    public CalibrationSelectorViewModel? ViewModel => boundViewModel ?? SafeCastDataContext();


    /// <summary>
    /// Interface-typed view model.
    /// </summary>
    IViewModel? IView.ViewModel => ViewModel;
    #endregion


    /// <summary>
    /// Bind a view model to this view.
    /// </summary>
    /// <param name="viewModel">Must be a CalibrationSelectorViewModel.</param>
    public void BindViewModel(CalibrationSelectorViewModel viewModel)
    {
        // ViewModel falls back to DataContext, so a model assigned through DataContext alone is
        // also unsubscribed here before the new one is attached.
        if (ViewModel != default)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is a dependency property, so it may only be set on the dispatcher thread; a
        // call from any other thread would throw.
        if (Dispatcher.CheckAccess() == true)
        {
            this.boundViewModel = viewModel;
            DataContext = viewModel;

            // A null model still clears the field and DataContext but subscribes to nothing.
            if (viewModel != default)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            // Invoke is synchronous, so the new model is bound and subscribed by the time
            // BindViewModel returns, whichever thread called it.
            Dispatcher.Invoke(() =>
            {
                this.boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != default)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }


    /// <summary>
    /// Casts the current DataContext as a CalibrationSelectorViewModel, invoking if needed.
    /// </summary>
    /// <returns>DataContext if it's a CalibrationSelectorViewModel, or default if it's not or null.</returns>
    private CalibrationSelectorViewModel? SafeCastDataContext()
    {
        // DataContext cannot be read off the dispatcher thread, so reads from other threads are
        // marshalled and block until the UI thread answers.
        if (Dispatcher.CheckAccess() == true)
        {
            return DataContext as CalibrationSelectorViewModel;
        }
        else
        {
            return Dispatcher.Invoke<CalibrationSelectorViewModel?>(() =>
            {
                return DataContext as CalibrationSelectorViewModel;
            });
        }
    }


    /// <summary>
    /// Typed to untyped bind proxy.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((CalibrationSelectorViewModel)viewModel);


    /// <summary>
    /// Handle ViewModel disposal.
    /// </summary>
    /// <remarks>Unbind ourselves from the ViewModel so we don't cling to the reference.</remarks>
    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        // Only a CalibrationSelectorViewModel sender is unsubscribed; any other sender is ignored.
        if (sender is not CalibrationSelectorViewModel viewModel) { return; }
        viewModel.Disposed -= WhenViewModelDisposed;
    }


    /// <summary>
    /// Handle property value changes.
    /// </summary>
    /// <param name="sender">Ignored.</param>
    /// <param name="e">Contains the name of the relevant property.</param>
    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not CalibrationSelectorViewModel viewModel) { return; }
    }
    #endregion
}
