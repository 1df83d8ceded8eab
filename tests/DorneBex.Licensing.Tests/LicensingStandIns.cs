/*
 * Runs the real licensing client against local test doubles so licence tests need no sign-in
 * service and no real licence server. RefusingLicenceServer is a loopback HTTP server: it answers
 * the liveness and assignment-list paths and refuses every other path with 403. StandInSignIn
 * writes one fixed user into an AccountRepository and makes it active. LicensingClient builds the
 * repository, licence service and AccountManager over these doubles, as a program would.
 * UntrustedTokens signs JWTs with a key generated in-process, so no public key set the client
 * holds can verify them.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Tokens;

namespace DorneBex.Licensing.Tests;

// Licence-server stand-in on 127.0.0.1: it is alive and lists the given assignments, and refuses everything else.
public sealed class RefusingLicenceServer : IDisposable
{
    /// <summary>
    /// Started in the constructor and closed by Dispose; closing it is also what ends the accept
    /// loop.
    /// </summary>
    private readonly HttpListener _listener = new();

    /// <summary>
    /// The assignments JSON is sent back unchanged as the body for the assignment-list path, so the
    /// default "[]" lists no assignments.
    /// </summary>
    public RefusingLicenceServer(string assignmentsJson = "[]")
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs on the thread pool and its task is discarded, so the constructor
        // returns at once while the server keeps answering.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, the pending GetContextAsync throws and the
                // catch ends the loop. Checking IsListening alone would not wake a wait that is
                // already pending.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                // Locked because this loop adds entries while a test may be reading. Entries look
                // like "POST /api/licensing/create-license". AbsolutePath leaves out any query
                // string.
                lock (Requests) Requests.Add($"{context.Request.HttpMethod} {path}");
                // Only the path is matched, never the HTTP method. A GET or a POST to /liveness
                // both get 200 "Healthy", and a POST to /api/licensing/create-license falls to the
                // default and gets 403 "refused".
                var (status, body) = path switch
                {
                    "/liveness" => (200, "Healthy"),
                    "/api/licensing/license-assignments" => (200, assignmentsJson),
                    _ => (403, "refused"),
                };
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                // Closing the response sends it and releases the context, so the client's call
                // completes.
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    /// <summary>
    /// Holds every request in the order it arrived, so tests can check which endpoints the client
    /// tried.
    /// </summary>
    public List<string> Requests { get; } = [];
    public void Dispose() => _listener.Close();

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port. The port is read back and
    /// the probe is stopped so that the caller can bind it.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

// Sign-in service stand-in: signs the test user in without a network and remembers sign-outs.
public sealed class StandInSignIn(IAccountRepository repository) : IAuthenticationService
{
    /// <summary>
    /// The same id is used by LicensingClient.Assignment and by the "sub" claim of UntrustedTokens,
    /// so the account, its assignments and its tokens all name one user.
    /// </summary>
    public const string UserId = "user-1";
    /// <summary>
    /// Every sign-in returns this same fixed token pair.
    /// </summary>
    private static readonly AzureAdToken Token = new("id-token", "access-token");
    /// <summary>
    /// Counts only LogoutUserAsync calls; LogoutAllUsersAsync leaves it unchanged.
    /// </summary>
    public int Logouts { get; private set; }

    /// <summary>
    /// The userAccount argument is ignored. Each call adds or updates the fixed user, makes it the
    /// active account and returns the stored copy the repository hands back.
    /// </summary>
    public async Task<AuthenticatedUser> AuthenticateInteractiveAsync(UserAccount userAccount = null)
    {
        var account = await repository.AddOrUpdateUserAccount(UserId, "Test", "User", ["user@example.test"]);
        return new AuthenticatedUser(await repository.SetActiveAccountAsync(account), Token);
    }

    /// <summary>
    /// Reads the account back from the repository by its id, so the result includes any assignments
    /// or tokens stored since sign-in.
    /// </summary>
    public async Task<AuthenticatedUser> GetTokenSilentAsync(UserAccount userAccount, bool showSignInFlowWhenUiRequired = false) =>
        new(await repository.GetUserAccountByUserAccountIdAsync(userAccount.UserAccountId), Token);

    public Task LogoutUserAsync(UserAccount userAccount) { Logouts++; return Task.CompletedTask; }
    public Task LogoutAllUsersAsync() => Task.CompletedTask;
}

// Identity client stand-in holding a token cache of accounts; GetAccountAsync matches the full identifier, as the identity client does.
public sealed class StandInTokenCache(params IAccount[] accounts) : IAuthenticationClientApplication
{
    /// <summary>
    /// A copy of the constructor's array that RemoveAsync can shrink, so a test can check
    /// afterwards what is left in the cache.
    /// </summary>
    public List<IAccount> Accounts { get; } = [.. accounts];
    /// <summary>
    /// Token acquisition is not supported; only listing, looking up and removing cached accounts
    /// is.
    /// </summary>
    public Task<AuthenticationResult> AcquireTokenInteractive(string[] azureAdB2CScopes, string emailLoginHint = null) => throw new NotSupportedException();
    public Task<AuthenticationResult> AcquireTokenSilent(string[] azureAdB2CScopes, IAccount account) => throw new NotSupportedException();
    /// <summary>
    /// ToList returns a snapshot, so a later RemoveAsync does not change a list a caller is already
    /// enumerating.
    /// </summary>
    public Task<IEnumerable<IAccount>> GetAccountsAsync() => Task.FromResult<IEnumerable<IAccount>>(Accounts.ToList());
    /// <summary>
    /// Returns null when no account's full identifier matches, and SingleOrDefault throws if two
    /// accounts match. Example: Account("user-1-b2c_1_signin", "tenant-1") has the identifier
    /// "user-1-b2c_1_signin.tenant-1", so looking up the object id alone finds nothing.
    /// </summary>
    public Task<IAccount> GetAccountAsync(string identifier) => Task.FromResult(Accounts.SingleOrDefault(a => a.HomeAccountId.Identifier == identifier));
    public Task RemoveAsync(IAccount account) { Accounts.Remove(account); return Task.CompletedTask; }

    public sealed record Account(string ObjectId, string TenantId) : IAccount
    {
        public string Username => "user@example.test";
        public string Environment => "login.example.test";
        /// <summary>
        /// The full identifier is the object id and the tenant id joined by a dot.
        /// </summary>
        public AccountId HomeAccountId => new(ObjectId + "." + TenantId, ObjectId, TenantId);
    }
}

/// <summary>
/// Fixed settings in which only the licensing API address varies. Retry tries are 0, and trial
/// activation, perpetual licences and automatic licence selection are all off.
/// </summary>
public sealed class TestSettings(string url) : ILicensingSettings
{
    public string LicensingApiUrl => url;
    public string AzureAdB2CApplicationClientId => "client";
    public string AzureAdB2CAuthoritySignin => "B2C_1_SignIn";
    public string AzureAdB2CUserFlow => "B2C_1_SignIn";
    public string[] AzureAdB2CScopes => [];
    public string AzureAdB2CRedirectUri => "http://127.0.0.1";
    public int DefaultRetryPolicyNumberOfTries => 0;
    public int DefaultRetryPolicyRetryMultipleInMilliseconds => 10;
    public int TokenAutoRefreshWindowMaxInMinutes => 15;
    public int DefaultExceptionsAllowedBeforeBreaking => 50;
    public int DefaultDurationOfBreakInSecond => 1;
    public TargetProduct PrimaryProduct => TargetProduct.Alta;
    public TargetProduct[] SecondaryProducts => [TargetProduct.JuniperRtk];
    public bool AllowTrialActivation => false;
    public bool SupportsPerpetualLicenses => false;
    public bool AutoSelectBestLicense => false;
}

/// <summary>
/// Records what each notification shows: the message for toasts, the caption for alerts, and the
/// method name for the trial and account-menu calls. Device lists always answer false, and progress
/// returns a handle that does nothing.
/// </summary>
public sealed class RecordingNotifications : INotificationService
{
    public List<string> Shown { get; } = [];
    public Task ShowSuccessToast(string message) => Record(message);
    public Task ShowWarningToast(string message) => Record(message);
    public Task ShowErrorToast(string message) => Record(message);
    public Task ShowWarningAlert(string caption, string message) => Record(caption);
    public Task ShowSuccessAlert(string caption, string message) => Record(caption);
    public Task ShowWarningAlert(string caption, string message, string actionLabel, string actionLabel2, Func<Task> action1, Func<Task>? action2 = null, string? noOpLabel = null) => Record(caption);
    public Task ShowTrialActivation(TargetProduct targetProduct) => Record(nameof(ShowTrialActivation));
    public Task ShowUserAccountMenu() => Record(nameof(ShowUserAccountMenu));
    public Task<bool> ShowDeviceList(LicenseAssignment licenseAssignment) => Task.FromResult(false);
    public Task<bool> ShowDeviceList(IReadOnlyList<LicenseAssignment> licenseAssignments) => Task.FromResult(false);
    public Task<IProgressNotification> ShowProgress(string? progressStatus = null, bool isBlocking = true) => Task.FromResult<IProgressNotification>(new Progress());
    /// <summary>
    /// Locked so that calls arriving from different threads do not write to the list at the same
    /// time.
    /// </summary>
    private Task Record(string text) { lock (Shown) Shown.Add(text); return Task.CompletedTask; }
    private sealed class Progress : IProgressNotification
    {
        public void UpdateStatus(string status) { }
        public Task Hide() => Task.CompletedTask;
    }
}

/// <summary>
/// One object serves as machine-id provider, platform provider and analytics. Its ids are fixed,
/// the platform is the enum's default value, and analytics calls are dropped.
/// </summary>
public sealed class TestMachine : IMachineIdProvider, IApplicationPlatformProvider, IAnalytics
{
    public string GetMachineId() => "machine-1";
    public string GetUserName() => "tester";
    public string GetDeviceName() => "test-device";
    public ApplicationPlatform Platform => default;
    public void TrackEvent(string name, IDictionary<string, string> properties = null) { }
    public void UpdateActiveUser(string activeAccountUserAccountId, string activeAccountEmail) { }
}

/// <summary>
/// The licensing client wired as an application wires it, against the given licensing API address.
/// </summary>
public sealed class LicensingClient : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so Machine and Notifications already
    /// exist when they are passed to AccountManager. The account manager is built last because it
    /// takes every other part.
    /// </summary>
    public LicensingClient(string licensingApiUrl)
    {
        Settings = new TestSettings(licensingApiUrl);
        // A new temporary directory for each client keeps stored accounts from leaking between
        // tests; Dispose does not delete it.
        Repository = new AccountRepository(Directory.CreateTempSubdirectory().FullName, NullLogger<AccountRepository>.Instance);
        SignIn = new StandInSignIn(Repository);
        Service = new LicenseManagerService(new LicenseManagerServiceApi(new Uri(licensingApiUrl)), Settings, NullLogger<ILicenseManagerService>.Instance);
        // The same TestMachine instance fills two of the constructor's parameters.
        AccountManager = new AccountManager(SignIn, Service, Repository, NullLogger<AccountManager>.Instance, Machine, Machine, Notifications, Settings);
    }

    public TestSettings Settings { get; }
    public AccountRepository Repository { get; }
    public StandInSignIn SignIn { get; }
    public LicenseManagerService Service { get; }
    public AccountManager AccountManager { get; }
    public TestMachine Machine { get; } = new();
    public RecordingNotifications Notifications { get; } = new();

    /// <summary>
    /// Returns a new provider on each call, bound to the given product, over this client's account
    /// manager, sign-in and service.
    /// </summary>
    public AuthorizationTokenProvider TokenProvider(TargetProduct product) =>
        new(AccountManager, SignIn, Service, NullLoggerFactory.Instance, product);

    /// <summary>
    /// Stores the signed-in test user with one assignment, and the given token for it, as a previous session left them.
    /// </summary>
    public async Task<LicenseAssignment> SignedInWithAssignmentAsync(LicenseToken? token, TargetProduct product = TargetProduct.Alta)
    {
        // Signs in the fixed user, which becomes the active account.
        var account = (await SignIn.AuthenticateInteractiveAsync()).Account;
        // An Active assignment with id "la-1" that expires 30 days from now.
        var assignment = Assignment("la-1", product, DateTime.UtcNow.AddDays(30));
        // The repository returns the updated account, and that copy is kept so the token below is
        // stored against it.
        account = await Repository.AddOrUpdateLicenseAssignmentsPerTargetProductAsync(account, [assignment], product);
        // Passing null leaves the assignment without a token, which the missing-token tests rely
        // on.
        if (token != null)
            await Repository.AddOrUpdateLicenseTokenAsync(account, token);
        // The repository was written to directly, so the active account is refreshed afterwards to
        // bring what was stored into the account manager.
        await AccountManager.RefreshActiveUserAccount();
        return assignment;
    }

    /// <summary>
    /// Builds an assignment for the fixed user on subscription "sub-1", named "Licence " followed
    /// by its id. It takes the given expiration, state and optional trial end, and passes null! for
    /// two fields.
    /// </summary>
    public static LicenseAssignment Assignment(string id, TargetProduct product, DateTime expiration, SubscriptionState state = SubscriptionState.Active, DateTime? trialEndsAt = null) =>
        new(id, product, StandInSignIn.UserId, null!, null!, "Standard", 0, 1, "sub-1", "Plan", "Tier", "Licence " + id,
            expiration, trialEndsAt, state, "Owner", "owner@example.test", true, "Org", [], null);

    public void Dispose()
    {
        Service.Dispose();
        Repository.Dispose();
    }
}

/// <summary>
/// Tokens for the refusal tests: every one is signed with a key the client never trusts.
/// </summary>
public static class UntrustedTokens
{
    /// <summary>
    /// Created once per test process and never exported, so no public key set the client loads can
    /// contain it.
    /// </summary>
    private static readonly RSA SigningKey = RSA.Create(2048);

    /// <summary>
    /// Expired one hour ago; its not-before time is two hours ago.
    /// </summary>
    public static LicenseToken Expired(string licenseAssignmentId) => Signed(licenseAssignmentId, DateTime.UtcNow.AddHours(-1));

    /// <summary>
    /// A token valid for another hour, past the refresh window.
    /// </summary>
    public static LicenseToken Unexpired(string licenseAssignmentId) => Signed(licenseAssignmentId, DateTime.UtcNow.AddHours(1));

    /// <summary>
    /// Builds an RS256 JWT whose "sub" is the fixed user and whose "scope" is Desktop, valid for
    /// the hour that ends at expires. It is wrapped with a fixed refresh token and the given
    /// assignment id.
    /// </summary>
    private static LicenseToken Signed(string licenseAssignmentId, DateTime expires) =>
        new(new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                claims: [new Claim("sub", StandInSignIn.UserId), new Claim("scope", "Desktop")],
                notBefore: expires.AddHours(-1),
                expires: expires,
                signingCredentials: new SigningCredentials(new RsaSecurityKey(SigningKey), SecurityAlgorithms.RsaSha256))),
            "refresh-token", licenseAssignmentId);

    /// <summary>
    /// A public key set holding one other public key, so a signature check has a key to try.
    /// </summary>
    public static PublicKeys OtherPublicKeys()
    {
        // A second, throwaway key that is disposed on return; only its public parameters are
        // exported, because false is passed.
        using var other = RSA.Create(2048);
        var key = other.ExportParameters(false);
        // A JSON Web Key for the signature key with kid "other", holding the modulus and exponent
        // in base64url.
        var jwk = $"{{\"kty\":\"RSA\",\"use\":\"sig\",\"kid\":\"other\",\"n\":\"{Base64UrlEncoder.Encode(key.Modulus)}\",\"e\":\"{Base64UrlEncoder.Encode(key.Exponent)}\"}}";
        // The parsed element is the only key in the set.
        return new PublicKeys([System.Text.Json.JsonDocument.Parse(jwk).RootElement]);
    }
}
