using System.Diagnostics;
using System.Text.Json;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.ServiceApp.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.ServiceApp.Tests;

/// <summary>
/// The switches are read from the process command line when the main view model is made, so each
/// case starts this assembly as a program with the switches and reads back the settings.
/// </summary>
public sealed class SwitchTests
{
    [Fact]
    public async Task EachSwitchSetsItsSetting()
    {
        var settings = await RunWith("-gg", "H2 Left", "-nv", "-skipinit", "-ss", "-u", "imperial");

        Assert.Equal("H2 Left", settings.GetProperty("ActiveGrainGageFolder").GetString());
        Assert.True(settings.GetProperty("SkipModuleValidation").GetBoolean());
        Assert.True(settings.GetProperty("SkipInitialization").GetBoolean());
        Assert.True(settings.GetProperty("SkipSettingsRefresh").GetBoolean());
        Assert.True(settings.GetProperty("ImperialUnits").GetBoolean());
        Assert.Equal(nameof(Units.English), settings.GetProperty("DisplayUnits").GetString());
    }

    [Fact]
    public async Task SkipSwitchesWinOverForceSwitches()
    {
        var settings = await RunWith("-FV", "-SkipValid", "-pullsettings", "-skipsettings", "-u", "metric");

        Assert.True(settings.GetProperty("SkipModuleValidation").GetBoolean());
        Assert.True(settings.GetProperty("SkipSettingsRefresh").GetBoolean());
        Assert.False(settings.GetProperty("SkipInitialization").GetBoolean());
        Assert.Equal(nameof(Units.Metric), settings.GetProperty("DisplayUnits").GetString());
    }

    private static async Task<JsonElement> RunWith(params string[] switches)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add("exec");
        start.ArgumentList.Add(typeof(SwitchProbe).Assembly.Location);
        foreach (var value in switches)
            start.ArgumentList.Add(value);

        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        return JsonDocument.Parse(output.Trim().Split('\n')[^1]).RootElement;
    }
}

/// <summary>
/// Entry point of this assembly when a switch test starts it: makes the main view model in the
/// composed host and prints the settings the switches set.
/// </summary>
public static class SwitchProbe
{
    public static async Task<int> Main()
    {
        await using var app = ServiceAppHost.Build();
        _ = app.Services.GetRequiredService<MainViewModel>();

        var settings = app.Services.GetRequiredService<IAppSettings>();
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            settings.ActiveGrainGageFolder,
            settings.SkipModuleValidation,
            settings.SkipInitialization,
            settings.SkipSettingsRefresh,
            settings.ImperialUnits,
            DisplayUnits = DevicePropertyFormatter.DisplayUnits.ToString()
        }));
        return 0;
    }
}
