namespace ELBELIA.Devices.VCG;
/// <summary>
/// Extensions to the <see cref="NodeState"/> enumeration.
/// </summary>
public static class NodeStateExtensions
{
    /// <summary>
    /// Determines if the state indicates the device is operational (either pre-operational or operational).
    /// </summary>
    /// <param name="state">The <see cref="NodeState"/></param>
    /// <returns><c>true</c> if the node state is pre-operational or operational.</returns>
    public static bool IsOperational(this NodeState state)
    {
        // Pre-operational also counts, so a node counts as operational before it is fully started.
        return state == NodeState.Operational || state == NodeState.PreOperational;
    }
}
