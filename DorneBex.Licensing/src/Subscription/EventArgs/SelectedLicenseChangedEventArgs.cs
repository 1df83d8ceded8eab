using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// The event args for the selected license changed event
/// </summary>
public class SelectedLicenseChangedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// A null targetProduct is valid and means the global license selection changed, not the
    /// selection for one product.
    /// </summary>
    public SelectedLicenseChangedEventArgs(TargetProduct? targetProduct)
    {
        _targetProduct = targetProduct;
    }

    /// <summary>
    /// the target product for which the selected license changed.
    /// If null, the global license selection changed
    /// </summary>
    public TargetProduct? TargetProduct { get => _targetProduct; }

    /// <summary>
    /// the target product for which the selected license changed.
    /// If null, the global license selection changed
    /// </summary>
    private TargetProduct? _targetProduct;
}
