/*
 * Keeps two device properties' values in step by listening for ValueReceived. Values received by
 * the source are copied to the target, and in TwoWay mode values received by the target are copied
 * back as well. Disposing detaches the handlers.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties;

public class DevicePropertySync : IDisposable
{
    public DevicePropertySync(DeviceProperty targetProperty, DeviceProperty sourceProperty, DevicePropertySyncMode syncMode)
    {
        if (targetProperty == null)
        {
            throw new ArgumentNullException(nameof(targetProperty));
        }

        if (sourceProperty == null)
        {
            throw new ArgumentNullException(nameof(sourceProperty));
        }

        TargetProperty = targetProperty;
        SourceProperty = sourceProperty;
        SyncMode = syncMode;

        sourceProperty.ValueReceived += this.WhenValueIsReceived;

        if (SyncMode == DevicePropertySyncMode.TwoWay)
        {
            targetProperty.ValueReceived += this.WhenValueIsReceived;
        }
    }

    public DeviceProperty SourceProperty { get; }
    public DevicePropertySyncMode SyncMode { get; }
    public DeviceProperty TargetProperty { get; }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Detaches with the same TwoWay check the constructor used, so the unsubscribe matches the
        // subscribe.
        SourceProperty.ValueReceived -= this.WhenValueIsReceived;

        if (SyncMode == DevicePropertySyncMode.TwoWay)
        {
            TargetProperty.ValueReceived -= this.WhenValueIsReceived;
        }
    }

    private void WhenValueIsReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        // A value is copied only when it differs from the other side's current value. This stops a
        // TwoWay pair from echoing an equal value back and forth.
        if (sender == TargetProperty && !Equals(e.Value, SourceProperty.Value))
        {
            SourceProperty.SetValue(e.Value);
        }
        else if (sender == SourceProperty && !Equals(e.Value, TargetProperty.Value))
        {
            TargetProperty.SetValue(e.Value);
        }
    }
}
