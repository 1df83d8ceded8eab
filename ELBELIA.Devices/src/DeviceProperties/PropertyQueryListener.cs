/*
 * Waits until each property in a list has either received a value or reported a query error.
 * Handlers are attached at construction. Each answer removes its property from the list and
 * detaches that property's handlers, and an empty list sets the handle that releases Wait.
 */
using System.Collections.Generic;

namespace ELBELIA.Devices.DeviceProperties;

internal sealed class PropertyQueryListener : IDisposable
{
    private readonly object _gate = new();
    private readonly IList<IDeviceProperty> _properties;
    private readonly ManualResetEvent _waitHandle = new(false);


    public PropertyQueryListener(IList<IDeviceProperty> properties)
    {
        // The caller's list is used directly rather than copied, so it shrinks as answers arrive.
        _properties = properties ?? throw new ArgumentNullException(nameof(properties));
        foreach (var property in properties)
        {
            property.ValueReceived += WhenValueIsReceived;
            property.QueryError += WhenQueryErrorOccurs;
        }
    }

    public void Dispose()
    {
        // Only properties that have not yet answered are still in the list, so only their handlers
        // remain to detach.
        foreach (var property in _properties)
        {
            property.ValueReceived -= WhenValueIsReceived;
            property.QueryError -= WhenQueryErrorOccurs;
        }
    }

    public void Wait(int timeout)
    {
        // Blocks for at most timeout milliseconds; with an empty list no event ever sets the
        // handle, so the full timeout elapses.
        _waitHandle.WaitOne(timeout);
    }

    private void WhenQueryErrorOccurs(object sender, ExceptionEventArgs e)
    {
        if (sender is not IDeviceProperty property) return;
        lock (_gate)
        {
            if (_properties.Contains(property))
            {
                _properties.Remove(property);
                property.QueryError -= WhenQueryErrorOccurs;
                property.ValueReceived -= WhenValueIsReceived;
            }

            if (_properties.Count == 0)
            {
                _waitHandle.Set();
            }
        }
    }

    private void WhenValueIsReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        if (sender is not IDeviceProperty property) return;
        lock (_gate)
        {
            if (_properties.Contains(property))
            {
                // As on the error path, the handlers are detached here.
                _properties.Remove(property);
                property.QueryError -= WhenQueryErrorOccurs;
                property.ValueReceived -= WhenValueIsReceived;
            }

            if (_properties.Count == 0)
            {
                _waitHandle.Set();
            }
        }
    }
}
