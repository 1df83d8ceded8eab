/*
 * Reports a long-running operation to listeners. Setting Status raises StatusChanged, and the
 * Raise methods forward the start, progress, completion and error events. The class only raises
 * events and enforces no order between them.
 */
using DorneBex.Core;
using System;

namespace DorneBex.Gis.Devices.Configurations
{
    public class ProgressConfigurationParameter : ConfigurationParameter
    {
        #region Events

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public event EventHandler ProgressComplete;

        public event EventHandler<ExceptionEventArgs> ProgressError;

        public event EventHandler ProgressStarted;

        public event EventHandler StatusChanged;

        #endregion Events

        #region Constructors
        public ProgressConfigurationParameter() : base(ConfigurationParameterType.Progress) {
        }

        #endregion Constructors

        #region Fields

        private string _status;

        #endregion Fields

        #region Properties

        public string Status {
            get {
                return this._status;
            }
            set {
                this._status = value;
                // Raised on every assignment, even when the text is unchanged.
                this.StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion Properties

        #region Methods

        public void RaiseProgressChanged(ProgressEventArgs args) {
            this.ProgressChanged?.Invoke(this, args);
        }

        public void RaiseProgressComplete() {
            this.ProgressComplete?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseProgressError(ExceptionEventArgs args) {
            this.ProgressError?.Invoke(this, args);
        }

        public void RaiseProgressStarted() {
            this.ProgressStarted?.Invoke(this, EventArgs.Empty);
        }

        #endregion Methods
    }
}
