/*
 * Two selectable settings, one untyped and one generic, each hold a value picked from a list. Both
 * follow the same cycle. Reset awaits the retrieval delegate and writes the result into
 * DisplayValue and SavedValue. SaveSetting skips when HasError is set or the display value equals
 * the saved one; otherwise it awaits the save delegate with the setting itself and then records
 * DisplayValue as saved. The generic variant adds a typed DisplayValue over the base object
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial;

/// <summary>
/// A <see cref="SpatialSetting"/> that represents a selectable value that can be used in a map project.
/// </summary>
public sealed partial class SelectableMapSetting : SpatialSetting, ISelectableMapSetting
{
    private readonly Func<Task<object>> _retrieveSavedOrDefault;
    private readonly Func<SelectableMapSetting, Task> _saveAction;

    [ObservableProperty]
    private IReadOnlyList<object> _selectableValues;

    public SelectableMapSetting(string displayName,
        [Localizable(false)] string name,
        List<object> selectableValues,
        Func<Task<object>> retrieveSavedOrDefault,
        Func<SelectableMapSetting, Task> saveAction) : base(name)
    {
        _retrieveSavedOrDefault = retrieveSavedOrDefault;
        _saveAction = saveAction;
        SelectableValues = selectableValues;
        DisplayName = displayName;
    }

    public object SavedValue { get; private set; }

    /// <summary>
    /// The non-generic interface sees the same list as the observable property.
    /// </summary>
    IEnumerable ISelectableMapSetting.SelectableValues => SelectableValues;

    public override async Task Reset()
    {
        var savedOrDefaultValue = await _retrieveSavedOrDefault();
        // DisplayValue receives the retrieved value first, and the same value then goes to
        // SavedValue. The setting therefore counts as unchanged until another value is picked.
        SavedValue = DisplayValue = savedOrDefaultValue;
    }

    protected override async Task<bool> SaveSetting()
    {
        // A setting with an error is never passed to the save delegate, and SavedValue keeps its
        // previous value.
        if (HasError)
        {
            return false;
        }

        if (SavedValue == DisplayValue)
        {
            return false;
        }

        // As in the numeric setting, SavedValue is set only after the save action completes, so a
        // failing save is tried again on the next save.
        await _saveAction(this);
        SavedValue = DisplayValue;

        return true;
    }
}

/// <summary>
/// A <see cref="SpatialSetting"/> that represents a selectable value that can be used in a map project.
/// </summary>
/// <typeparam name="T">The type being presented by this setting</typeparam>
public sealed partial class SelectableMapSetting<T> : SpatialSetting, ISelectableMapSetting<T>
{
    private readonly Func<Task<T>> _retrieveSavedOrDefault;
    private readonly Func<SelectableMapSetting<T>, Task> _saveAction;

    [ObservableProperty]
    private IReadOnlyList<T> _selectableValues;

    public SelectableMapSetting(string displayName,
        [Localizable(false)] string name,
        IReadOnlyList<T> selectableValues,
        Func<Task<T>> retrieveSavedOrDefault,
        Func<SelectableMapSetting<T>, Task> saveAction) : base(name)
    {
        _retrieveSavedOrDefault = retrieveSavedOrDefault;
        _saveAction = saveAction;
        SelectableValues = selectableValues;
        DisplayName = displayName;
    }

    public T SavedValue { get; private set; }

    /// <summary>
    /// Gives a typed view over the base property's storage, and the setter writes straight through
    /// to it. The getter returns default(T) when the base holds null (0 for int) and casts
    /// otherwise. The cast throws InvalidCastException if the base holds a value of another type.
    /// </summary>
    public new T? DisplayValue
    {
        get
        {
            if (base.DisplayValue != null)
            {
                return (T)base.DisplayValue;
            }

            return default;
        }
        set => base.DisplayValue = value;
    }

    /// <summary>
    /// Both interfaces expose the same list; the ! only suppresses the nullable warning.
    /// </summary>
    IEnumerable<T> ISelectableMapSetting<T>.SelectableValues => SelectableValues!;

    IEnumerable ISelectableMapSetting.SelectableValues => SelectableValues!;

    public override async Task Reset()
    {
        var savedOrDefaultValue = await _retrieveSavedOrDefault();
        SavedValue = DisplayValue = savedOrDefaultValue;
    }

    protected override async Task<bool> SaveSetting()
    {
        if (HasError)
        {
            return false;
        }

        // Uses T's default equality, so equal values, not only equal references, count as
        // unchanged.
        if (EqualityComparer<T>.Default.Equals(SavedValue, DisplayValue))
        {
            return false;
        }

        await _saveAction(this);
        SavedValue = DisplayValue;
        return true;
    }
}
