/*
 * Describes an issued API token: key ID, prefix, environment, label, scopes, owning subscription
 * add-on, creator and creation time, plus nullable last-use and revocation times. Unlike
 * CreateApiTokenResponse it has no Token property.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class ApiTokenDto
{
    public required string KeyId { get; set; }
    public required string Prefix { get; set; }
    public required string Env { get; set; }
    public required string Label { get; set; }
    public required string[] Scopes { get; set; }
    public required string SubscriptionAddOnId { get; set; }
    public required string CreatedByEmail { get; set; }
    public required DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}
