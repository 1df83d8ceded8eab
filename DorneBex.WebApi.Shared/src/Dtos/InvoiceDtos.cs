namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// The invoice charged for a subscription change.
/// </summary>
public class ChargeInvoiceDto
{
}

/// <summary>
/// The invoice credited for a subscription change.
/// </summary>
public class CreditInvoiceDto
{
}
