using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior for a container which holds <see cref="DeviceProperty"/> members and uphold
/// the diagnostic enable/disable property behavior
/// </summary>
public interface IComponentContainer : ISettingsProvider, IInfoProvider, IDiagnosticsProvider, IDataSourcesProvider
{
    /// <summary>
    /// Gets the display name for this instance of the device
    /// </summary>
    string DisplayName { get; }

	/// <summary>
	/// Gets the property with the specified name
	/// </summary>
	DeviceProperty GetProperty(string propertyName);

	/// <summary>
	/// Gets the property for the prperty expression
	/// </summary>
	DeviceProperty GetProperty<T>(Expression<Func<T>> propertyExpression);

	/// <summary>
	/// Gets whether this device has the specified <see cref="IDataSourceProperty"/> instance
	/// </summary>
	bool HasDataSource(IDataSourceProperty dataSource);

	/// <summary>
	/// Gets whether this device has the specified <see cref="IDeviceProperty"/> instance
	/// </summary>
	bool HasInfo(IDeviceProperty property);

	/// <summary>
	/// Gets whether this device has the specified <see cref="IDeviceProperty"/> instance
	/// </summary>
	bool HasProperty(IDeviceProperty property);

	/// <summary>
	/// Gets whether this device has the <see cref="IDeviceSetting"/> instance
	/// </summary>
	bool HasSetting(IDeviceSetting setting);

	/// <summary>
	/// Overrides the metadata with the specified instance
	/// </summary>
	void OverrideMetadata(string propertyName, DevicePropertyMetadata metaData);

	/// <summary>
	/// Overrides the metadata with the specified instance
	/// </summary>
	void OverrideMetadata(string propertyName, DevicePropertyValueMetadata valueMetadata);

	/// <summary>
	/// Allows devices to register propeties with the container which are not registered with the static
	/// <see cref="DevicePropertyRegistry"/> field.
	/// </summary>
	DeviceProperty<T> RegisterDetachedProperty<T>(string propertyName, DevicePropertyMetadata propertyMetadata, DevicePropertyValueMetadata propertyValueMetadata);

	/// <summary>
	/// Registers a device property with the container
	/// </summary>
	T RegisterProperty<T>(T property) where T : DeviceProperty;

	/// <summary>
	/// Registers a device setting with the container
	/// </summary>
	void RegisterSetting(IDeviceSetting deviceProperty, DevicePropertyGrouping grouping);

	/// <summary>
	/// Raised when settings have changed within the context of the device
	/// </summary>
	event EventHandler<AsyncEventArgs> SettingsChanged;

	/// <summary>
	/// Attempts to set a property value
	/// </summary>
	void TrySetPropertyValue(string propertyName, object value);

    /// <summary>
    /// Attempts to set a property value
    /// </summary>
    void TrySetPropertyValue(string propertyName, object value, bool diagnostic);

    /// <summary>
    /// Attempts to set the property value.  Optionally will allow a coersion
    /// operation to occur first before setting the value.
    /// </summary>
    /// <remarks>
    /// Invalid values are not reference and will not be set
    /// </remarks>
    void TrySetPropertyValue(string propertyName, object value, bool coerce, bool diagnostic);

	/// <summary>
	/// Unregister's the property
	/// </summary>
	void UnregisterProperty(DeviceProperty property);

	/// <summary>
	/// Unregisters a device setting
	/// </summary>
	void UnregisterSetting(IDeviceSetting deviceProperty, params DevicePropertyGrouping[] groupings);

	/// <summary>
	/// Unregisters a device setting but does not fire a setting changed change if settings no longer exist as a result of setting being unregistered.
	/// </summary>
	void UnregisterSetting(IDeviceSetting deviceProperty, bool suppressSettingChangeEvent, params DevicePropertyGrouping[] groupings);

	/// <summary>
	/// Gets the classes which hold properties describing the device ID'd by this information
	/// </summary>
	IReadOnlyList<IDevicePropertyPoller> Pollers { get; }

	/// <summary>
	/// Asynchronously notifies the container layer that the host application wants to enable or disable the diagnostic interface
	/// </summary>
	void SetIsDiagnosticsEnabled(bool isEnabled);

	/// <summary>
	/// Indicates the diagnostics users-interface previously activated has been disabled
	/// </summary>
	void RaiseDiagnosticsDisabled();

	/// <summary>
	/// Indicates the diagnostics user-interface has been activated
	/// </summary>
	void RaiseDiagnosticsEnabled();

	/// <summary>
	/// Gets or sets the time the group will try to refresh (settings) properties before throwing a timeout
	/// </summary>
	int SettingsRefreshTimeout { get; set; }

	/// <summary>
	/// Gets or sets the the time the group will try to refresh (diagnostics) properties before throwing a timeout
	/// </summary>
	int DiagnosticsWaitTimeout { get; set; }
}
