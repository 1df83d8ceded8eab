/*
 * Code-behind for the ChamberCalibrationStartState view, which ties a view model to the control's
 * DataContext and keeps its event subscriptions in step. BindViewModel removes the handlers from
 * the current view model, then stores the new one and sets DataContext. This happens on the
 * dispatcher thread, through Dispatcher.Invoke when the call comes from another thread. ViewModel
 * returns the stored instance first and otherwise casts DataContext, also on the dispatcher
 * thread.
 */
using ELBELIA.Devices.HSeriesGG.ChamberCalibration;
using DorneBex.Wpf;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Core;
using System;
using System.Windows.Controls;

namespace ELBELIA.Devices.HSeriesGG.Views;

/// <summary>
/// Interaction logic for ChamberCalibrationModeSelector.xaml
/// </summary>
[AutoView(typeof(ChamberCalibrationStartState))]
public partial class ChamberCalibrationModeSelector : UserControl, IView<ChamberCalibrationStartState>, IWinView<ChamberCalibrationStartState>
{
    private ChamberCalibrationStartState _boundViewModel;

    public ChamberCalibrationModeSelector()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Falls back to DataContext when nothing was bound through BindViewModel, so a view model set
    /// some other way is still found; returns null if DataContext holds another type.
    /// </summary>
    public ChamberCalibrationStartState ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ChamberCalibrationStartState viewModel)
    {
        // Unsubscribing first keeps a rebinding from leaving handlers on the old view model; the
        // read itself may cross to the dispatcher through SafeCastDataContext.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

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

    private ChamberCalibrationStartState SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ChamberCalibrationStartState;
        }

        return Dispatcher.Invoke(() => DataContext as ChamberCalibrationStartState);
    }

    /// <summary>
    /// The non-generic entry point casts directly, so another view model type throws
    /// InvalidCastException while null passes through and unbinds.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ChamberCalibrationStartState)viewModel);

    private void WhenViewModelDisposed(object sender, EventArgs e)
    {
        if (sender is not ChamberCalibrationStartState viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ChamberCalibrationStartState viewModel)
        {
            return;
        }
    }
}
