/*
 * Exercises the RTK credential provider against two local HTTP listeners, the licence server from
 * the licensing tests and an RTK service defined here, and checks which requests reach each.
 * Credential requests without a usable RTK licence, or for latitude 91, are expected to fail
 * before the RTK service is asked. Refreshing a cached token is expected to call the licence
 * server's limited refresh endpoint and give null when refused. Availability lookups are expected
 * to work with a provider whose licensed token throws, sending the unlicensed token as a bearer
 * header and mapping the JSON reply onto the coverage fields.
 */
using System.Net;
using System.Text;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Tests;
using DorneBex.Licensing.Utils;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Rtk;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DorneBex.Gis.Rtk.Tests;

public class RtkCredentialTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CredentialsWithoutAnRtkLicenceFailBeforeTheServiceIsAsked(bool rtkAssignmentListed)
    {
        // The listing handed to the licence server holds either one RTK assignment expiring in 30
        // days or an empty JSON array.
        var listed = rtkAssignmentListed
            ? new[] { LicensingClient.Assignment("rtk-1", TargetProduct.JuniperRtk, DateTime.UtcNow.AddDays(30)) }.Serialize()!
            : "[]";
        using var licenceServer = new RefusingLicenceServer(listed);
        using var rtkService = new RtkServiceStandIn();
        using var client = new LicensingClient(licenceServer.Url);
        // Sign-in and the account refresh run against the licence server before the provider is
        // built.
        await client.SignIn.AuthenticateInteractiveAsync();
        await client.AccountManager.RefreshActiveUserAccount();
        var provider = rtkService.Provider(client.TokenProvider(TargetProduct.JuniperRtk), client);

        var request = new RTKServiceCredentialsRequest(45.5, -93.25);
        if (rtkAssignmentListed)
            await Assert.ThrowsAsync<LicenseNotSelectedException>(() => provider.GetCredentialsAsync(request));
        else
            await Assert.ThrowsAsync<NoLicenseAssignmentsException>(() => provider.GetCredentialsAsync(request));

        // Only the listed case is expected to try creating a licence on the server before failing;
        // in neither case does the RTK service see a request.
        Assert.Equal(rtkAssignmentListed, licenceServer.Requests.Contains("POST /api/licensing/create-license"));
        Assert.Empty(rtkService.Requests);
    }

    [Fact]
    public async Task RefreshAsksTheLicenceServiceAndGivesNullWhenItRefusesAValidCachedToken()
    {
        using var licenceServer = new RefusingLicenceServer();
        using var client = new LicensingClient(licenceServer.Url);
        // The client is put into a signed-in state holding a token from UntrustedTokens.Unexpired
        // for the RTK product.
        await client.SignedInWithAssignmentAsync(UntrustedTokens.Unexpired("la-1"), TargetProduct.JuniperRtk);
        var manager = new JuniperRtkLicenseManager(client.AccountManager, client.TokenProvider(TargetProduct.JuniperRtk), client.Notifications, NullLogger<JuniperRtkLicenseManager>.Instance);

        // Even with that token still unexpired, the refresh goes to the server, and the server's
        // refusal is expected to yield null rather than an exception.
        Assert.Null(await manager.RefreshLicenseToken());
        Assert.Contains("POST /api/licensing/refresh-license-limited", licenceServer.Requests);
    }

    [Fact]
    public async Task CredentialsForAnImpossibleLocationAreRefusedBeforeAnyLicenceCall()
    {
        using var licenceServer = new RefusingLicenceServer();
        using var rtkService = new RtkServiceStandIn();
        using var client = new LicensingClient(licenceServer.Url);
        var provider = rtkService.Provider(client.TokenProvider(TargetProduct.JuniperRtk), client);

        // Latitude 91 lies past the pole, and this test never signs in; neither listener may have
        // seen any request when the exception arrives.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetCredentialsAsync(new RTKServiceCredentialsRequest(91, 0)));
        Assert.Empty(licenceServer.Requests);
        Assert.Empty(rtkService.Requests);
    }

    [Fact]
    public async Task AvailabilityIsAskedWithTheBearerTokenAndItsCoverageRead()
    {
        using var rtkService = new RtkServiceStandIn(
            "{\"serviceLevel\":0,\"baseStationDistance\":12.5,\"serviceDatum\":{\"datum\":\"NAD83\",\"epoch\":\"2010.0\",\"realization\":\"2011\"}}");
        // The licensing client points at a free port where nothing listens, so the lookup is
        // expected to complete without any licence server.
        using var client = new LicensingClient($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}");
        var provider = rtkService.Provider(new UnlicensedTokenStandIn(), client);

        var coverage = await provider.GetServiceAvailabilityAsync(45.5, -93.25, includeDatumInformation: true);

        // Each record holds the method, the path with its query and the raw Authorization value;
        // the flag appears as True, the bool.ToString form.
        Assert.Equal("GET /availability?latitude=45.5&longitude=-93.25&includeDatumInformation=True Bearer unlicensed-token", Assert.Single(rtkService.Requests));
        // serviceLevel 0 is expected to read as NoService, and the localDatum missing from the
        // reply as null.
        Assert.Equal(RtkServiceLevel.NoService, coverage.ServiceLevel);
        Assert.Equal(12.5, coverage.BaseStationDistance);
        Assert.Equal("NAD83", coverage.ServiceDatum?.Datum);
        Assert.Null(coverage.LocalDatum);
    }

    // RTK correction service stand-in on 127.0.0.1: records each request with its bearer token and answers the given body.
    private sealed class RtkServiceStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();

        public RtkServiceStandIn(string body = "{}")
        {
            // HttpListener prefixes must end with a slash, hence the trailing slash on Url.
            Url = $"http://127.0.0.1:{RefusingLicenceServer.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs on a pool thread until Close stops the listener;
            // GetContextAsync then throws and the loop returns, so disposing ends it.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // The loop adds entries from a pool thread, hence the lock.
                    lock (Requests) Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} {context.Request.Headers["Authorization"]}");
                    // Every request gets the same body with the default 200 status, whatever its
                    // path.
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }
        public List<string> Requests { get; } = [];

        /// <summary>
        /// The HTTP client targets this listener, ReversingEncryption does the decrypting, and a
        /// new license manager wraps the given token provider.
        /// </summary>
        public JuniperRtkCredentialProvider Provider(IAuthorizationTokenProvider tokens, LicensingClient client) =>
            new(new HttpClient { BaseAddress = new Uri(Url) }, new ReversingEncryption(),
                new JuniperRtkLicenseManager(client.AccountManager, tokens, client.Notifications, NullLogger<JuniperRtkLicenseManager>.Instance),
                NullLogger.Instance);

        public void Dispose() => _listener.Close();
    }

    // Licensing token stand-in: hands out a fixed token that carries no licence.
    private sealed class UnlicensedTokenStandIn : IAuthorizationTokenProvider
    {
        public TargetProduct TargetProduct => TargetProduct.JuniperRtk;
        /// <summary>
        /// A licensed token is never available, so any path that asks for one throws; the best
        /// available token is the unlicensed one.
        /// </summary>
        public Task<string> GetLicensedToken(PollyRetryPolicyOptions options = default) => throw new InvalidOperationException("no licence");
        public Task<string> GetUnlicensedToken() => Task.FromResult("unlicensed-token");
        public Task<string> GetBestAvailableToken() => GetUnlicensedToken();
    }

    private sealed class ReversingEncryption : IEncryptionService
    {
        /// <summary>
        /// Reverses the characters, so decrypted values stay predictable in tests.
        /// </summary>
        public string Decrypt(string encrypted) => new(encrypted.Reverse().ToArray());
    }
}
