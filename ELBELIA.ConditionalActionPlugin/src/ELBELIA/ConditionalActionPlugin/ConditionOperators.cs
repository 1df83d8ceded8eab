/*
 * Declares seven comparison operators; the global using static lets every file in the project name
 * them without the enum prefix.
 */
global using static ELBELIA.ConditionalActionPlugin.ConditionOperators;
using ELBELIA.ConditionalActionPlugin.Properties;

namespace ELBELIA.ConditionalActionPlugin;

public enum ConditionOperators {
    Equal,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual,
    NotEqual,
    /// <summary>
    /// Values follow declaration order, so Contains is 6.
    /// </summary>
    Contains
}
