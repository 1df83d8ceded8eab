namespace DorneBex.WebApi.Shared.Models.Enums;

/// <summary>
/// The state of a subscription as reported by the licensing API.
/// </summary>
public enum SubscriptionState
{
    Active,
    Canceled,
    Subscribed,
    Perpetual,
    PerpetualNoSeats
}
