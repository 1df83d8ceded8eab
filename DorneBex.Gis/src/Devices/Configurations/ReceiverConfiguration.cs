/*
 * Base for one receiver setting, identified by an integer Key, that holds the commands to send and
 * the parameters to show. Save sends the commands in order to a receiver, and subclasses implement
 * Refresh to read the state back. Equality and hashing use Key and runtime type, which
 * ConfigurationContainer's dictionary relies on. The enabled and visible flags raise events only
 * on a real change, and HasChangesChanged and TriggerRefresh are raised on request.
 */
using DorneBex.Gis.Devices.Commands;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Configurations
{
    public abstract class ReceiverConfiguration
    {
        #region Constructors
        /// <summary>
        /// The cast picks the params overload, and a null array becomes an empty command list.
        /// </summary>
        protected ReceiverConfiguration(int key) : this(key, (ReceiverCommand[])null) { }
        protected ReceiverConfiguration(int key, params ReceiverCommand[] commands) : this(key, null, commands) { }
        protected ReceiverConfiguration(int key, IList<ConfigurationParameter> parameters, params ReceiverCommand[] commands) {
            Key = key;
            // Copies the commands into a new list, so later changes to the caller's array do not
            // affect it.
            Commands = new List<ReceiverCommand>(commands ?? Array.Empty<ReceiverCommand>());
            // _isEnabled starts false, so this assignment raises IsEnabledChanged; an override of
            // RaiseIsEnabledChanged runs here before any derived constructor body.
            IsEnabled = true;
            // The caller's list is stored as given, so the caller and this object share it.
            Parameters = parameters ?? new List<ConfigurationParameter>();
        }
        #endregion

        #region Fields
        private bool _isEnabled;
        private bool _isVisible = true;
        #endregion Fields

        #region Properties

        public IList<ReceiverCommand> Commands { get; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled {
            get { return _isEnabled; }
            // Raises IsEnabledChanged only when the stored value actually changes.
            set { var oldValue = _isEnabled; _isEnabled = value; if (oldValue != _isEnabled) RaiseIsEnabledChanged(); }
        }

        public bool IsVisible {
            get { return _isVisible; }
            set { if (value != _isVisible) { _isVisible = value; IsVisibleChanged?.Invoke(this, EventArgs.Empty); } }
        }

        public int Key { get; }

        public IList<ConfigurationParameter> Parameters { get; }

        #endregion Properties

        #region Methods

        public override bool Equals(object obj) {
            if (obj is null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // Requires the exact runtime type, so configurations of different classes with the
            // same Key are not equal.
            if (obj.GetType() != this.GetType()) {
                return false;
            }

            return Equals((ReceiverConfiguration)obj);
        }

        public override int GetHashCode() {
            // The Key is the hash, which agrees with Equals.
            return Key;
        }

        public virtual void RaiseHasChangesChanged(bool hasChanges) {
            HasChangesChanged?.Invoke(this, new HasChangesArgs(hasChanges));
        }

        public virtual void RaiseTriggerRefresh() {
            TriggerRefresh?.Invoke(this, EventArgs.Empty);
        }

        public abstract Task Refresh(IGnssReceiver receiver);
        /// <summary>
        /// Sends each command in order. A failed command does not stop the rest; the first failure
        /// is rethrown once all commands have been tried.
        /// </summary>
        public virtual async Task Save(IGnssReceiver receiver) {
            if (this.Commands == null) {
                return;
            }

            ExceptionDispatchInfo failure = null;
            foreach (var command in this.Commands) {
                try {
                    // ConfigureAwait(false) means the loop may continue off the caller's
                    // synchronization context.
                    var result = await receiver.SendCommand(command).ConfigureAwait(false);
                }
                catch (Exception e) {
                    // Only the first failure is kept. Example: if A fails, B succeeds and C fails,
                    // B is still sent, A's exception is rethrown and C's is dropped.
                    failure ??= ExceptionDispatchInfo.Capture(e);
                }
            }

            // ExceptionDispatchInfo.Throw keeps the original stack trace of the captured
            // exception.
            failure?.Throw();
        }

        public override string ToString() {
            return $"Key: {Key}, Type: {GetType().Name}";
        }

        protected bool Equals(ReceiverConfiguration other) {
            return Key == other.Key;
        }

        protected virtual void RaiseIsEnabledChanged() {
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion Methods
        #region Events

        public event EventHandler<HasChangesArgs> HasChangesChanged;

        public event EventHandler IsEnabledChanged;

        public event EventHandler IsVisibleChanged;

        public event EventHandler TriggerRefresh;
        #endregion
    }

    public class HasChangesArgs : EventArgs
    {
        #region Constructors

        public HasChangesArgs(bool hasChanges) {
            this.HasChanges = hasChanges;
        }

        #endregion Constructors

        #region Properties

        public bool HasChanges { get; }

        #endregion Properties
    }
}
