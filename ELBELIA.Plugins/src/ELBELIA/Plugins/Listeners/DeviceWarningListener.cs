using ELBELIA.Devices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ELBELIA.Plugins.Listeners;

/// <summary>
/// Listens for DeviceWarning events.
/// </summary>
[Injectable(InjectAs.Singleton)]
public class DeviceWarningListener : IDisposable
{
	#region Fields

	private readonly List<IDevicePluginProviderFacade> _proxies = new();

	#endregion

	#region Constructors

	/// <summary>
	/// Initializes a new instance of the <see cref="DeviceWarningListener"/> class.
	/// </summary>
	/// <param name="pluginAccessor">The plugin accessor.</param>
	/// <exception cref="ArgumentNullException"><paramref name="pluginAccessor"/> is <c>null</c>.</exception>
	public DeviceWarningListener(IPluginAccessor pluginAccessor)
	{
		_ = pluginAccessor ??
			throw new ArgumentNullException(nameof(pluginAccessor));

		// Attach facades
		this.AttachFacade(pluginAccessor.Plugins.PlotCollectors);
		this.AttachFacade(pluginAccessor.Plugins.PlotCollectorAttachments);
		this.AttachFacade(pluginAccessor.Plugins.StandaloneDevices);
		this.AttachFacade(pluginAccessor.Plugins.ObservationWedges);
	}

	#endregion

	#region Methods

	#region IDisposable Implementation

	/// <summary>
	/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
	/// </summary>
	/// <filterpriority>2</filterpriority>
	public void Dispose()
	{
		foreach(IDevicePluginProviderFacade facade in _proxies)
		{
			facade.WarningOccurred -= OnDeviceWarningOccurred;
		}
	}

	#endregion

	#endregion

	#region Other Members

	private static NotificationSeverity GetNotificationSeverity(
		Severity severity)
	{
		// Severities without a mapping are shown as warnings, the same as Warning.
		return severity switch
		{
			Severity.Error => NotificationSeverity.Error,
			Severity.Informational => NotificationSeverity.Normal,
			Severity.Warning => NotificationSeverity.Warning,
			_ => NotificationSeverity.Warning,
		};
	}

	/// <summary>
	/// The handler is static, so detaching it in Dispose depends only on the facade list and not on
	/// this instance.
	/// </summary>
	private static void OnDeviceWarningOccurred(
		object sender,
		WarningEventArgs e)
	{
		// When the sender is not an IDevice, the name is empty and the default caption is
		// formatted with an empty name.
		string deviceName =
			sender is IDevice device ? device.Name : string.Empty;

		ToastNotificationPost.Send(
			e.Message,
			e.Caption ?? string.Format(CultureInfo.CurrentCulture,
				Alta.Properties.Resource.WarningPanelViewModel_DeviceWarningOccurred_Warning_received_from___0_,
				deviceName),
			GetNotificationSeverity(e.Severity),
			null);
	}

	/// <summary>
	/// Attaches the specified facade.
	/// </summary>
	/// <param name="facade">The facade.</param>
	public void AttachFacade(IDevicePluginProviderFacade facade)
	{
		if(facade is null)
		{
			throw new ArgumentNullException(nameof(facade));
		}

		facade.WarningOccurred += OnDeviceWarningOccurred;
		_proxies.Add(facade);
	}

	#endregion Other Members
}
