/*
 * Immutable request holding a user ID, refresh token and device name for refreshing a license
 * token.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class RefreshLicenseTokenRequest(string userId, string refreshToken, string deviceName)
{
    public string UserId { get; } = userId;
    public string RefreshToken { get; } = refreshToken;
    public string DeviceName { get; } = deviceName;
}
