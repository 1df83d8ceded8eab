/*
 * Tests the conditional action attachment, configured from the shipped MPCA.json manifest with
 * every path rooted in a temporary folder. Each test writes a Python script that raises a warning
 * and saves an active statement that runs it before a plot completes. It then attaches the
 * attachment to a StandIn grain gage and feeds plot results through OnPlotDataRetrieved. The
 * warnings the scripts raise are collected and compared with the plots whose weight met the
 * conditions.
 */
using DorneBex.Core.IO;
using ELBELIA.Alta.Plugins;
using ELBELIA.ConditionalActionPlugin;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Plugins.Tests;

public sealed class ConditionalActionTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("conditional-actions").FullName;
    private readonly ConditionalActionAttachment _attachment;
    private readonly List<string> _warnings = [];

    public ConditionalActionTests()
    {
        var manifest = PluginTestHost.ShippedManifest("MPCA.json");
        var configuration = new PluginConfiguration(manifest, new FileSystem(new FileEx(), new DirectoryEx(), new PathEx()), new Version(10, 0));
        // Configuration, data and install roots all point at the temporary folder, which
        // DisposeAsync deletes.
        configuration.SetPaths(_root, _root, _root);
        _attachment = new ConditionalActionAttachment(configuration, new ServiceCollection().BuildServiceProvider(),
            new PythonScriptingService().CreateScriptRunner(), NullLoggerFactory.Instance);
        _attachment.WarningOccurred += (_, e) => { lock (_warnings) _warnings.Add(e.Message); };
    }

    private string WriteScript(string name, string text)
    {
        // Scripts live in the attachment's scripts folder under the configuration root;
        // CreateDirectory leaves an existing folder as it is.
        string scripts = Directory.CreateDirectory(Path.Combine(_attachment.PluginConfiguration.ConfigurationRoot!, ConditionalActionAttachment.ScriptsFolderName)).FullName;
        string path = Path.Combine(scripts, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static ConditionalAction RunScript(string path) => new() { Type = ConditionalActionType.RunScript, PrimaryValue = path };

    private static Condition WeightAbove(double value, LogicOperators logic) =>
        new() { Variable = ConditionVariables.Weight, Operator = ConditionOperators.GreaterThan, Value = value.ToString(), LogicOperator = logic };

    private async Task AttachToGrainGage()
    {
        // Only the CollectionEnabled getter is handled and it returns true; every other member of
        // the gauge returns a default value.
        var gage = StandIn.Create<IHMGrainGage>(new() { ["get_CollectionEnabled"] = _ => true });
        await _attachment.AttachToCollector(gage);
        // SetupForCollect is called only after the attachment is attached to the gauge.
        await _attachment.SetupForCollect();
    }

    [Fact]
    public async Task ConditionOnThePlotWeightRunsItsScriptWhenThePlotCompletes()
    {
        string script = WriteScript("heavy.py", "attachment.RaiseWarning('heavy plot')\n");
        _attachment.Save(new ConditionalActionStatement
        {
            Name = "Heavy plot", IsActive = true, EvaluationPoint = EvaluationPoint.BeforePlotCompletes.Id,
            Conditions = [WeightAbove(10, LogicOperators.And)], Actions = [RunScript(script)]
        });
        await AttachToGrainGage();

        // 8.0 is not above 10, so only the second plot, at 12.5, should run the script.
        await _attachment.OnPlotDataRetrieved(8.0, 12, 70, 1, 1);
        await _attachment.OnPlotDataRetrieved(12.5, 12, 70, 1, 2);

        await WaitFor(() => _warnings.Count > 0);
        // The extra 200 ms gives a second, unexpected warning time to arrive before the list is
        // checked.
        await Task.Delay(200);
        Assert.Equal(["heavy plot"], _warnings);
    }

    [Fact]
    public async Task SatisfiedOrConditionRunsTheActionsAndAFailedAndConditionStopsThem()
    {
        string script = WriteScript("mark.py", "attachment.RaiseWarning(str(attachment.LastWeightTotal))\n");
        var statement = new ConditionalActionStatement
        {
            Name = "Either", IsActive = true, EvaluationPoint = EvaluationPoint.BeforePlotCompletes.Id,
            // Weight above 20 OR (weight above 10 AND weight above 15).
            Conditions = [WeightAbove(20, LogicOperators.Or), WeightAbove(10, LogicOperators.And), WeightAbove(15, LogicOperators.And)],
            Actions = [RunScript(script)]
        };
        _attachment.Save(statement);
        await AttachToGrainGage();

        // Each script reads the plot weight it ran for before the next plot completes.
        foreach (var (weight, plot) in new[] { (12.0, 1), (25.0, 2), (16.0, 3) })
        {
            int before = _warnings.Count;
            await _attachment.OnPlotDataRetrieved(weight, 12, 70, 1, plot);
            // No warning is expected for 12, so the wait gives up after 5 tries, about half a
            // second; the others wait up to 100 tries, about ten seconds.
            await WaitFor(() => _warnings.Count > before, weight == 12.0 ? 5 : 100);
        }

        // Splitting at '.' keeps the whole part, so the check does not depend on how the weight's
        // fraction is formatted.
        Assert.Equal(["25", "16"], _warnings.Select(w => w.Split('.')[0]));
    }

    /// <summary>
    /// WaitFor returns quietly once the tries run out, leaving the caller's assertions to report a
    /// miss.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition, int tries = 100)
    {
        for (int i = 0; i < tries && !condition(); i++)
            await Task.Delay(100);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The attachment is disposed before the folder its scripts run from is deleted.
        await _attachment.DisposeAsync();
        Directory.Delete(_root, true);
    }
}
