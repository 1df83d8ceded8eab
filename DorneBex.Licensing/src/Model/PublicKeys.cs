using System.Text.Json;

namespace DorneBex.Licensing.Model;

/// <summary>
/// The licensing API's JSON web key set (/.well-known/jwks.json); each key is kept as sent.
/// </summary>
public record PublicKeys(IReadOnlyList<JsonElement> Keys);
