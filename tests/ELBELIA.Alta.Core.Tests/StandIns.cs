using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Core.Tests;

/// <summary>
/// Test stand-in for an interface: each call runs the handler given for its member name; any
/// other call does nothing and returns a default (a completed task for asynchronous members).
/// </summary>
public class StandIn : DispatchProxy
{
    /// <summary>
    /// Handlers are keyed by method name alone, so overloads share one handler and property getters
    /// are keyed by accessor names such as "get_Storage". Each handler receives the raw argument
    /// array.
    /// </summary>
    private Dictionary<string, Func<object?[], object?>> _handlers = [];

    public static T Create<T>(Dictionary<string, Func<object?[], object?>> handlers) where T : class
    {
        // DispatchProxy.Create makes the instance first, so the handlers are attached afterwards.
        // The cast through object is needed because T is not statically a StandIn.
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy)._handlers = handlers;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (_handlers.TryGetValue(method!.Name, out var handler))
        {
            // A null argument array is passed on as an empty one, so handlers never receive null.
            return handler(args ?? []);
        }

        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type == typeof(ValueTask)) return default(ValueTask);
        // For Task<T>, Task.FromResult<T> is called by reflection with default(T): a new
        // value-type instance or null.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GenericTypeArguments[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }

        // Any other return type gets a new value-type instance or null.
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// Map storage stand-in that keeps saved templates and plot data in memory.
/// </summary>
public sealed class MemoryMapStorage
{
    public Dictionary<string, Template> Templates { get; } = [];
    public List<(string Trait, object Value)> PlotData { get; } = [];
    public Dictionary<string, Trait> Traits { get; } = [];
    public List<Plot> Plots { get; } = [];
    public List<Identifier> Identifiers { get; } = [];
    public List<object> IdentifierData { get; } = [];
    public string? CurrentTemplateName { get; private set; }

    /// <summary>
    /// Each read of Storage creates a new proxy, but every proxy writes to this object's
    /// collections, so state persists across them. SavePlotData records the trait name from the key
    /// in argument 1 together with the value in argument 0. GetMapInfo always reports a 4 by 4 map.
    /// DoInTransaction runs its callback at once with CancellationToken.None and discards the
    /// callback's result.
    /// </summary>
    public IGeoMapStorage Storage => StandIn.Create<IGeoMapStorage>(new()
    {
        ["SaveTemplate"] = a => { var t = (Template)a[0]!; Templates[t.Name] = t; return Task.CompletedTask; },
        ["GetTemplate"] = a => Task.FromResult(Templates.GetValueOrDefault((string)a[0]!)!),
        ["SetCurrentTemplateName"] = a => { CurrentTemplateName = (string)a[0]!; return Task.CompletedTask; },
        ["GetCurrentTemplate"] = _ => Task.FromResult(CurrentTemplateName is null ? null! : Templates[CurrentTemplateName]),
        ["SaveTrait"] = a => { var t = (Trait)a[0]!; Traits[t.Name] = t; return Task.CompletedTask; },
        ["SavePlotData"] = a => { PlotData.Add((((TraitDataKey)a[1]!).TraitName, a[0]!)); return Task.CompletedTask; },
        ["SavePlot"] = a => { Plots.Add((Plot)a[0]!); return Task.CompletedTask; },
        ["SaveIdentifier"] = a => { Identifiers.Add((Identifier)a[0]!); return Task.CompletedTask; },
        ["SaveIdentifierData"] = a => { IdentifierData.Add(a[0]!); return Task.CompletedTask; },
        ["GetMapInfo"] = _ => Task.FromResult(new MapInfo("Field", new MapSize(4, 4), new PlotPosition(1, 1))),
        ["DoInTransaction"] = a => new ValueTask(((Func<CancellationToken, ValueTask<DorneBex.DataSync.TransactionCompletionBehavior>>)a[0]!)(CancellationToken.None).AsTask()),
    });

    public IMapStorageAccess Access
    {
        get
        {
            // Storage is read once, so get_Storage and get_CachedStorage return the same proxy.
            var storage = Storage;
            return StandIn.Create<IMapStorageAccess>(new()
            {
                ["get_Storage"] = _ => storage,
                ["get_CachedStorage"] = _ => storage,
                ["get_IsLoaded"] = _ => true,
            });
        }
    }
}

// Licence-server stand-in on 127.0.0.1: it is alive and lists the given assignments, and refuses everything else.
public sealed class RefusingLicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public RefusingLicenceServer(string assignmentsJson)
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The request loop runs in the background. Once Dispose closes the listener,
        // GetContextAsync throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                // Requests are routed by path only; the HTTP method is ignored. Any other path
                // gets 403 with the body "refused".
                var (status, body) = context.Request.Url!.AbsolutePath switch
                {
                    "/liveness" => (200, "Healthy"),
                    "/api/licensing/license-assignments" => (200, assignmentsJson),
                    _ => (403, "refused"),
                };
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}

// Sign-in service stand-in: signs the test user in without a network.
public sealed class StandInSignIn(IAccountRepository repository) : IAuthenticationService
{
    /// <summary>
    /// Every sign-in returns this one fixed token.
    /// </summary>
    private static readonly AzureAdToken Token = new("id-token", "access-token");

    public async Task<AuthenticatedUser> AuthenticateInteractiveAsync(UserAccount userAccount = null!)
    {
        // Interactive sign-in adds or updates a fixed test account and makes it active. Silent
        // sign-in re-reads the given account by id, and both logouts do nothing.
        var account = await repository.AddOrUpdateUserAccount("user-1", "Test", "User", ["user@example.test"]);
        return new AuthenticatedUser(await repository.SetActiveAccountAsync(account), Token);
    }

    public async Task<AuthenticatedUser> GetTokenSilentAsync(UserAccount userAccount, bool showSignInFlowWhenUiRequired = false) =>
        new(await repository.GetUserAccountByUserAccountIdAsync(userAccount.UserAccountId), Token);

    public Task LogoutUserAsync(UserAccount userAccount) => Task.CompletedTask;

    public Task LogoutAllUsersAsync() => Task.CompletedTask;
}
