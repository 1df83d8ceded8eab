/*
 * Request to create an API token for a subscription add-on, with a label of at most 100
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class CreateApiTokenRequest
{
    [Required]
    public required string SubscriptionAddOnId { get; set; }

    [Required]
    [MaxLength(100)]
    public required string Label { get; set; }
}
