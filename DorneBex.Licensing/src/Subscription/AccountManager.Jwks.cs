using DorneBex.Licensing.Model;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Subscription;

public partial class AccountManager
{
	/// <inheritdoc />
	public async Task<PublicKeys?> UpdateJwksIfOnline()
	{
		// Null tells callers that no new keys were obtained: the device is offline or the fetch failed.
		if (!await IsOnline().ConfigureAwait(false)) return null;

		try
		{
			var publicKeys = await _licenseManagerService.FetchLicenseTokenPublicKeys().ConfigureAwait(false);
			await _accountRepository.UpdateLicenseTokenPublicKeys(publicKeys).ConfigureAwait(false);
			return publicKeys;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to update the license token public keys");
			return null;
		}
	}
}
