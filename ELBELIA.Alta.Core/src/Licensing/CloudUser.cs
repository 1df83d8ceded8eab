namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Represents a user from the cloud service.
/// </summary>
public record CloudUser(string? DisplayName, string? Email);
