/*
 * Abstract base for commands to an H2 device that passes the key to VCGCommand as an int and keeps
 * the communication object typed.
 */
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands {
    /// <summary>
    /// Command ABC for H2 datagrain central architecture
    /// </summary>
    public abstract class H2VCGCommand<T> : VCGCommand where T : IVCGCommunication {
        protected H2VCGCommand(H2VCGCommandKeys commandKey, T h2, ILoggerFactory loggerFactory)
            : base((int)commandKey, h2, loggerFactory) {
            H2 = h2;
        }

        /// <summary>
        /// Casts the stored int back to H2VCGCommandKeys; it hides the base key property.
        /// </summary>
        public new H2VCGCommandKeys CommandKey => (H2VCGCommandKeys)base.CommandKey;

        public T H2 { get; }
    }
}
