/*
 * Relays a firmware update's life cycle through events. RequestUpdate passes the chosen file
 * outward to whoever performs the update, and the Notify methods and UpdateProgress let that side
 * report start, progress, completion or failure. Each method only raises its event, and nothing
 * happens when no handler is attached.
 */
using DorneBex.Core;
using System;

namespace DorneBex.Gis.Devices.Configurations
{
    public class FirmwareUpdateConfigurationParameter : ConfigurationParameter
    {
        #region Constructors
        public FirmwareUpdateConfigurationParameter() : base(ConfigurationParameterType.FirmwareUpdate) {
        }

        #endregion Constructors

        #region Methods

        public void NotifyUpdateComplete() {
            this.UpdateComplete?.Invoke(this, EventArgs.Empty);
        }
        public void NotifyUpdateError(Exception ex) {
            this.UpdateError?.Invoke(this, new ExceptionEventArgs(ex));
        }

        public void NotifyUpdateStarted() {
            this.UpdateStarted?.Invoke(this, EventArgs.Empty);
        }

        public void RequestUpdate(string file) {
            // The file is forwarded without any check.
            this.UpdateRequested?.Invoke(this, new FirmwareUpdateRequestedEventArgs(file));
        }

        public void UpdateProgress(ProgressEventArgs progress) {
            this.ProgressUpdated?.Invoke(this, progress);
        }
        #endregion Methods

        #region Events
        public event EventHandler<ProgressEventArgs> ProgressUpdated;

        public event EventHandler<EventArgs> UpdateComplete;

        public event EventHandler<ExceptionEventArgs> UpdateError;

        public event EventHandler<FirmwareUpdateRequestedEventArgs> UpdateRequested;

        public event EventHandler<EventArgs> UpdateStarted;

        #endregion Events
    }
}
