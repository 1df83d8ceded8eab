/*
 * Immutable value holding the Azure AD ID token and access token from one sign-in.
 */
namespace DorneBex.Licensing.Model;

public record AzureAdToken
{
	public AzureAdToken(string idToken, string accessToken)
	{
		IdToken = idToken;
		AccessToken = accessToken;
	}

	public string IdToken { get; }

	public string AccessToken { get; }
}
