using System;
using System.Threading.Tasks;
using ELBELIA.Devices.Exceptions;
using ELBELIA.Devices.Interfaces;
using ELBELIA.Devices.VCG.Loggers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG {
    /// <summary>
    /// Represents an H2 grain gage.
    /// </summary>
    /// <remarks>
    /// The H2 module must implement HMGrainToolApplication v1.1.0.0 or greater.  This module will NOT
    /// work with HMGrainToolApplication v 1.0.0.0!
    /// </remarks>
#pragma warning disable CS0618
    public partial class H2GrainGage : VCGDevice, IH2GrainGage {
        /// <summary>
        /// Loads the settings afresh on every read; the constructor reads it once to pass to the
        /// base class.
        /// </summary>
        private static VCGDeviceSettings Settings => VCGDeviceSettings.Load( PluginSettings.DefaultAppName );
#pragma warning restore CS0618
        private async Task Shim() {
            // The settings are saved only while the flag is still set, so later instances skip the
            // save and the log entry.
            if( HaltOnTareWarning ) {
                HaltOnTareWarning = false;
                await SaveSettings().ConfigureAwait( false );
                Log.ObsoleteHaltOnTareWarning( Logger );
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="H2GrainGage"/> class.
        /// </summary>
        public H2GrainGage( ILoggerFactory loggerFactory )
            : base( loggerFactory, 
#pragma warning disable CS0618
                Settings ) {
#pragma warning restore CS0618
            // The task is discarded, so the constructor returns before the settings are saved, and
            // an exception thrown by Shim is not observed here.
            _ = Shim();
        }

        /// <summary>
        /// Handles an error that occurred enabling the device.
        /// </summary>
        /// <exception cref="DeviceEnableException">Always thrown with the given message and inner exception.</exception>
        protected override async Task HandleEnableErrorAsync( string errorMessage, Exception innerException ) {
            try {
                await base.OnDisableAsync().ConfigureAwait( false );
            } catch( Exception ex ) {
                // This error is only logged, so the exception below always carries the caller's
                // message and inner exception.
                Log.HandleEnableError( Logger, ex );
            }

            throw new DeviceEnableException( errorMessage, innerException );
        }
    }
}
