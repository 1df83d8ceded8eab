using System.Text.Json.Serialization;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// Most members are required, but QuantityMode and RegisteredDevices are not, so they fall back to
/// the enum's default and an empty list.
/// </summary>
public class SubscriptionAddOnDto
{
    /// <summary>
    /// Unique identifier of a license type
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// Unique identifier of this add-on
    /// </summary>
    public required string AddOnTypeId { get; set; }

    /// <summary>
    /// The number of assignable licenses for this add-on
    /// </summary>
    public required int LicenseQuantity { get; set; }

    /// <summary>
    /// The number of device registrations for this add-on
    /// </summary>
    public required int DeviceQuantity { get; set; }

    /// <summary>
    /// The number of licenses associated with this add-on
    /// </summary>
    public required int Assigned { get; set; }

    /// <summary>
    /// The name of this add-on's license group
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The tier of this add-on
    /// </summary>
    public required string Tier { get; set; }

    /// <summary>
    /// The target product of the license type associated with this add-on.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required TargetProduct Application { get; set; }

    /// <summary>
    /// Gets the type of a license type within a license task 
    /// </summary>
    public required AddOnTypes? Type { get; set; }

    /// <summary>
    /// Dictionary of all the license types associated with this add-on.
    /// </summary>
    public required Dictionary<string, string> LicenseGroupAddOnTypeNames { get; set; }

    /// <summary>
    /// The description of this add-on type.
    /// </summary>
    public required string AddOnTypeDescription { get; set; }

    /// <summary>
    /// How the license quantity is determined. 
    /// </summary>
    public LicenseQuantityMode QuantityMode { get; set; }

    /// <summary>
    /// A list of the license assignments for this add-on
    /// </summary>
    public required IEnumerable<LicenseAssignmentDto> LicenseAssignments { get; set; } = Array.Empty<LicenseAssignmentDto>();

    /// <summary>
    /// A list of the registered devices for this add-on
    /// </summary>
    public List<RegisteredDeviceDto> RegisteredDevices { get; set; } = [];
}
