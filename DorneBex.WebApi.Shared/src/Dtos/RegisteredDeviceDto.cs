namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// All five strings are required, so a device cannot be built without being tied to a
/// UserAccountId.
/// </summary>
public class RegisteredDeviceDto
{
    /// <summary>
    /// id of the registered device. UUID as a string
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// name of the registered device
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// the platform being used. Android, Windows, iOS, etc.
    /// </summary>
    public required string Platform { get; set; }

    /// <summary>
    /// the type of device. Phone, laptop, desktop, tablet, etc.
    /// </summary>
    public required string Type { get; set; }

    /// <summary>
    /// The userAccountId of the account the registered device is associated with.
    /// </summary>
    public required string UserAccountId { get; set; }
}
