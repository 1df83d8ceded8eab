/*
 * Holds a checkbox setting with a committed value and a separately settable pending value that is
 * reset on every commit; the generic subclass adds an identifier.
 */
using System;

namespace DorneBex.Gis.Devices.Configurations;

public class CheckboxConfigurationParameter : ConfigurationParameter
{
    private bool _isChecked;
    private bool _pendingIsChecked;

    public event EventHandler? PendingIsCheckedChanged;

    public CheckboxConfigurationParameter(string? displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF", bool? hasChangesOverride = null) : base(ConfigurationParameterType.CheckBox)
    {
        DisplayName = displayName;
        IsChecked = isChecked;
        CheckedText = checkedName;
        UncheckedText = uncheckedName;
        HasChangesOverride = hasChangesOverride;
    }


    public string CheckedText { get; set; }
    public bool? HasChangesOverride { get; set; }

    /// <summary>
    /// Raises PendingIsCheckedChanged only when the value differs, so assigning the same value
    /// twice notifies once.
    /// </summary>
    public bool PendingIsChecked
    {
        get => _pendingIsChecked;
        set
        {
            if (_pendingIsChecked != value)
            {
                _pendingIsChecked = value;
                PendingIsCheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Setting the committed value also overwrites the pending one, discarding any pending edit.
    /// The committed value has no event of its own; only the pending side can raise one.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            PendingIsChecked = value;
        }
    }

    public string UncheckedText { get; set; }
}

public class CheckboxConfigurationParameter<T> : CheckboxConfigurationParameter
{
    /// <summary>
    /// hasChangesOverride is not forwarded, so HasChangesOverride stays null for this type.
    /// </summary>
    public CheckboxConfigurationParameter(T id, string? displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF")
        : base(displayName, isChecked, checkedName, uncheckedName)
    {
        ID = id;
    }

    public T ID { get; }
}
