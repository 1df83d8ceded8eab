/*
 * Request to assign a license to an email address from a chosen subscription add-on. Validation
 * messages are looked up in Resources by name. ReserveLicenseAndInviteUserRequest inherits both
 * rules.
 */
using System.ComponentModel.DataAnnotations;
using DorneBex.WebApi.Shared.Properties;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class AssignLicenseRequest()
{
    /// <summary>
    /// Required rejects null, empty or whitespace. EmailAddress then checks the format of a
    /// non-null value.
    /// </summary>
    [Required(
        ErrorMessageResourceName = nameof(Resources.AssignLicenseRequest_EmailAddressRequired),
        ErrorMessageResourceType = typeof(Resources)
    )]
    [EmailAddress(
        ErrorMessageResourceName = nameof(Resources.AssignLicenseRequest_InvalidEmailAddress),
        ErrorMessageResourceType = typeof(Resources)
    )]
    public string Email { get; set; } = default!;

    [Required(
        ErrorMessageResourceName = nameof(Resources.AssignLicenseRequest_LicenseSelectionRequired),
        ErrorMessageResourceType = typeof(Resources)
    )]
    public string SubscriptionAddOnId { get; set; } = default!;
}
