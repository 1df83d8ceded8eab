/*
 * Declares And and Or, usable unqualified project-wide through the global using static.
 */
global using static ELBELIA.ConditionalActionPlugin.LogicOperators;
using ELBELIA.ConditionalActionPlugin.Properties;
namespace ELBELIA.ConditionalActionPlugin;

public enum LogicOperators {
    And,
    Or
}
