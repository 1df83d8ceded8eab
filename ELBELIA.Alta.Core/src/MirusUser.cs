using System.Security.Principal;

namespace ELBELIA.Alta;

/// <summary>
/// Represents a user with a name and an email address.
/// </summary>
/// <param name="Name">The name of the user.</param>
/// <param name="Email">The email address associated with the user.</param>
public record MirusUser( string Name, string Email );
