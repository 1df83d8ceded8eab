/*
 * Immutable record pairing a user's identity and role with one project.
 */
namespace DorneBex.DataSync;

public record CloudProjectUser(string UserId, string ProjectId, string SubscriptionId, Role Role, string Email, string Name);
