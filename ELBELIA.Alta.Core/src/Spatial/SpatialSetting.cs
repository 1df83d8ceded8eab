/*
 * Base for a named spatial setting whose identity is its Name alone. Equality, hashing and the ==
 * operators all compare names, so two instances with the same name count as the same setting. Save
 * asks the subclass to persist through SaveSetting and raises Saved only when that call reports
 * success. Changes to the generated DisplayValue property are forwarded to the OnValueChanged hook
 * for subclasses.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

public abstract partial class SpatialSetting : ViewModelBase
{
    /// <summary>
    /// Defaults to the largest int, so a setting whose order is never set sorts after every ordered
    /// one in the view model's list.
    /// </summary>
    public int SortOrder { get; set; } = int.MaxValue;

    [ObservableProperty]
    private object? _displayValue;
    private string? _displayName;

    [ObservableProperty]
    private bool _hasError;

    protected SpatialSetting(string name)
    {
        Name = name;
    }

    protected SpatialSetting(string name, ILogger<SpatialSetting> logger) : base(logger)
    {
        Name = name;
    }

    public string? DisplayName
    {
        get => _displayName;
        // Only subclasses may change the caption, and SetProperty raises change notification when
        // it does.
        protected set => SetProperty(ref _displayName, value);
    }

    public string Name { get; }
    public static bool operator ==(SpatialSetting? left, SpatialSetting? right) => Equals(left, right);
    public static bool operator !=(SpatialSetting? left, SpatialSetting? right) => !Equals(left, right);

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj is not SpatialSetting other)
        {
            return false;
        }

        return Equals(other);
    }

    public override int GetHashCode() => Name?.GetHashCode() ?? 0;
    public async Task Save()
    {
        var saved = await SaveSetting();

        if (saved)
        {
            await NotifySaved();
        }
    }

    public abstract Task Reset();
    protected abstract Task<bool> SaveSetting();

    public event EventHandler<AsyncEventArgs>? Saved;

    protected bool Equals(SpatialSetting other) => string.Equals(Name, other.Name);

    protected async ValueTask NotifySaved() => 
        await Saved.InvokeAsync(this, null);

    partial void OnDisplayValueChanged(object? oldValue, object? newValue)
    {
        OnValueChanged(oldValue, newValue);
    }

    protected virtual void OnValueChanged(object? oldValue, object? newValue)
    {
    }
}
