/*
 * Carries a raw API token string for introspection.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class IntrospectApiTokenRequest
{
    [Required]
    public required string Token { get; set; }
}
