using System.Reflection;

namespace ELBELIA.Devices.HSeriesGG.Tests;

/// <summary>
/// Test stand-in for an interface: each call runs the handler given for its member name; any
/// other call does nothing and returns a default (a completed task for asynchronous members).
/// </summary>
public class StandIn : DispatchProxy
{
    private Dictionary<string, Func<object?[], object?>> _handlers = [];

    public static T Create<T>(Dictionary<string, Func<object?[], object?>> handlers) where T : class
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy)._handlers = handlers;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (_handlers.TryGetValue(method!.Name, out var handler))
        {
            return handler(args ?? []);
        }

        var type = method.ReturnType;
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type == typeof(ValueTask)) return default(ValueTask);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GenericTypeArguments[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }

        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
