/*
 * Describes one device registered under a user account, including when its refresh token was last
 * used.
 */
using System;

namespace DorneBex.Licensing.Model;

public class DeviceDetails
{
	public string Id { get; }

	public string Name { get; }

	public string Platform { get; }

	public string Type { get; }

	public string UserAccountId { get; }

	public DateTime RefreshTokenLastUsed { get; }

	/// <summary>
	/// The parameter order (id, userAccountId, name, ...) differs from the property order, so
	/// positional callers must pass the account id second.
	/// </summary>
	public DeviceDetails(string id, string userAccountId, string name, string platform, string type, DateTime refreshTokenLastUsed)
	{
		Id = id;
		Name = name;
		Platform = platform;
		Type = type;
		UserAccountId = userAccountId;
		RefreshTokenLastUsed = refreshTokenLastUsed;
	}
}
