/*
 * Pairs a signed-in user's account with the Azure AD tokens issued for that sign-in.
 */
namespace DorneBex.Licensing.Model;

public record AuthenticatedUser(UserAccount Account, AzureAdToken Token);
