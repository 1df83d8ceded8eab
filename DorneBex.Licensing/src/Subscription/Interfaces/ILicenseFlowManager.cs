namespace DorneBex.Licensing.Subscription.Interfaces;

/// <summary>
/// Represents a manager that can run the full dependent license flow steps. For example - 
/// create an account if necessary, authenticate the user (with sign-in UI, if needed), 
/// and acquire and activate a license token if necessary.
/// Used in conjunction with the <see cref="AccountManager"/>, <see cref="LicenseAssignmentManager"/>, and <see cref="IAccountRepository"/>
/// to make up the different parts of the licensing subscription process.
/// </summary>
public interface ILicenseFlowManager
{
    /// <summary>
    /// Runs the dependent steps in order, since acquiring a license needs an authenticated account
    /// first.
    /// </summary>
    Task RunStartupFlowAsync();
}
