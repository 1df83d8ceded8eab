/*
 * An exception that carries a caption and a list of actions, each a callback paired with a label,
 * for the code that catches it to offer as choices. When no actions are given, both constructors
 * add one action that does nothing, labelled with the Ok resource text, so at least one choice
 * always exists.
 */
using System;
using System.Collections.Generic;
using DorneBex.Core.Properties;

namespace DorneBex.Core.Configurations
{
    public class ConfigurationWarningException : Exception
    {
        private readonly List<Tuple<Action, string>> _actions;

        public ConfigurationWarningException(string message, string caption, params Tuple<Action, string>[] actions)
            : base(message)
        {
            Caption = caption;
            _actions = new List<Tuple<Action, string>>(actions);

            if (_actions.Count == 0)
            {
                AddDefaultAction();
            }
        }

        public ConfigurationWarningException(string message, Exception innerException, params Tuple<Action, string>[] actions)
            : base(message, innerException)
        {
            // The caption is the inner exception's type name, e.g. TimeoutException; a null
            // innerException throws NullReferenceException here.
            Caption = innerException.GetType().Name;
            _actions = new List<Tuple<Action, string>>(actions);

            if (_actions.Count == 0)
            {
                AddDefaultAction();
            }
        }

        public IList<Tuple<Action, string>> Actions => _actions;

        public string Caption { get; set; }

        private void AddDefaultAction()
        {
            _actions.Add(new Tuple<Action, string>(() =>
            {
            }, CommonResources.Ok));
        }
    }
}
