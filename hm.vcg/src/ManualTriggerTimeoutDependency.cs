using System;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// A timeout dependency evaluated externally and manually triggered.
/// </summary>
public class ManualTriggerTimeoutDependency : TimeoutDependency
{
    /// <summary>
    /// The expression is only read when Reevaluate is called, so IsHalted keeps its last value
    /// until then.
    /// </summary>
    private readonly Func<bool> _expression;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManualTriggerTimeoutDependency"/> class.
    /// </summary>
    /// <param name="expression">The expression that is manually triggered.</param>
    public ManualTriggerTimeoutDependency(Func<bool> expression)
    {
        _expression = expression;
    }

    /// <summary>
    /// Re-evaluates the expression and updates the <see cref="TimeoutDependency.IsHalted"/> property accordingly.
    /// </summary>
    /// <returns>Returns <c>true</c> if the timeout is halted. Returns <c>false</c> otherwise.</returns>
    public bool Reevaluate()
    {
        // Assigns and returns in one step, so the caller sees exactly the value just stored in
        // IsHalted.
        return IsHalted = _expression.Invoke();
    }
}
