/*
 * Describes a button setting: a label that raises LabelChanged only when its value really changes,
 * and one or more actions that each run against an IGnssReceiver. It also carries an optional
 * confirmation caption and text, a checked flag and a toggle flag fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Configurations;

public class ButtonConfigurationParameter : ConfigurationParameter
{
    private string _label;

    private readonly List<ButtonAction> _actions = new List<ButtonAction>();

    /// <summary>
    /// The separate first action guarantees Actions holds at least one entry; any extra actions
    /// follow it in order, and IsToggle stays false.
    /// </summary>
    public ButtonConfigurationParameter(string label, ButtonAction action, params ButtonAction[] actions) :
        base(ConfigurationParameterType.Button)
    {
        Label = label;
        _actions.Add(action);
        _actions.AddRange(actions);
    }

    public ButtonConfigurationParameter(string label, ButtonAction action, bool isToggle) :
        base(ConfigurationParameterType.Button)
    {
        Label = label;
        _actions.Add(action);
        IsToggle = isToggle;
    }

    public IList<ButtonAction> Actions => _actions;

    public string? ConfirmMessageCaption { get; set; }

    public string? ConfirmMessageText { get; set; }

    public bool IsChecked { get; set; }

    public bool IsToggle { get; }

    public event EventHandler LabelChanged;

    public string Label
    {
        get => _label;
        set
        {
            if (_label != value)
            {
                _label = value;
                RaiseLabelChanged();
            }
        }
    }

    public static ButtonAction New(Func<IGnssReceiver, Task> action, string label)
    {
        return new ButtonAction
        {
            Action = action,
            Label = label
        };
    }

    protected virtual void RaiseLabelChanged()
    {
        LabelChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Being a struct, an entry read from Actions is a copy, so changing one means assigning a new
    /// value back into the list.
    /// </summary>
    public struct ButtonAction
    {
        public Func<IGnssReceiver, Task> Action { get; set; }

        public string Label { get; set; }
    }
}
