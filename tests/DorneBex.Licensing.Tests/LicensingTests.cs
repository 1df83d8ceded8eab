/*
 * Tests how the licensing client refuses licences it cannot confirm. The offline tests point the
 * client at an address where nothing listens and give it only untrusted or missing tokens. The
 * flow tests run against RefusingLicenceServer, which lists assignments but refuses to activate or
 * refresh them. The sign-out test checks that logging out removes the user's entry from the
 * identity client's token cache.
 */
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Properties;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Utils;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DorneBex.Licensing.Tests;

public class OfflineTokenCheckTests
{
    // Nothing listens on a freshly freed port, so every call to the licensing API fails: the device is offline.
    private static string OfflineUrl() => $"http://127.0.0.1:{RefusingLicenceServer.FreePort()}";

    [Fact]
    public async Task TokenSignedWithAnUntrustedKeyIsRefusedAndDropped()
    {
        using var client = new LicensingClient(OfflineUrl());
        // The client now holds a key to check signatures with, but not the key that signed the
        // token.
        await client.Repository.UpdateLicenseTokenPublicKeys(UntrustedTokens.OtherPublicKeys());
        var token = UntrustedTokens.Expired("la-1");
        await client.SignedInWithAssignmentAsync(token);

        // These checks expect local validation to fail, no licence to count as validly selected,
        // and the refused token to have been removed from the stored assignment.
        Assert.False(await client.AccountManager.ValidateTokenLocallyAsync(token, NullLogger.Instance));
        Assert.False(await client.AccountManager.PrimaryLicenseManager.CurrentUserHasValidLicenseSelectedAsync());
        Assert.Null((await client.AccountManager.RefreshActiveUserAccount()).LicenseAssignments.Single().LicenseToken);
    }

    /// <summary>
    /// The first run caches an expired untrusted token; the second stores no token at all.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LicensedTokenIsRefusedOfflineWhenExpiredOrNotCached(bool expiredTokenCached)
    {
        using var client = new LicensingClient(OfflineUrl());
        await client.SignedInWithAssignmentAsync(expiredTokenCached ? UntrustedTokens.Expired("la-1") : null);

        // With no server and no usable token, asking for a licensed token throws instead of
        // returning one.
        await Assert.ThrowsAsync<AuthorizationTokenNotAvailableException>(() => client.TokenProvider(TargetProduct.Alta).GetLicensedToken());
        // In both runs, afterwards no token remains on the assignment.
        Assert.Null((await client.AccountManager.RefreshActiveUserAccount()).LicenseAssignments.Single().LicenseToken);
    }

    [Fact]
    public async Task LocalValidAssignmentsHoldValidTrialAndPerpetualButNotExpired()
    {
        using var client = new LicensingClient(OfflineUrl());
        var account = (await client.SignIn.AuthenticateInteractiveAsync()).Account;
        var now = DateTime.UtcNow;
        // Four assignments: "valid" expires in 30 days; "trial" expires in 30 days with its trial
        // ending in 7; "perpetual" expired yesterday but is in the PerpetualNoSeats state; and
        // "expired" is an Active assignment that expired yesterday.
        account = await client.Repository.AddOrUpdateLicenseAssignmentsPerTargetProductAsync(account,
        [
            LicensingClient.Assignment("valid", TargetProduct.Alta, now.AddDays(30)),
            LicensingClient.Assignment("trial", TargetProduct.Alta, now.AddDays(30), trialEndsAt: now.AddDays(7)),
            LicensingClient.Assignment("perpetual", TargetProduct.Alta, now.AddDays(-1), SubscriptionState.PerpetualNoSeats),
            LicensingClient.Assignment("expired", TargetProduct.Alta, now.AddDays(-1)),
        ], TargetProduct.Alta);

        var local = await client.AccountManager.PrimaryLicenseManager.GetLocalValidLicenseAssignments(account);

        // Assert.Equal compares the sequences element by element, so the kept assignments must
        // also stay in the order they were stored.
        Assert.Equal(["valid", "trial", "perpetual"], local.Select(la => la.LicenseAssignmentId));
    }
}

public class LicenseFlowTests
{
    [Fact]
    public async Task SignInEndsUnlicensedWhenTheLicenceServerRefuses()
    {
        // The server lists one active assignment, so sign-in has a licence to select. Activating
        // it then gets a 403.
        var listed = new[] { LicensingClient.Assignment("la-1", TargetProduct.Alta, DateTime.UtcNow.AddDays(30)) }.Serialize()!;
        using var server = new RefusingLicenceServer(listed);
        using var client = new LicensingClient(server.Url);
        var trials = new TrialManager(client.SignIn, client.Service, client.AccountManager, NullLogger<TrialManager>.Instance);
        // The notification checked below is a LicenseFlowManager resource, so the flow manager has
        // to exist during sign-in even though the test never calls it.
        using var flow = new LicenseFlowManager(client.AccountManager, trials, client.Notifications, NullLogger<LicenseFlowManager>.Instance, client.Settings, client.Machine);

        // The refused activation ends sign-in with an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.AccountManager.AuthenticateUserAsync());

        // The client did try to create a licence, showed that activation failed, signed out
        // exactly once, and was left with no valid licence and no Desktop access.
        Assert.Contains("POST /api/licensing/create-license", server.Requests);
        Assert.Contains(Resources.LicenseFlowManager_CouldNotActivateSelectedLicense, client.Notifications.Shown);
        Assert.Equal(1, client.SignIn.Logouts);
        Assert.False(await client.AccountManager.PrimaryLicenseManager.CurrentUserHasValidLicenseSelectedAsync());
        Assert.False(await client.AccountManager.ActiveUserHasAccessTo(LicenseScope.Desktop));
    }

    [Fact]
    public async Task RefusedTokenRefreshIsReportedAsAnInvalidSubscription()
    {
        using var server = new RefusingLicenceServer();
        using var client = new LicensingClient(server.Url);
        // The stored assignment carries no token.
        await client.SignedInWithAssignmentAsync(null);

        // A 403 on token refresh must surface as InvalidSubscriptionException rather than as an
        // HTTP error.
        await Assert.ThrowsAsync<InvalidSubscriptionException>(() =>
            client.Service.RefreshLicenseTokenAsync(client.AccountManager.ActiveAccount, UntrustedTokens.Expired("la-1"), null));
        Assert.Contains("POST /api/licensing/refresh-license-limited", server.Requests);
    }
}

public class SignOutTests
{
    [Fact]
    public async Task LogoutRemovesTheUsersAccountFromTheTokenCache()
    {
        // Nothing listens at this address; logging out needs no network.
        using var client = new LicensingClient($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}");
        var account = (await client.SignIn.AuthenticateInteractiveAsync()).Account;
        // The cached entry's object id is the user id followed by the settings' user flow,
        // B2C_1_SignIn, in lower case, so its full identifier is "user-1-b2c_1_signin.tenant-1".
        var cache = new StandInTokenCache(new StandInTokenCache.Account(StandInSignIn.UserId + "-b2c_1_signin", "tenant-1"));
        var service = new AzureAdB2CService(cache, client.Settings, client.Repository, NullLogger<AzureAdB2CService>.Instance);

        await service.LogoutUserAsync(account);

        // The cache is empty only if the sign-in service found and removed that entry, even though
        // its identifier differs from the stored user id.
        Assert.Empty(cache.Accounts);
    }
}
