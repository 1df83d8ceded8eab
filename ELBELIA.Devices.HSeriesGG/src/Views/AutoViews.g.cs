// The [AutoView] members of the views that hold none of their own, written by hand in the form
// the other views here carry them.
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Devices.HSeriesGG.Views;

public partial class ActuatorControlsView
{
    private ActuatorControlsViewModel? _boundViewModel;

    public ActuatorControlsViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ActuatorControlsViewModel viewModel)
    {
        // DataContext may only be set on the dispatcher thread.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
            });
        }
    }

    private ActuatorControlsViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ActuatorControlsViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as ActuatorControlsViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ActuatorControlsViewModel)viewModel);
}

public partial class ChamberCalibrationCycleView
{
    private ChamberCalibrationCycleViewModel? _boundViewModel;

    public ChamberCalibrationCycleViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ChamberCalibrationCycleViewModel viewModel)
    {
        // DataContext may only be set on the dispatcher thread.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
            });
        }
    }

    private ChamberCalibrationCycleViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as ChamberCalibrationCycleViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as ChamberCalibrationCycleViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ChamberCalibrationCycleViewModel)viewModel);
}

public partial class RealTimeDataView
{
    private IRealTimeDataViewModel? _boundViewModel;

    public IRealTimeDataViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(IRealTimeDataViewModel viewModel)
    {
        // DataContext may only be set on the dispatcher thread.
        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
            });
        }
    }

    private IRealTimeDataViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as IRealTimeDataViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as IRealTimeDataViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((IRealTimeDataViewModel)viewModel);
}
