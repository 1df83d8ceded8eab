using System;

namespace ELBELIA.Devices
{
    /// <summary>
    /// Bit flags to control system behavior for EXECUTION_STATE.
    /// </summary>
    [Flags]
    public enum EXECUTION_STATE : uint
    {
        /// <summary>
        /// Informs the system that devices are required for away mode scenarios.
        /// </summary>
        ES_AWAYMODE_REQUIRED = 0x00000040,

        /// <summary>
        /// The information set by using this flag will remain effective until we change it again.
        /// </summary>
        ES_CONTINUOUS = 0x80000000,

        /// <summary>
        /// Informs the system that the display is required
        /// </summary>
        ES_DISPLAY_REQUIRED = 0x00000002,

        /// <summary>
        /// Informs the system that the system is required for operational buisness.
        /// </summary>
        ES_SYSTEM_REQUIRED = 0x00000001
    }
}
