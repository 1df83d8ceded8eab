/*
 * Runs QuietBootstrapper end to end with Burn-style switches and checks the result, the exit code
 * and the state file that each run leaves behind. The state file carries the installed bundle
 * version on its first line and the applied package's id on its second. It is gone after an
 * uninstall or a failed run. The maintenance test chains four runs on the same file, so each run
 * relies on what the one before it wrote.
 */
using WixToolset.BootstrapperApplicationApi;
using WixToolset.Dtf.WindowsInstaller;

public sealed class UnattendedInstallTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("installer-tests-");

    private string StateFile => Path.Combine(_dir.FullName, "bundle.state");

    /// <summary>
    /// Each test gets its own temporary folder, so a state file never carries over into another
    /// test.
    /// </summary>
    public void Dispose() => _dir.Delete(true);

    [Fact]
    public void QuietInstall_DetectsPlansAndAppliesTheBundlesPackages()
    {
        var (app, exitCode) = QuietBootstrapper.Run(StateFile, "/install");

        Assert.Equal(ActionResult.Success, app.Result);
        Assert.Equal((int)ActionResult.Success, exitCode);
        var package = Assert.Single(app.Bundle.AllPackages);
        Assert.Equal(PackageState.Absent, package.CurrentState);
        Assert.Equal(RequestState.Present, package.RequestedInstallState);
        Assert.Equal(package.Id, File.ReadAllLines(StateFile)[1]);
    }

    [Fact]
    public void QuietMaintenance_RepairsUpgradesAndUninstallsTheInstalledBundle()
    {
        QuietBootstrapper.Run(StateFile, "/install", "WixBundleVersion=1.0.0.0");

        var (repair, _) = QuietBootstrapper.Run(StateFile, "/repair", "WixBundleVersion=1.0.0.0");
        Assert.Equal(ActionResult.Success, repair.Result);
        Assert.True(repair.Bundle.Installed);
        Assert.Equal(RequestState.Repair, repair.Bundle.AllPackages[0].RequestedInstallState);

        // The same /install switch with a higher bundle version than the state file records is
        // detected as a major upgrade, and afterwards the file holds the new version.
        var (upgrade, _) = QuietBootstrapper.Run(StateFile, "/install", "WixBundleVersion=2.0.0.0");
        Assert.Equal(ActionResult.Success, upgrade.Result);
        Assert.Equal(RelatedOperation.MajorUpgrade, upgrade.Bundle.Operation);
        Assert.Equal("2.0.0.0", File.ReadAllLines(StateFile)[0]);

        var (uninstall, _) = QuietBootstrapper.Run(StateFile, "/uninstall", "WixBundleVersion=2.0.0.0");
        Assert.Equal(ActionResult.Success, uninstall.Result);
        Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public void QuietInstall_WhosePackageFails_EndsInFailureWithNothingInstalled()
    {
        var (app, exitCode) = QuietBootstrapper.Run(StateFile, "/install", "/fail", "Mirus");

        Assert.Equal(ActionResult.Failure, app.Result);
        Assert.Equal((int)ActionResult.Failure, exitCode);
        Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public void FailedPlan_IsReportedAsInstallerExceptionAndNothingIsApplied()
    {
        var app = new QuietBootstrapper();
        var applied = false;
        // Throwing from a planning event makes planning fail, and the ApplyBegin handler records
        // whether applying started anyway.
        app.PlanPackageBegin += (_, _) => throw new InvalidOperationException("planning broke");
        app.ApplyBegin += (_, _) => applied = true;

        app.RunOn(StateFile, "/install");

        Assert.IsType<InstallerException>(app.Failure);
        Assert.False(applied);
        Assert.False(File.Exists(StateFile));
    }
}
