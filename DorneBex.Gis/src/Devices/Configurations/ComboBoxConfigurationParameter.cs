/*
 * Holds a text setting that either picks from a list of items or accepts free text checked by an
 * optional validator. The parameterless Validate checks the current Value through the same rules.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.Gis.Devices.Configurations;

public class ComboBoxConfigurationParameter : StringConfigurationParameter
{
    public ComboBoxConfigurationParameter(string displayName, IList<string>? selectableItems = null, Func<string, bool>? validator = null, bool disableAutocorrection = false, bool isEntryRequired = false)
        : base(displayName, validator, disableAutocorrection)
    {
        SelectableItems = selectableItems;
        _validator = validator;
        DisplayName = displayName;
        DisableAutocorrection = disableAutocorrection;
        IsEntryRequired = isEntryRequired;
    }


    public event EventHandler? SelectableItemsChanged;
    public bool IsEntryRequired { get; set; }
    public IList<string>? SelectableItems { get; private set; }
    /// <summary>
    /// Only a combo box whose list is currently non-null can swap it, so one built for free text
    /// keeps that mode; listeners learn of the swap through SelectableItemsChanged.
    /// </summary>
    public void UpdateSelectableItems(IList<string> selectableItems)
    {
        if (SelectableItems == null)
        {
            throw new InvalidOperationException("Selectable items must have existed previously in order to be updated");
        }

        SelectableItems = selectableItems;
        RaiseSelectableItemsChanged();
    }

    /// <summary>
    /// A non-empty list takes precedence over the validator. Matching is case-insensitive through
    /// ToLower, so an item 'Auto' accepts 'auto', and a null value never matches. An empty list
    /// falls through to the free-text rules below.
    /// </summary>
    public bool Validate(string value)
    {
        if (SelectableItems != null && SelectableItems.Count > 0)
        {
            for (var i = 0; i < SelectableItems.Count; i++)
            {
                if (SelectableItems[i] != null && SelectableItems[i].ToLower() == value?.ToLower())
                    return true;
            }
            return false;
        }

        // With no list, a required entry must contain a character other than whitespace, and the
        // value must pass the validator when one was supplied.
        if (IsEntryRequired)
        {
            return !string.IsNullOrWhiteSpace(value) && (_validator == null || _validator(value));
        }

        return _validator == null || _validator(value);
    }

    public override bool Validate()
    {
        return Validate(Value);
    }
    protected void RaiseSelectableItemsChanged()
    {
        SelectableItemsChanged?.Invoke(this, EventArgs.Empty);
    }
}
