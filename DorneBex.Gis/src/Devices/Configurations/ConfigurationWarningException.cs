/*
 * An exception that carries a caption and a list of (action, label) choices. When no actions are
 * passed, a single no-op action labelled with the Ok resource is added, so the list is never empty
 * after construction.
 */
using DorneBex.Gis.Properties;
using System;
using System.Collections.Generic;

namespace DorneBex.Gis.Devices.Configurations
{
    public class ConfigurationWarningException : Exception
    {
        #region Constructors
        public ConfigurationWarningException(string message, string caption, params Tuple<Action, string>[] actions) : base(message) {
            this.Caption = caption;

            // Copies the params array into a list owned by the exception.
            _actions = new List<Tuple<Action, string>>(actions);

            if (_actions.Count == 0) {
                AddDefaultAction();
            }
        }

        public ConfigurationWarningException(string message, Exception innerException, params Tuple<Action, string>[] actions) : base(message, innerException) {
            // The caption is the inner exception's type name, so innerException must not be null
            // here.
            Caption = innerException.GetType().Name;

            _actions = new List<Tuple<Action, string>>(actions);

            if (_actions.Count == 0) {
                AddDefaultAction();
            }
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Exposes the internal list itself, so callers can add or remove actions after
        /// construction.
        /// </summary>
        public IList<Tuple<Action, string>> Actions { get { return this._actions; } }
        public string Caption { get; set; }

        #endregion Properties

        #region Methods

        private void AddDefaultAction() {
            this._actions.Add(new Tuple<Action, string>(() => { /* do nothing */ }, Resources.Ok));
        }
        #endregion Methods

        #region Fields

        private readonly List<Tuple<Action, string>> _actions;

        #endregion Fields
    }
}
