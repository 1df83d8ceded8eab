using System.Reflection;
using DorneBex.Core.IO;

namespace ELBELIA.Alta.Storage.DataSync.Tests;

/// <summary>
/// A service that answers every call with nothing: null, a completed task of null, no-op events,
/// and another such service for a property of an interface type. It stands for the signed-out
/// account manager and the unused cloud project manager.
/// </summary>
public class Nothing : DispatchProxy
{
    public static T Of<T>() where T : class => (T)Of(typeof(T));

    private static object Of(Type type) =>
        typeof(DispatchProxy).GetMethod(nameof(Create), 2, Type.EmptyTypes)!.MakeGenericMethod(type, typeof(Nothing)).Invoke(null, null)!;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var type = method!.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null]);
        if (type.IsInterface && method.IsSpecialName) return Of(type);
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>
/// Keeps the program's folders under a test folder.
/// </summary>
internal sealed class TestPaths(string folder) : IMirusPathsProvider
{
    public MirusPaths Current { get; } = new(new DirectoryPath(Path.Combine(folder, "data")), new DirectoryPath(Path.Combine(folder, "user")), MirusPaths.MissingPathStrategy.AutoCreate);
    public MirusPaths PreviousVersion => Current;
}
