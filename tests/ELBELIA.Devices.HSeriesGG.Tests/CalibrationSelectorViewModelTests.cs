/*
 * Checks that a CalibrationSelectorViewModel shown with a message built only from its route lists
 * no calibrations and has an OkCommand that cannot execute.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.HSeriesGG.Tests;

public class CalibrationSelectorViewModelTests
{
    [Fact]
    public async Task ASelectorOpenedByRouteAppearsWithNoCalibrations()
    {
        var viewModel = new CalibrationSelectorViewModel(NullLoggerFactory.Instance);

        await viewModel.OnAppeared(CalibrationSelectorMessage.Create(new Uri("app://CalibrationSelector")));

        Assert.Empty(viewModel.Calibrations);
        Assert.False(viewModel.OkCommand.CanExecute(null));
    }
}
