/*
 * Describes the outcome of a subscription change: the affected add-ons with per-tier pricing,
 * billing details with address and payment method, charge and credit invoices, the subscription id
 * and when the change activates. Almost every member is nullable, so parts missing from a response
 * stay null.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class SubscriptionChangeResponseDto
{
    public List<AddOnDto>? AddOns { get; set; }
    public BillingInfoDto? BillingInfo { get; set; }
    public ChargeInvoiceDto? ChargeInvoice { get; set; }
    public CreditInvoiceDto? CreditInvoice { get; set; }
    public string? SubscriptionId { get; set; }
    public DateTime? ActivateAt { get; set; }
}

public class CreditPaymentDto
{
    public string? Action { get; set; }
    public decimal? Amount { get; set; }
}

public class AddOnDto
{
    public string? Id { get; set; }
    /// <summary>
    /// Starts as an empty list, so Tiers is empty rather than null when a response omits it.
    /// </summary>
    public List<TierDto> Tiers { get; set; } = [];
    public int? Quantity { get; set; }
    public decimal? UnitAmount { get; set; }
}

public class TierDto
{
    public decimal? UnitAmount { get; set; }
    public int? EndingQuantity { get; set; }
}

public class BillingInfoDto
{
    public string? BillTo { get; set; }
    public AddressDto? Address { get; set; }
    public PaymentMethodDto? PaymentMethod { get; set; }
}

public class AddressDto
{
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }
    public string? PostalCode { get; set; }
    public string? Region { get; set; }
    public string? Street1 { get; set; }
    public string? Street2 { get; set; }
}

public class PaymentMethodDto
{
    public string? AccountType { get; set; }
    public string? CardType { get; set; }
    public string? LastFour { get; set; }
    public string? NameOnAccount { get; set; }
    /// <summary>
    /// Expiration is kept as a string rather than a date, so its format is whatever the sender
    /// supplies.
    /// </summary>
    public string? Expiration { get; set; }
    public string? RoutingNumberBank { get; set; }
}
