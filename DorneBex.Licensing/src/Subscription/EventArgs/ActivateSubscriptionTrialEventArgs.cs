using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// The event args for the activate subscription trial completed event
/// </summary>
/// <remarks>
/// Initializes an instance of the <see cref="ActivateSubscriptionTrialEventArgs"/> class
/// </remarks>
/// <param name="successful">whether the operation succeeded</param>
/// <param name="targetProduct">the target product for which the definition was selected</param>
public class ActivateSubscriptionTrialEventArgs(bool successful, TargetProduct targetProduct) : AsyncEventArgs
{
    /// <summary>
    /// whether the operation succeeded
    /// </summary>
    private bool _successful = successful;

    /// <summary>
    /// the target product for which the definition was selected
    /// </summary>
    private TargetProduct _targetProduct = targetProduct;

    /// <summary>
    /// Gets a value that indicates whether the operation succeeded
    /// </summary>
    public bool Successful { get => _successful; }

    /// <summary>
    /// Gets the target product for which the definition was selected
    /// </summary>
    public TargetProduct TargetProduct { get => _targetProduct; }
}
