/*
 * Immutable record carrying an application's name, bundle identifier and version.
 */
namespace DorneBex.Core;

public record AppIdentity(
        string AppName,
        string AppBundleId,
        string AppVersion)
    : IAppIdentity;
