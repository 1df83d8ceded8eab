/*
 * View model contract that adds one read-only list of real-time data source view models to
 * IViewModel.
 */
using DorneBex.Mvvm.ViewModel;
using System.Collections.Generic;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{

    public interface IRealTimeDataViewModel
        : IViewModel
    {
        IReadOnlyList<RealTimeDataSourceViewModel> DataSources { get; }
    }

}
