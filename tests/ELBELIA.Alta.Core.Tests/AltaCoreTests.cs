/*
 * Tests the application core against test doubles. The licence tests run the application's
 * licensing classes against RefusingLicenceServer and untrusted tokens and expect the harvest
 * feature and plugins to stay unlicensed. The other tests cover: templates kept in in-memory map
 * storage, stored trait defaults, the backup log header, device setting view models, the moisture
 * curve calibrator's states fed scripted voltage readings, and a spatial setting's save retry.
 * Members of StandIn.Create doubles are given as handlers keyed by member names, such as get_Value
 * for a property.
 */
using System.Collections.Immutable;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Utils;
using DorneBex.Mvvm;
using DorneBex.WebApi.Shared.Models.Enums;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.ViewModels.Spatial;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens;

namespace ELBELIA.Alta.Core.Tests;

public class LicenceTests
{
    /// <summary>
    /// Matches LicensingClient.Assignment("la-1", ...): Active for product Alta and expiring in 30
    /// days.
    /// </summary>
    private static LicenseAssignment Assignment() =>
        new("la-1", TargetProduct.Alta, "user-1", null!, null!, "Standard", 0, 1, "sub-1", "Plan", "Tier", "Licence la-1",
            DateTime.UtcNow.AddDays(30), null, SubscriptionState.Active, "Owner", "owner@example.test", true, "Org", [], null);

    [Fact]
    public async Task HarvestStaysUnlicensedWhenTheLicenceServerRefuses()
    {
        // The server lists this assignment but refuses to activate it.
        using var server = new RefusingLicenceServer(new[] { Assignment() }.Serialize()!);
        // Only these settings are set; the rest keep their defaults, so AllowTrialActivation is
        // false, as checked below.
        var settings = new LicensingSettings { LicensingApiUrl = server.Url, AzureAdB2CScopes = [], DefaultExceptionsAllowedBeforeBreaking = 50, DefaultDurationOfBreakInSecond = 1, TokenAutoRefreshWindowMaxInMinutes = 15 };
        using var repository = new AccountRepository(Directory.CreateTempSubdirectory().FullName, NullLogger<AccountRepository>.Instance);
        var signIn = new StandInSignIn(repository);
        using var service = new InjectableLicenseManagerService(settings, NullLogger<ILicenseManagerService>.Instance);
        var notifications = new LicensingNotificationService(settings);
        var analytics = new Analytics(NullLogger<Analytics>.Instance);
        var machine = StandIn.Create<IMachineIdProvider>(new() { ["GetMachineId"] = _ => "machine-1", ["GetUserName"] = _ => "tester", ["GetDeviceName"] = _ => "device" });
        var accountManager = new InjectableAccountManager(NullLogger<AccountManager>.Instance, repository, signIn, service, machine, notifications, new ApplicationPlatformProvider(), settings, analytics);
        var trials = new InjectableTrialManager(signIn, service, accountManager, NullLogger<TrialManager>.Instance);
        // Built and disposed, but never called directly, so it exists alongside the account
        // manager while sign-in runs.
        using var flow = new InjectableLicenseFlowManager(NullLogger<LicenseFlowManager>.Instance, accountManager, repository, trials, notifications, settings, analytics);

        // The refused activation ends sign-in with an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => accountManager.AuthenticateUserAsync());

        // The registry lists no plugin validators, so only the account manager decides the checks
        // below.
        var registry = StandIn.Create<IPluginRegistry>(new() { ["GetServices"] = _ => new List<IPluginService<IPluginLicenseValidator>>() });
        var checker = new LicenseChecker(StandIn.Create<IApplication>([]), accountManager, registry);
        // The harvest check is unlicensed and comes with a notification for the user.
        var check = await checker.CheckHarvestLicense();
        Assert.False(check.IsLicensed);
        Assert.NotNull(check.UserNotification);
        Assert.False(settings.AllowTrialActivation);
        // The harvest enable screen's scopes: the default (subscription) scope is no licence for a signed-in account.
        Assert.False((await checker.CheckLicense(null!, [default, LicenseScope.Desktop])).IsLicensed);
    }

    [Fact]
    public async Task PluginListedInATokenTheLicenceServiceDidNotSignStaysUnlicensed()
    {
        // The server lists no assignments.
        using var server = new RefusingLicenceServer("[]");
        var settings = new LicensingSettings { LicensingApiUrl = server.Url, AzureAdB2CScopes = [], DefaultExceptionsAllowedBeforeBreaking = 50, DefaultDurationOfBreakInSecond = 1, TokenAutoRefreshWindowMaxInMinutes = 15 };
        using var repository = new AccountRepository(Directory.CreateTempSubdirectory().FullName, NullLogger<AccountRepository>.Instance);
        var signIn = new StandInSignIn(repository);
        using var service = new InjectableLicenseManagerService(settings, NullLogger<ILicenseManagerService>.Instance);
        var machine = StandIn.Create<IMachineIdProvider>(new() { ["GetMachineId"] = _ => "machine-1" });
        var accountManager = new InjectableAccountManager(NullLogger<AccountManager>.Instance, repository, signIn, service, machine, new LicensingNotificationService(settings), new ApplicationPlatformProvider(), settings, new Analytics(NullLogger<Analytics>.Instance));
        // This key is in no public key set the client holds.
        using var unknownKey = RSA.Create(2048);
        // The token's subject matches the signed-in user, its application data lists the plugin
        // code "MPHS", which equals the manifest's PluginToken, and it expires in an hour.
        var token = new LicenseToken(new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: [new Claim("sub", "user-1"), new Claim("applicationSpecificData", "{\"licensedPluginCodes\":[\"MPHS\"]}")],
            expires: DateTime.UtcNow.AddHours(1), signingCredentials: new SigningCredentials(new RsaSecurityKey(unknownKey), SecurityAlgorithms.RsaSha256))), "refresh-token", "la-1");
        var account = (await signIn.AuthenticateInteractiveAsync()).Account;
        account = await repository.AddOrUpdateLicenseAssignmentsPerTargetProductAsync(account, [Assignment()], TargetProduct.Alta);
        await repository.AddOrUpdateLicenseTokenAsync(account, token);
        // Refreshing lets the account manager select the stored assignment and its token.
        await accountManager.RefreshActiveUserAccount();
        var plugins = new PluginLicenseManager(accountManager, NullLogger<PluginLicenseManager>.Instance);
        var manifest = new PluginManifest { PluginToken = "MPHS" };

        // The untrusted token is still the selected licence's token, yet the plugin manager gives
        // no licence and its validity check throws PluginNotLicensedException.
        Assert.Equal(token, accountManager.PrimaryLicenseManager.SelectedLicense?.LicenseToken);
        Assert.Null(await plugins.GetLicense(manifest));
        await Assert.ThrowsAsync<PluginNotLicensedException>(() => plugins.CheckLicenseValidity(manifest));
    }
}

public class TemplateTests
{
    private static readonly Trait Height = new("Height", DataType.Float);
    private static readonly Trait Lodging = new("Lodging", DataType.Int);
    private static readonly Trait Notes = new("Notes", DataType.String);

    [Fact]
    public async Task HarvestTemplateIsBuiltFromTheSetupStoredAndActivated()
    {
        // Templates written through map.Access can be read back from map.Templates.
        var map = new MemoryMapStorage();
        var context = new TemplateContext(map.Access, NullLogger<TemplateContext>.Instance);
        Template? changedTo = null;
        context.TemplateChanged += (_, e) => changedTo = e.Template;
        // Stand is the request's only repetitive trait.
        var repetitive = new Trait("Stand", DataType.Int) { Repetitive = true };
        // A harvest request with the weight and moisture data sources and two custom traits.
        var request = new CreateTemplateRequest(NavigationOrder.Harvest, [ReservedTraits.Weight, ReservedTraits.Moisture], [Height, repetitive]);

        // Creating stores the template; activating it raises TemplateChanged and selects a trait.
        var template = await context.CreateTemplate(request);
        await context.SetActiveTemplate(template);

        Assert.Equal(ReservedTemplates.Harvest, template.Name);
        Assert.True(request.IsRepetitiveData);
        // The weight source appears as the repetitive weight trait.
        Assert.Contains(ReservedTraits.RepetitiveWeightTrait, template.DataSourcesAndDependencies.Keys);
        Assert.True(template.HasMoisture);
        // Only the custom traits are listed, in request order.
        Assert.Equal(["Height", "Stand"], template.CustomTraits.Select(t => t.Name));
        Assert.Same(template, map.Templates[ReservedTemplates.Harvest]);
        Assert.Same(template, changedTo);
        // After activation the first custom trait is selected.
        Assert.Equal("Height", context.SelectedTrait?.Name);
    }

    [Fact]
    public async Task UnknownDataSourceIsRefused()
    {
        var context = new TemplateContext(new MemoryMapStorage().Access, NullLogger<TemplateContext>.Instance);
        // "Yield" is no known data source, so creation throws ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            context.CreateTemplate(new CreateTemplateRequest(NavigationOrder.Harvest, ["Yield"], null)));
    }

    [Fact]
    public async Task NoteTakerAddsMovesAndRemovesTraitsOfTheStoredTemplate()
    {
        var map = new MemoryMapStorage();
        var context = new TemplateContext(map.Access, NullLogger<TemplateContext>.Instance);
        await context.SetActiveTemplate(await context.CreateTemplate(new CreateTemplateRequest(NavigationOrder.NoteTaking, [], [Height])));

        // Trace: the list becomes Height, Lodging, Notes with Height selected at the top, so it
        // cannot move up. Moving it down gives Lodging, Height, Notes. Removing Notes leaves
        // Lodging, Height, with Height selected in last place.
        await context.UpdateCustomTraits([Height, Lodging, Notes]);
        Assert.False(context.CanMoveSelectedTraitUp());
        await context.MoveSelectedTraitDown();
        context.SelectedTrait = Notes;
        await context.RemoveSelectedTrait();

        Assert.Equal(["Lodging", "Height"], map.Templates[ReservedTemplates.NoteTaking].CustomTraits.Select(t => t.Name));
        Assert.Equal("Height", context.SelectedTrait?.Name);
        Assert.False(context.CanMoveSelectedTraitDown());
    }
}

public class TraitTests
{
    [Fact]
    public void StoredTraitDefaultKeepsTheTraitsType()
    {
        // An int default on an Int trait and a double default on a Float trait.
        var lodging = new Trait("Lodging", DataType.Int) { DefaultValue = 5 };
        var height = new Trait("Height", DataType.Float) { DefaultValue = 2.5 };

        Assert.True(Trait.TryDeserialize(lodging.Serialize(), NullLogger.Instance, out var storedLodging));
        Assert.True(Trait.TryDeserialize(height.Serialize(), NullLogger.Instance, out var storedHeight));

        // Assert.Equal on boxed values passes only when the runtime types match, so 5 must come
        // back as an int and not a long.
        Assert.Equal(5, storedLodging!.DefaultValue);
        Assert.Equal(2.5, storedHeight!.DefaultValue);
    }
}

public class BackupLogTests
{
    [Fact]
    public void HeaderWithANewTraitColumnIsWritten()
    {
        // Each row passed to Write is captured here.
        var written = new List<IList<string>>();
        var settings = StandIn.Create<ISettings>(new() { ["get_BackupLogDirectory"] = _ => Path.GetTempPath() });
        // The first argument of Write is taken as the row; the handler returns null.
        var writer = StandIn.Create<ICsvWriter>(new() { ["Write"] = a => { written.Add((IList<string>)a[0]!); return null; } });
        var log = new BackupLog(StandIn.Create<IPluginLicenseManager>([]), settings, NullLogger<BackupLog>.Instance);
        // Initialize gives the log its writer and runs before any header is written.
        log.Initialize("Field", writer);

        log.WriteHeader(log.SortHeader(["Height"]));

        // Exactly one row was written, and it holds the new Height column.
        Assert.Contains("Height", Assert.Single(written));
    }
}

public class SettingTests
{
    private static (DeviceProperty Property, DeviceSettingViewModel ViewModel) Setting()
    {
        // A Flushes setting whose validator allows 0 to 10 and which has no units.
        var property = new DeviceProperty("Flushes", "Flushes", null!, new NumericPropertyValueValidator(0, 10), new DefaultValueFormatter(), DevicePropertyUnits.None);
        return (property, DeviceSettingViewModel.GetViewModel(property, loggerFactory: NullLoggerFactory.Instance));
    }

    [Fact]
    public async Task ChangedSettingIsSavedToTheDevice()
    {
        var (property, viewModel) = Setting();
        viewModel.Value = 7;
        await viewModel.Save();
        // Convert.ToInt32 is used so the test does not depend on the boxed type the property
        // stores.
        Assert.Equal(7, Convert.ToInt32(property.Value));
        Assert.False(viewModel.IsInvalid);
    }

    [Fact]
    public async Task SettingOutOfRangeIsInvalidAndNotSaved()
    {
        var (property, viewModel) = Setting();
        var before = property.Value;
        // 42 is outside 0 to 10, so saving marks the view model invalid and leaves the device
        // value unchanged.
        viewModel.Value = 42;
        await viewModel.Save();
        Assert.True(viewModel.IsInvalid);
        Assert.Equal(before, property.Value);
    }

    [Fact]
    public async Task UndoOfUnreadableDecimalTextLeavesTheSettingValidAndUnchanged()
    {
        var property = new DeviceProperty("Gain", "Gain", null!, new DecimalPropertyValueValidator(0d, 10d, 2), new DecimalValueFormatter(3, 2), DevicePropertyUnits.None);
        await property.SetValueAsync(2.5);
        var viewModel = (DecimalSettingViewModel)DeviceSettingViewModel.GetViewModel(property, StandIn.Create<IPersistableSetupList>([]), loggerFactory: NullLoggerFactory.Instance);

        // "abc" cannot be read as a number; Undo then goes back to the saved 2.5 and leaves the
        // setting valid and not dirty.
        viewModel.StringValue = "abc";
        Assert.True(viewModel.IsInvalid);
        viewModel.Undo();

        Assert.False(viewModel.IsInvalid);
        Assert.False(viewModel.IsDirty);
    }
}

public class MoistureCurveTests
{
    private static (MoistureCurveCalibrator Calibrator, List<MoistureCurve> Updated) Calibrator(params double[] millivolts)
    {
        // Each calibration cycle dequeues the next reading in millivolts as the voltage property's
        // value; a cycle past the last reading makes Dequeue throw.
        var readings = new Queue<double>(millivolts);
        double current = 0;
        var updated = new List<MoistureCurve>();
        var voltage = StandIn.Create<IDeviceProperty>(new() { ["get_Value"] = _ => current });
        // The probe temperature is fixed at 21.5, no curve names exist yet, and curves passed to
        // UpdateCurve are collected.
        var temperature = StandIn.Create<IDeviceProperty>(new() { ["get_Value"] = _ => 21.5 });
        var device = StandIn.Create<IMoistureCurveConfigurable>(new()
        {
            ["RunCalibrationCycle"] = _ => { current = readings.Dequeue(); return Task.CompletedTask; },
            ["get_MoistureVoltageProperty"] = _ => voltage,
            ["get_MoistureProbeTemperatureProperty"] = _ => temperature,
            ["GetAvailableMoistureCurveNames"] = _ => ImmutableList<string>.Empty,
            ["UpdateCurve"] = a => { updated.Add((MoistureCurve)a[0]!); return Task.CompletedTask; },
        });
        var measurer = StandIn.Create<IGrainMeasurer>(new() { ["get_TestWeightType"] = _ => TestWeightType.None });
        return (new MoistureCurveCalibrator(device, measurer, NullLoggerFactory.Instance), updated);
    }

    private static async Task<ICalibrationState> Next(ICalibrationState state)
    {
        // Each transition must succeed; the state it leads to is returned.
        var transition = await state.Transition(CancellationToken.None);
        Assert.Null(transition.Exception);
        return transition.NextState;
    }

    [Fact]
    public async Task CurveIsComputedFromTheDryAndWetSamplesAndStored()
    {
        // The dry reading is 1000 mV and the wet reading 2000 mV.
        var (calibrator, updated) = Calibrator(1000, 2000);
        await calibrator.CurveNameProperty.SetValueAsync("Test curve");
        await calibrator.DryMoisturePercentProperty.SetValueAsync(10d);
        await calibrator.WetMoisturePercentProperty.SetValueAsync(20d);

        // Three transitions from the start state reach GenerationCompleteState.
        var state = await Next(await Next(await Next(calibrator.StartCalibration())));

        Assert.IsType<MoistureCurveCalibrator.GenerationCompleteState>(state);
        // Readings are reported in volts: 1000 mV gives 1.0, checked to 6 decimals.
        Assert.Equal(1.0, calibrator.DryVoltage, 6);
        Assert.Equal(2.0, calibrator.WetVoltage, 6);
        var curve = Assert.Single(updated);
        Assert.Same(curve, calibrator.MoistureCurve);
        Assert.Equal("Test curve", curve.Name);
        Assert.True(((MoistureCurveCalibrator.GenerationCompleteState)state).IsValidCurve);
    }

    [Fact]
    public async Task WetSampleBelowTheDrySampleIsRunAgain()
    {
        // The wet reading of 1.0 V is below the dry reading of 2.0 V.
        var (calibrator, updated) = Calibrator(2000, 1000);
        await calibrator.CurveNameProperty.SetValueAsync("Test curve");
        await calibrator.DryMoisturePercentProperty.SetValueAsync(10d);
        await calibrator.WetMoisturePercentProperty.SetValueAsync(20d);

        var high = await Next(await Next(calibrator.StartCalibration()));
        var again = await Next(high);

        // The state after two transitions leads to itself, and no curve is stored.
        Assert.Same(high, again);
        Assert.Empty(updated);
    }

    [Fact]
    public async Task InvalidCurveLetsTheWizardStartAgainAtTheDrySample()
    {
        // Readings of 0.01 V and 0.02 V give a curve the calibrator marks invalid.
        var (calibrator, _) = Calibrator(10, 20);
        await calibrator.CurveNameProperty.SetValueAsync("Test curve");
        await calibrator.DryMoisturePercentProperty.SetValueAsync(10d);
        await calibrator.WetMoisturePercentProperty.SetValueAsync(20d);

        var state = (MoistureCurveCalibrator.GenerationCompleteState)await Next(await Next(await Next(calibrator.StartCalibration())));

        Assert.False(state.IsValidCurve);
        Assert.True(state.CanTransition);
        // Even an invalid curve lets the wizard go on, back to the low sample state.
        Assert.IsType<MoistureCurveCalibrator.LowSampleState>(await Next(state));
    }
}

public class SpatialSettingTests
{
    [Fact]
    public async Task TextIsSavedAgainAfterAFailedSave()
    {
        var saves = 0;
        // The first save throws IOException and every later save succeeds; loading returns "old".
        var setting = new StringSpatialSetting("Label", () => Task.FromResult("old"), _ => ++saves == 1 ? throw new IOException("disk full") : Task.CompletedTask);
        // Reset loads "old" before the display value is changed.
        await setting.Reset();
        setting.DisplayValue = "new";

        await Assert.ThrowsAsync<IOException>(setting.Save);
        await setting.Save();

        // After the failed save, the second save must still call the save delegate, so it ran
        // twice.
        Assert.Equal(2, saves);
    }
}
