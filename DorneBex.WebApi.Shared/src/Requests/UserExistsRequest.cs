/*
 * Carries the email to check for an existing user; it must be present and well-formed.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class UserExistsRequest
{
    [Required]
    [EmailAddress]
    public string UserEmail { get; set; } = default!;
}
