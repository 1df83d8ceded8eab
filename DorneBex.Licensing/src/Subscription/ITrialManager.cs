/*
 * Declares async operations to start, activate and select a trial license for a user account and
 * target product, plus an event for completed trial activation.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription;

public interface ITrialManager
{
    event EventHandler<ActivateSubscriptionTrialEventArgs> ActivateSubscriptionTrialCompleted;

    Task StartTrialSubscriptionAsync(UserAccount userAccount, TargetProduct targetProduct);
    Task ActivateTrialSubscriptionAsync(UserAccount userAccount, TargetProduct targetProduct);
    Task SelectTrialLicense(UserAccount userAccount, TargetProduct targetProduct);
}

/// <summary>
/// Three-value enum whose first member, Failed, is the default zero value.
/// </summary>
public enum LogoutLevel
{
    Failed,
    RemoteAndLocal,
    LocalOnly
}
