/*
 * Checks how PersistableSettingsProviderList keeps its own IsDirty and IsInvalid when a child's
 * report disagrees with the child's own flags. Branch is a one-child list whose child reports
 * Branch as its parent and reads both flags from Branch.ChildFlag. Each test reads Children before
 * any report is made.
 */
using DorneBex.Mvvm;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class PersistableSettingsProviderListTests
{
    /// <summary>
    /// One-child list for the tests: its first base argument is null, and its settings builder
    /// hands out view factory and view model locator objects that have no handlers.
    /// </summary>
    public sealed class Branch : PersistableSettingsProviderList
    {
        public Branch() : base(null!, StandIn.Create<ISettingsBuilder>(new()
        {
            ["get_ViewFactory"] = _ => StandIn.Create<IViewFactory>([]),
            ["get_ViewModelLocator"] = _ => StandIn.Create<IViewModelLocator>([]),
        }), NullLoggerFactory.Instance)
        {
            // The child's getters read ChildFlag on every call, so the object initializer in the
            // second test, which runs after this constructor, still changes what the child
            // reports.
            Child = StandIn.Create<IPersistableSettingsProviderItem>(new()
            {
                ["get_Parent"] = _ => this,
                ["get_IsDirty"] = _ => ChildFlag,
                ["get_IsInvalid"] = _ => ChildFlag,
            });
        }

        public IPersistableSettingsProviderItem Child { get; }
        public bool ChildFlag { get; set; }
        public override string DisplayName => "Branch";
        public override string Name => "Branch";
        protected override List<ISettingPanelItem> GetChildren() => [Child];
        protected override object OnCreateView() => null!;
    }

    [Fact]
    public void ACleanChildReportedAsDirtyOrInvalidLeavesTheNodeClean()
    {
        var branch = new Branch();
        // Reads Children only for what its getter does; the value is discarded.
        _ = branch.Children;

        // The child is clean because ChildFlag is false, so reporting it as dirty or invalid must
        // throw and leave the node clean.
        Assert.Throws<InvalidOperationException>(() => branch.AddDirtyChild(branch.Child));
        Assert.Throws<InvalidOperationException>(() => branch.AddInvalidChild(branch.Child));

        Assert.False(branch.IsDirty);
        Assert.False(branch.IsInvalid);
    }

    [Fact]
    public void ADirtyOrInvalidChildReportedAsCleanKeepsTheNodeDirtyAndInvalid()
    {
        var branch = new Branch { ChildFlag = true };
        _ = branch.Children;
        // With ChildFlag true the child matches these reports, so both adds are accepted.
        branch.AddDirtyChild(branch.Child);
        branch.AddInvalidChild(branch.Child);

        // The child still reports dirty and invalid, so each removal must throw and leave the node
        // dirty and invalid.
        Assert.Throws<InvalidOperationException>(() => branch.RemoveDirtyChild(branch.Child));
        Assert.Throws<InvalidOperationException>(() => branch.RemoveInvalidChild(branch.Child));

        Assert.True(branch.IsDirty);
        Assert.True(branch.IsInvalid);
    }
}
