using System.Text.Json.Serialization;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// Either UserAccount or UserInvite may be null, so callers should read email and name through the
/// getters below rather than the properties directly.
/// </summary>
public record LicenseAssignmentDto(
    string LicenseAssignmentId,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    TargetProduct TargetProduct,
    string UserAccountId,
    UserAccountDto UserAccount,
    UserInviteDto UserInvite,
    string LicenseTypeName,
    int RegisteredDevicesQuantity,
    int DeviceLimit)
{
    /// <summary>
    /// Email address for the user assignment.
    /// Can come from UserAccount or UserInvite, depending on if the user has accepted the invitation yet
    /// </summary>
    public string? GetEmail() => UserAccount?.Email ?? UserInvite?.Email;

    /// <summary>
    /// Name for the user assignment.
    /// Can come from UserAccount or UserInvite, depending on if the user has accepted the invitation yet
    /// </summary>
    public string? GetName() => UserAccount?.Name ?? UserInvite?.Name;

    /// <summary>
    /// The Target product for this license assignment
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TargetProduct TargetProduct { get; init; } = TargetProduct;

    /// <summary>
    /// The Application this assignment is used for.<br/>
    /// <b>This parameter is no longer used and is only preserved for backwards compatibility.</b>
    /// </summary>
    [Obsolete($"Use {nameof(TargetProduct)} instead. This property will be removed in a future version.")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TargetProduct? Application
    {
        // Always returns TargetProduct, so older clients reading Application see the same value as
        // the new property.
        get => TargetProduct;
        init
        {
            // A missing or Unknown legacy value is ignored, so it cannot overwrite a TargetProduct
            // set from the constructor or the new property.
            if (value.HasValue && value != TargetProduct.Unknown)
            {
                // The init accessor writes through to TargetProduct, which keeps both JSON names
                // pointing at one stored value.
                TargetProduct = value.Value;
            }
        }
    }
}
