/*
 * Checks that FirmwareUpdatingViewModel, on appearing with a FirmwareUpdatingMessage, calls the
 * installer's Install with the enabled modules that have firmware. The installer's Install handler
 * puts the module list it receives into a TaskCompletionSource, and the test waits up to five
 * seconds for it.
 */
using System.Collections.Immutable;
using DorneBex.Mvvm;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class FirmwareUpdatingViewModelTests
{
    [Fact]
    public async Task ReflashOfTheSameVersionInstallsOnTheEnabledModules()
    {
        var module = StandIn.Create<IDeviceModule>(new() { ["get_IsEnabled"] = _ => true });
        var installed = new TaskCompletionSource<IReadOnlyList<IDeviceModule>>();
        var installer = StandIn.Create<IFirmwareInstaller>(new()
        {
            ["get_ModulesWithFirmware"] = _ => new List<IDeviceModule> { module },
            ["Install"] = a => { installed.TrySetResult((IReadOnlyList<IDeviceModule>)a[1]!); return Task.CompletedTask; },
        });
        using var viewModel = new FirmwareUpdatingViewModel(StandIn.Create<IAsyncDispatcher>([]), NullLoggerFactory.Instance);

        await viewModel.OnAppeared(new FirmwareUpdatingMessage(installer, new FirmwareVersion(new Version(2, 1)), ImmutableList<FirmwareVersionDetectionResult>.Empty));

        Assert.Equal([module], await installed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
