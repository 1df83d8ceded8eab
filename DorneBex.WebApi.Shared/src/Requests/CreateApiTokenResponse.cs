/*
 * Result of creating an API token. Unlike ApiTokenDto it includes the Token value, alongside the
 * key, scope and creation fields.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class CreateApiTokenResponse
{
    public required string Token { get; set; }
    public required string KeyId { get; set; }
    public required string Prefix { get; set; }
    public required string Env { get; set; }
    public required string Label { get; set; }
    public required string[] Scopes { get; set; }
    public required string SubscriptionAddOnId { get; set; }
    public required DateTime CreatedAt { get; set; }
}
