/*
 * Wraps an IQuadView for UI binding and forwards its name, icon, visibility, view creation and
 * configuration check to the wrapped instance. The constructor works out how many instances of the
 * view may be open and whether an instance number is shown. Equality also treats a bare IQuadView
 * with the same name, icon and single-instance flag as equal, so a wrapper can be matched against
 * raw views.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Plugins;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

public sealed partial class QuadViewViewModel : ViewModelBase, IQuadView, IEquatable<QuadViewViewModel>
{
    public QuadViewViewModel(IQuadView quadView)
    {
        QuadView = quadView;

        // A single-instance view is limited to 1. A view named "Map" is then set to 2, even if it
        // is single-instance. Every other view keeps the default of 0.
        if (QuadView.IsSingleInstance)
        {
            ShowInstanceSuperScript = true;
            AllowedInstances = 1;
        }

        if (QuadView.Name == "Map")
        {
            AllowedInstances = 2;
            ShowInstanceSuperScript = true;
        }
    }

    public int AllowedInstances { get; set; }

    public IQuadView QuadView { get; }

    public bool Equals(QuadViewViewModel other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Equals(QuadView, other.QuadView);
    }

    public bool IsVisible
    {
        get => QuadView.IsVisible;
        set
        {
            // The notifications are raised by hand because the value lives on the wrapped view,
            // not in a field of this class.
            OnPropertyChanging();
            QuadView.IsVisible = value;
            OnPropertyChanged();
        }
    }

    public bool IsSingleInstance => QuadView.IsSingleInstance;

    public string Name => QuadView.Name;

    public object Icon => QuadView.Icon;

    public string DisplayName => QuadView.DisplayName;

    public Task<IView> CreateView(IViewFactory viewFactory, IViewModelLocator locator, ILoggerFactory loggerFactory) =>
        QuadView.CreateView(viewFactory, locator, loggerFactory);

    public bool SupportsConfiguration(HarvestConfiguration harvestConfiguration) =>
        QuadView.SupportsConfiguration(harvestConfiguration);

    public static bool operator ==(QuadViewViewModel left, QuadViewViewModel right) => Equals(left, right);
    public static bool operator !=(QuadViewViewModel left, QuadViewViewModel right) => !Equals(left, right);

    public bool Equals(IQuadView other) =>
        Name.Equals(other.Name) && Icon.Equals(other.Icon) && IsSingleInstance.Equals(other.IsSingleInstance);

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // An object of another type still counts as equal if it is an IQuadView with the same
        // name, icon and single-instance flag. This lets a wrapper equal the raw view it wraps.
        if (obj.GetType() != GetType())
        {
            return obj is IQuadView quadView && Equals(quadView);
        }

        return Equals((QuadViewViewModel)obj);
    }

    public override int GetHashCode() => QuadView?.GetHashCode() ?? 0;

    [ObservableProperty]
    private bool _showInstanceSuperScript;
}
