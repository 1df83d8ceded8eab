/*
 * Describes a button-type configuration parameter: a label plus one or more actions, each a
 * callback paired with its own label, with optional confirmation text and a checked/toggle state.
 * The first constructor takes a required action followed by any number of extra ones. The second
 * takes one action and fixes whether the button toggles. Setting Label raises LabelChanged only
 * when the text really changes, so a bound view can refresh the caption.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.Core.Configurations
{
    public class ButtonConfigurationParameter : ConfigurationParameter
    {
        private readonly List<ButtonAction> _actions = new List<ButtonAction>();
        private string _label;

        public ButtonConfigurationParameter(
            DeviceConfiguration parent, string label, ButtonAction action, params ButtonAction[] actions)
            : base(parent, ConfigurationParameterType.Button)
        {
            Label = label;
            // The required action goes first, so Actions holds at least one entry right after
            // construction; any extra actions follow in the order given.
            _actions.Add(action);
            _actions.AddRange(actions);
        }

        public ButtonConfigurationParameter(DeviceConfiguration parent, string label, ButtonAction action, bool isToggle)
            : base(parent, ConfigurationParameterType.Button)
        {
            Label = label;

            _actions.Add(action);

            IsToggle = isToggle;
        }

        public IList<ButtonAction> Actions => _actions;

        public string ConfirmMessageCaption { get; set; }

        public string ConfirmMessageText { get; set; }

        public bool IsChecked { get; set; }

        /// <summary>
        /// Fixed at construction; only the second constructor can make it true.
        /// </summary>
        public bool IsToggle { get; }

        public string Label
        {
            get => _label;
            set
            {
                // String equality is ordinal, so assigning the same text again raises no event.
                if (_label != value)
                {
                    _label = value;
                    RaiseLabelChanged();
                }
            }
        }

        public struct ButtonAction
        {
            public Action<object> Action { get; set; }

            public string Label { get; set; }
        }

        /// <summary>
        /// Builds a ButtonAction for the constructors, e.g. New(o =&gt; Reset(), label) pairs the
        /// callback with its label.
        /// </summary>
        public static ButtonAction New(Action<object> action, string label)
        {
            return new ButtonAction
            {
                Action = action,
                Label = label
            };
        }

        public event EventHandler LabelChanged;

        protected virtual void RaiseLabelChanged()
        {
            LabelChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
