/*
 * Lists NMT node states as they appear in CAN messages, each tied to a localized description in
 * the resource table.
 */
using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.VCG;

/// <summary> the values used in NMT messages </summary>
public enum NodeState
{
    /// <summary>
    /// Unknown is -1, which lies outside the byte range of states received on the bus, so it cannot
    /// be confused with a reported state.
    /// </summary>
    [Display(Description = nameof(Resource.CAN_NodeState_Unknown), ResourceType = typeof(Resource))] Unknown = -1,

    [Display(Description = nameof(Resource.CAN_NodeState_BootUp), ResourceType = typeof(Resource))] BootUp = 0,
    [Display(Description = nameof(Resource.CAN_NodeState_Stopped), ResourceType = typeof(Resource))] Stopped = 0x04,

    [Display(Description = nameof(Resource.CAN_NodeState_Operational), ResourceType = typeof(Resource))] Operational =
        0x05,

    /// <summary>
    /// PreOperational is 0x7F rather than the next number in sequence, matching the CANopen
    /// heartbeat state code.
    /// </summary>
    [Display(Description = nameof(Resource.CAN_NodeState_PreOperational), ResourceType = typeof(Resource))]
    PreOperational = 0x7F,
}
