/*
 * Declares four action kinds, RunScript, Actuate, Delay and Cycle, usable unqualified project-wide
 * through the global using static.
 */
global using static ELBELIA.ConditionalActionPlugin.ConditionalActionType;
using ELBELIA.ConditionalActionPlugin.Properties;

namespace ELBELIA.ConditionalActionPlugin;

public enum ConditionalActionType {
    RunScript,
    Actuate,
    Delay,
    Cycle
}
