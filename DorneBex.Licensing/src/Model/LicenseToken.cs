using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Token;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace DorneBex.Licensing.Model;

/// <summary>
/// A license token issued by the licensing API: a signed JWT access token, the refresh token that
/// renews it and the assignment it licenses. Expiry, scopes, product and subscription end are read
/// from the access token's claims; the signature is checked against the API's public keys.
/// </summary>
public record LicenseToken(string AccessToken, string RefreshToken, string LicenseAssignmentId)
{
	private const string ScopeClaim = "scope";
	private const string TargetProductClaim = "targetProduct";
	private const string SubscriptionExpirationDateClaim = "subscriptionExpirationDate";
	private const string ApplicationSpecificDataClaim = "applicationSpecificData";

	/// <summary>
	/// This machine's clock when the token was received, in Unix seconds.
	/// </summary>
	public long? LocalUtcTime { get; init; }

	/// <summary>
	/// The access token's expiry (exp claim), or null when the token can't be read or has none.
	/// </summary>
	[JsonIgnore]
	public DateTime? Expiration => ReadToken() is { } jwt && jwt.Payload.Expiration.HasValue ? jwt.ValidTo : null;

	/// <summary>
	/// A token whose expiry is unknown counts as expired.
	/// </summary>
	[JsonIgnore]
	public bool IsExpired => Expiration is not { } expiration || DateTime.UtcNow >= expiration;

	[JsonIgnore]
	public TargetProduct TargetProduct =>
		Enum.TryParse<TargetProduct>(GetClaim(TargetProductClaim), true, out var product) ? product : TargetProduct.Unknown;

	/// <summary>
	/// The end of the subscription behind the license, from a Unix-seconds or ISO 8601 claim.
	/// </summary>
	[JsonIgnore]
	public DateTime? SubscriptionExpirationDate
	{
		get
		{
			var value = GetClaim(SubscriptionExpirationDateClaim);
			if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
				return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
			return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;
		}
	}

	/// <summary>
	/// Scopes come as one space-separated scope claim or as several scope claims.
	/// </summary>
	public bool HasScope(LicenseScope scope) =>
		ReadToken()?.Claims
			.Where(c => c.Type == ScopeClaim)
			.SelectMany(c => c.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			.Any(s => string.Equals(s, scope.ToString(), StringComparison.OrdinalIgnoreCase)) == true;

	/// <summary>
	/// Checks the expiry against the local clock and logs what it found.
	/// </summary>
	public bool CalculateIfExpired(ILogger logger)
	{
		var isExpired = IsExpired;
		if (isExpired)
		{
			logger.LogDebug("License token expired at {expiration} (now {now}, received at {received})", Expiration, DateTime.UtcNow, LocalUtcTime);
		}
		return isExpired;
	}

	/// <summary>
	/// Tells whether the token is expired, its subscription has ended, or it expires within the
	/// given number of minutes and should be refreshed.
	/// </summary>
	public LicenseTokenState WithinRefreshWindow(int refreshWindowInMinutes)
	{
		if (IsExpired)
			return LicenseTokenState.Expired;

		if (SubscriptionExpirationDate is { } subscriptionEnd && DateTime.UtcNow >= subscriptionEnd)
			return LicenseTokenState.SubscriptionExpired;

		return DateTime.UtcNow.AddMinutes(refreshWindowInMinutes) >= Expiration
			? LicenseTokenState.RefreshNeeded
			: LicenseTokenState.Valid;
	}

	/// <summary>
	/// Checks the token's signature against the cached public keys, without the network. The
	/// expiry is not part of this check: an expired token that is genuine is refreshed, not dropped.
	/// </summary>
	public bool IsValidLocallyAsync(PublicKeys? publicKeys, ILogger logger)
	{
		if (publicKeys?.Keys is not { Count: > 0 })
		{
			logger.LogWarning("No public keys available to validate the license token");
			return false;
		}

		try
		{
			var parameters = new TokenValidationParameters
			{
				IssuerSigningKeys = publicKeys.Keys.Select(key => new JsonWebKey(key.GetRawText())).ToList(),
				RequireSignedTokens = true,
				ValidateIssuerSigningKey = true,
				ValidateIssuer = false,
				ValidateAudience = false,
				ValidateLifetime = false,
			};
			new JwtSecurityTokenHandler().ValidateToken(AccessToken, parameters, out _);
			return true;
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "License token did not validate against the public keys");
			return false;
		}
	}

	/// <summary>
	/// Reads the application's own data carried in the token, or null when it has none.
	/// </summary>
	public T? GetApplicationSpecificData<T>() where T : ApplicationSpecificData
	{
		var json = GetClaim(ApplicationSpecificDataClaim);
		return string.IsNullOrEmpty(json)
			? null
			: JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
	}

	private string? GetClaim(string claimType) => ReadToken()?.Claims.FirstOrDefault(c => c.Type == claimType)?.Value;

	private JwtSecurityToken? ReadToken()
	{
		var handler = new JwtSecurityTokenHandler();
		return !string.IsNullOrWhiteSpace(AccessToken) && handler.CanReadToken(AccessToken) ? handler.ReadJwtToken(AccessToken) : null;
	}
}
