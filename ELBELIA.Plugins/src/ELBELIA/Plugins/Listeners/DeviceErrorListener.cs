/*
 * Subscribes to the ErrorOccurred event of four plugin facades and, for each device error that no
 * plugin has already decided, asks the user how to proceed and writes the answer into the event
 * args as Abort, Retry or Ignore. The handler blocks the thread that raised the event until a
 * choice is made, so the raiser reads the flags only after the user has answered. When the error
 * allows neither retry nor abort, it posts a plain error and marks it ignored without waiting.
 * Dispose unsubscribes from every facade in the list, including any added later through
 * AttachFacade.
 */
using AsyncAwaitBestPractices;
using ELBELIA.Devices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELBELIA.Plugins.Listeners;

/// <summary>
/// Listens for DeviceError events.
/// </summary>
[Injectable(InjectAs.Singleton)]
public class DeviceErrorListener : IDisposable
{
	#region Fields

	/// <summary>
	/// Holds each attached facade so Dispose can detach the handler; attaching the same facade
	/// twice adds two entries and two subscriptions, and Dispose removes both.
	/// </summary>
	private readonly List<IDevicePluginProviderFacade> _proxies = new();

	#endregion

	#region Constructors

	/// <summary>
	/// Initializes a new instance of the <see cref="DeviceErrorListener"/> class.
	/// </summary>
	/// <param name="pluginAccessor">The plugin accessor.</param>
	/// <exception cref="ArgumentNullException"><paramref name="pluginAccessor"/> is <c>null</c>.</exception>
	public DeviceErrorListener(IPluginAccessor pluginAccessor)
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
			facade.ErrorOccurred -= OnDeviceErrorOccurred;
		}
	}

	#endregion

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

		facade.ErrorOccurred += OnDeviceErrorOccurred;
		_proxies.Add(facade);
	}

	#endregion

	#region Other Members

	private void OnDeviceErrorOccurred(object sender, ELBELIA.Devices.ErrorEventArgs e)
	{
		// Errors from a disposed Device are dropped with every flag left false.
		if(sender is Device device && device.IsDisposed)
		{
			return;
		}

		// Do nothing if a plugin has handled the request
		if(e.Ignore || e.Retry || e.Abort)
		{
			return;
		}

		using ManualResetEventSlim decisionComplete = new(false);

		BlockingUserNotification notification;

		// The buttons come from CanRetry and CanAbort: both true gives Abort, Retry, Ignore; retry
		// only gives Retry, Ignore; abort only gives Ignore, Abort.
		if(e.CanRetry)
		{
			if(e.CanAbort)
			{
				notification = new(
					e.Message,
					e.Caption ?? Properties.Resources.DeviceErrorOccurredErrorMessage,
					e.IsWarning ? NotificationSeverity.Warning : NotificationSeverity.Error);

				// Each action sets one flag and then signals decisionComplete, so the flag is
				// written before the wait below returns.
				notification.SetUserActions(
					NotificationAction.ForAction(
						() =>
						{
							e.Abort = true;
							decisionComplete.Set();
						},
						e.AbortText ?? Properties.Resources.Abort),
					NotificationAction.ForAction(
						() =>
						{
							e.Retry = true;
							decisionComplete.Set();
						},
						e.RetryText ?? Properties.Resources.Retry),
					NotificationAction.ForAction(
						() =>
						{
							e.Ignore = true;
							decisionComplete.Set();
						},
						e.IgnoreText ?? Properties.Resources.Ignore));
			}
			else
			{
				notification = new(
					e.Message,
					e.Caption ?? Properties.Resources.DeviceErrorOccurredErrorMessage,
					e.IsWarning ? NotificationSeverity.Warning : NotificationSeverity.Error);

				notification.SetUserActions(
					NotificationAction.ForAction(
						() =>
						{
							e.Retry = true;
							decisionComplete.Set();
						},
						e.RetryText ?? Properties.Resources.Retry),
					NotificationAction.ForAction(
						() =>
						{
							e.Ignore = true;
							decisionComplete.Set();
						},
						e.IgnoreText ?? Properties.Resources.Ignore));
			}
		}
		else
		{
			if(e.CanAbort)
			{
				notification = new(
					e.Message,
					e.Caption ?? Properties.Resources.DeviceErrorOccurredErrorMessage,
					e.IsWarning ? NotificationSeverity.Warning : NotificationSeverity.Error);

				notification.SetUserActions(
					NotificationAction.ForAction(
						() =>
						{
							e.Ignore = true;
							decisionComplete.Set();
						},
						e.IgnoreText ?? Properties.Resources.Ignore),
					NotificationAction.ForAction(
						() =>
						{
							e.Abort = true;
							decisionComplete.Set();
						},
						e.AbortText ?? Properties.Resources.Abort));
			}
			else
			{
				// Neither option is allowed, so there is nothing to choose: the message is posted
				// and the error counts as ignored at once.
				ELBELIA.Alta.UserNotificationPost.SendError(e.Message, e.Caption ?? Properties.Resources.DeviceErrorOccurredErrorMessage);
				e.Ignore = true;
				return;
			}
		}

		// Show runs without being awaited, and the two waits hold this thread until the
		// notification finishes and an action signals; the waits must come before the method
		// returns, because the using block disposes decisionComplete on exit.
		notification.Show().SafeFireAndForget();
		notification.Wait();
		decisionComplete.Wait();
	}

	#endregion Other Members
}
