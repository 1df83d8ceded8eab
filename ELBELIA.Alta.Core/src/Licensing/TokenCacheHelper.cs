/*
 * Keeps the MSAL token cache in a file encrypted for the current Windows user. Before each cache
 * access the file is decrypted and loaded; after an access that changed the cache, it is encrypted
 * and written back. Bind must run before the cache is used, so that the path and both callbacks
 * are set.
 */
using Microsoft.Identity.Client;
using System.Security.Cryptography;
using System.IO;
namespace ELBELIA.Alta.Licensing
{
    public static class TokenCacheHelper
    {
        /// <summary>
        /// Path to the token cache
        /// </summary>
        public static string CacheFilePath;

        private static readonly object FileLock = new object();

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // The lock keeps a read from overlapping a write of the same file within this process.
            lock (FileLock)
            {
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                        : null);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }
        internal static void Bind(ITokenCache tokenCache, string settingsDirectory)
        {
            // ??= keeps the first path that was set, so later Bind calls with another directory
            // still use the first file.
            CacheFilePath ??= Path.Combine(settingsDirectory, "tokencache.msalcache.bin");            
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
