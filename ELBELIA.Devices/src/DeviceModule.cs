/*
 * Base for device modules that tracks disposal with an interlocked flag and registers device
 * settings with no-op defaults. Dispose and DisposeAsync share one flag, so whichever runs first
 * does the cleanup and later calls of either return at once. Subclasses put their cleanup in
 * Dispose(bool) and DisposeAsyncCore.
 */
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices;

public abstract class DeviceModule(ILoggerFactory loggerFactory) : ComponentContainer(loggerFactory), IDeviceModule, IAsyncDisposable, IDisposable
{
    private int _disposed;

    /// <summary>
    /// CompareExchange with 1 and 1 never changes the flag; it only reads it atomically. The flag
    /// is set before cleanup starts, so this already reports true while cleanup runs.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;

    public abstract string ModuleName { get; }

    public virtual bool IsEnabled { get; protected set; }

    public async ValueTask DisposeAsync()
    {
        // Ensures the object is disposed once
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        await DisposeAsyncCore();
        // Called with false after DisposeAsyncCore, following the async dispose pattern, so
        // overrides should not repeat managed cleanup in this call.
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        // Ensures the object is disposed once
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    protected virtual ValueTask DisposeAsyncCore()
    {
        return ValueTask.CompletedTask;
    }

    protected DeviceSetting<T> RegisterSetting<T>([DisallowNull] string name, string? displayName = null, string? description = null, DevicePropertyGrouping? propertyGroup = null, Func<Task>? queryFunc = null, Func<Task>? storeFunc = null, bool advanced = false, DevicePropertyValueValidator? validator = null, IDevicePropertyValueFormatter? formatter = null, DevicePropertyUnits? units = null, T defaultValue = default)
    {
        displayName ??= name;

        var setting = new DeviceSetting<T>(name, displayName, description, propertyGroup, queryFunc, storeFunc, advanced, validator, formatter, units, defaultValue);

        // If there is no query method then set it to the NoOp method
        setting.QueryFunc ??= DeviceCommandResult.NoOp;

        // If there is no store method then set it to the NoOp method
        if (storeFunc is null)
            setting.SetStoreFunction(DeviceCommandResult.NoOp);

        return RegisterProperty(setting);
    }
}
