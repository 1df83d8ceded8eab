/*
 * Registers a single AccountRepository whose storage sits under the current user's special
 * directory, and resolves IAccountRepository to that same instance. The licensing API URL picks a
 * subfolder, so accounts for development or staging servers are kept apart from the others.
 */
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace ELBELIA.Alta.Licensing
{
    [InjectableComposition]
    internal static class MirusAccountRepositoryComposition
    {
        public static void Compose(IServiceCollection collection)
        {
            collection.AddSingleton<AccountRepository>(s =>
                {
                    var paths = s.GetRequiredService<MirusPaths>();
                    var options = s.GetRequiredService<IOptions<LicensingSettings>>();
                    var loggerFactory = s.GetRequiredService<ILoggerFactory>();

                    DirectoryPath userDirectory = paths.GetSpecialPath(MirusPaths.SpecialPath.User);

                    // These are case-insensitive substring tests run in order: a URL containing
                    // "dev.licensing" uses the "dev" subfolder, one containing "staging.licensing"
                    // uses "staging", and any other URL uses the user directory itself.
                    if (options.Value.LicensingApiUrl.Contains("dev.licensing", StringComparison.OrdinalIgnoreCase))
                    {
                        userDirectory = userDirectory.Combine("dev");
                    }
                    else if (options.Value.LicensingApiUrl.Contains("staging.licensing", StringComparison.OrdinalIgnoreCase))
                    {
                        userDirectory = userDirectory.Combine("staging");
                    }
                
                    return new AccountRepository((string)userDirectory, loggerFactory.CreateLogger<AccountRepository>());
                });

            collection.AddSingleton<IAccountRepository>(s => s.GetRequiredService<AccountRepository>());
        }
    }
}
