using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

/// <summary>
/// Converter that builds a <see cref="IProjectUser"/> stub either from a bare
/// id string or from a JSON object carrying id, name, email and role.
/// </summary>
internal sealed class ProjectUserIdConverter : JsonConverter
{
    /// <inheritdoc />
    public override bool CanConvert(Type objectType)
    {
        // Matches only the interface type itself, not ProjectUser or other implementations.
        return objectType == typeof(IProjectUser);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The converter is read-only.
    /// </remarks>
    public override bool CanWrite => false;

    /// <inheritdoc />
    /// <remarks>
    /// An explicit <c>null</c> wire value, an object with no <c>id</c> property,
    /// or any other token type all return <c>null</c>. Unrecognized tokens are
    /// skipped with <see cref="JsonReader.Skip"/>.
    /// </remarks>
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case JsonToken.String:
                return BuildStub(id: reader.Value as string);
            case JsonToken.StartObject:
                // Loading the whole object leaves the reader at its end, as the caller expects
                // after ReadJson.
                var obj = JObject.Load(reader);
                Role? role = null;
                string? roleToken = ValueOf(obj, "role");
                // Enum.TryParse also accepts numeric text. An unknown role leaves role null, which
                // becomes the default Role in the stub.
                if (roleToken != null && Enum.TryParse<Role>(roleToken, ignoreCase: true, out var parsedRole))
                {
                    role = parsedRole;
                }

                return BuildStub(
                    id: ValueOf(obj, "id"),
                    name: ValueOf(obj, "name"),
                    email: ValueOf(obj, "email"),
                    role: role);
            case JsonToken.Null:
                return null;
            default:
                // Skipping consumes the whole unexpected token, such as an array, so the reader
                // stays aligned with the next property.
                reader.Skip();
                return null;
        }
    }

    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException(
            $"{nameof(ProjectUserIdConverter)} is read-only; CanWrite is false.");
    }

    /// <summary>
    /// Returns the value of the camelCase property if present, otherwise the
    /// PascalCase variant. A JSON null value yields <c>null</c>.
    /// </summary>
    private static string? ValueOf(JObject obj, string camelCaseName)
    {
        // JObject lookups are case-sensitive, so only two spellings are tried: "email" and
        // "Email". The name must not be empty.
        JToken? token = obj[camelCaseName] ?? obj[Char.ToUpperInvariant(camelCaseName[0]) + camelCaseName[1..]];
        return token is { Type: not JTokenType.Null } ? token.Value<string>() : null;
    }

    /// <summary>
    /// Builds a <see cref="ProjectUser"/> stub from optional fields. Returns
    /// <c>null</c> when no id is supplied, since <see cref="IProjectUser.Id"/>
    /// is required and a stub without one is meaningless. A missing name or
    /// email becomes an empty string and a missing role its default value.
    /// </summary>
    private static IProjectUser? BuildStub(string? id, string? name = null, string? email = null, Role? role = null)
    {
        // An empty id counts the same as a missing one.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        return new ProjectUser(id!, name ?? string.Empty, email ?? string.Empty, role.GetValueOrDefault());
    }
}
