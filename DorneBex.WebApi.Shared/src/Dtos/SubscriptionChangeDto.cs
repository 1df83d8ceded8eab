/*
 * Request data naming a subscription, organization account code and purchase license group, with a
 * quantity and an add-change flag.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class SubscriptionChangeDto
{
    public string? SubscriptionId { get; set; }
    public string? OrganizationAccountCode { get; set; }
    public string? PurchaseLicenseGroupId { get; set; }
    public bool IsAddChangeAction { get; set; }
    public int Quantity { get; set; }
}
