/*
 * Gives a device its child-module list and its public lifecycle of enabling, disabling and the
 * events raised around them. The Info, Settings, Diagnostics and DataSources getters merge the
 * device's own entries with those of its modules, and once the device is enabled only modules that
 * are themselves enabled are merged in. The timeout and diagnostic logger setters push the new
 * value down to the child modules. Enable raises Enabling, connects through EnableDevice,
 * refreshes and overrides settings, then starts diagnostics and raises Enabled. Disable raises
 * Disabling, which can cancel it, then stops diagnostics before calling DisableDevice. The module
 * list is an immutable list swapped atomically, so each getter works on a fixed snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public partial class Device
{
	#region Fields

	/// <summary>
	/// Replaced as a whole through ImmutableInterlocked.Update on every add or remove, so
	/// concurrent adds cannot drop each other's entries and an enumeration in progress never sees
	/// the list change under it.
	/// </summary>
	private ImmutableList<IDeviceModule> _modules = ImmutableList<IDeviceModule>.Empty;

	#endregion

	#region Events

	public event EventHandler<DisabledEventArgs> Disabled;

	/// <summary>
	/// Only raised when Disable is called with raiseDisableEvents true; a handler that sets Cancel
	/// makes Disable return before anything is switched off.
	/// </summary>
	public event EventHandler<System.AsyncCancelEventArgs> Disabling;

	public event EventHandler<EnabledEventArgs> Enabled;

	/// <summary>
	/// Raised before EnableDevice is called, so handlers run while the device is still
	/// disconnected.
	/// </summary>
	public event EventHandler<System.AsyncCancelEventArgs> Enabling;

	public event EventHandler<ErrorEventArgs> ErrorOccurred;

	public event EventHandler<HaltedEventArgs> Halted;

	public event EventHandler Resumed;

	public event EventHandler<WarningEventArgs> WarningOccurred;

	#endregion

	#region Propterties

	public abstract string Name { get; }

	public abstract string Version { get; }

	public virtual bool EnableEmulator { get; set; }

	public bool SupportsEmulation { get; protected set; }

	#endregion

	#region Device Properties

	/// <summary>
	/// A new list is built on every read: for example, with the device enabled and one of two
	/// modules disabled, only the enabled module's data sources follow the device's own.
	/// </summary>
	public override IReadOnlyList<DeviceProperties.IDataSourceProperty> DataSources => base.DataSources.Concat(GetPropertyModules().SelectMany(m => m.DataSources)).ToList();

	public override int SettingsRefreshTimeout
	{
		get => base.SettingsRefreshTimeout;
		// Goes through _modules directly, so modules that are currently disabled also receive the
		// value, unlike the merging getters, which filter them out.
		set
		{
			foreach (var module in _modules)
				module.SettingsRefreshTimeout = value;
			base.SettingsRefreshTimeout = value;
		}
	}

	//This should be overridden by devices that have C# plugin's written.
	public override ELBELIA.Devices.DeviceProperties.IDescriptionProvider DescriptionProvider => null;

	public override IDiagnosticLogger DiagnosticLogger
	{
		get => base.DiagnosticLogger;
		// Iterates DeviceModules rather than _modules, so a derived class that overrides
		// DeviceModules decides which modules get the logger.
		set
		{
			foreach(var module in DeviceModules)
				module.DiagnosticLogger = value;
			base.DiagnosticLogger = value;
		}
	}

	public override IReadOnlyList<DeviceProperties.CategorizedPropertyContainer<DeviceProperties.IDeviceDiagnostic>> Diagnostics
	{
		// Starts from the device's own categories and folds in each included module's categories
		// with Combine; unlike Settings, the result is left unsorted.
		get
		{
			var retVal = new List<DeviceProperties.CategorizedPropertyContainer<DeviceProperties.IDeviceDiagnostic>>();
			retVal.Combine(base.Diagnostics.ToList());
			foreach (var module in GetPropertyModules())
				retVal.Combine(module.Diagnostics.ToList());
			return retVal;
		}
	}

	public override string DisplayName => Name;

	public override IReadOnlyList<DeviceProperties.CategorizedPropertyContainer<DeviceProperties.IDeviceProperty>> Info
	{
		get
		{
			var retVal = new List<DeviceProperties.CategorizedPropertyContainer<DeviceProperties.IDeviceProperty>>();
			retVal.Combine(base.Info.ToList());
			foreach (var module in GetPropertyModules())
				retVal.Combine(module.Info.ToList());
			return retVal;
		}
	}

	public override IReadOnlyList<DeviceProperties.CategorizedPropertyContainer<DeviceProperties.IDeviceSetting>> Settings
	{
		// The merged list is sorted with the containers' default comparison, so module settings do
		// not simply trail the device's own.
		get
		{
			var retVal = base.Settings.ToList();

			foreach (var module in GetPropertyModules())
				retVal.Combine(module.Settings.ToList());

			retVal.Sort();

			return retVal;
		}
	}

	#endregion

	#region Child Modules

	/// <summary>
	/// Gets any child modules.
	/// </summary>
	public virtual IReadOnlyList<IDeviceModule> DeviceModules => _modules;

	#endregion

	#region Cycle Values

	/// <summary>
	/// Each dependency's current value is captured and keyed by its id, so the returned value
	/// carries the inputs that were in effect when it was read; observer and currentCycle are not
	/// used here.
	/// </summary>
	public virtual CycleValue GetCycleValue(DeviceProperties.IDataSourceProperty dataSource, int observer, int currentCycle)
	{
		//Create a dictionary of dependencies and their values.
		var dependencies = dataSource.Dependencies.ToImmutableDictionary(dependency => dependency.GetId(), dependency => new DeviceProperties.DevicePropertyValueCapture(dependency, dependency.Value));

		//Return a cycle value for the specified property.
		return new CycleValue(dataSource.Value, dataSource.DevicePropertyUnits, dependencies);
	}

	/// <summary>
	/// Ignores range and row and defers to the three-argument overload, so overriding that overload
	/// also changes what this one returns.
	/// </summary>
	public virtual CycleValue GetCycleValue(DeviceProperties.IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row)
	{
		return GetCycleValue(dataSource, observer, currentCycle);
	}

	/// <summary>
	/// Unlike GetCycleValue, no dependency values are captured: the plot value carries an empty
	/// dictionary.
	/// </summary>
	public virtual PlotValue GetPlotValue(DeviceProperties.IDataSourceProperty dataSource, int observer, int completedCycles)
	{
		return new PlotValue(dataSource.Value, dataSource.DevicePropertyUnits, ImmutableDictionary<DeviceProperties.DevicePropertyIdentifier, DeviceProperties.DevicePropertyValueCapture>.Empty);
	}

	public virtual PlotValue GetPlotValue(DeviceProperties.IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
	{
		return GetPlotValue(dataSource, observer, completedCycles);
	}

	#endregion

	#region Diagnostics

	public override int DiagnosticsWaitTimeout
	{
		get => base.DiagnosticsWaitTimeout;
		// The base value is set before the module values here, the reverse of
		// SettingsRefreshTimeout; AddModule copies the current value into modules added later.
		set
		{
			base.DiagnosticsWaitTimeout = value;
			foreach(var module in _modules)
				module.DiagnosticsWaitTimeout = value;
		}
	}


	/// <summary>
	/// When true, Enable skips RefreshSettings but still calls OverrideSettings.
	/// </summary>
	public virtual bool SkipSettingsRefresh { get; set; }

	/// <summary>
	/// Only included modules are notified: while the device is enabled, a disabled module is not
	/// told.
	/// </summary>
	public override void RaiseDiagnosticsDisabled()
	{
		base.RaiseDiagnosticsDisabled();
		foreach (var module in GetPropertyModules())
			module.RaiseDiagnosticsDisabled();
	}

	public override void RaiseDiagnosticsEnabled()
	{
		base.RaiseDiagnosticsEnabled();
		foreach (var module in GetPropertyModules())
			module.RaiseDiagnosticsEnabled();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Disables a device. Shutdown may be aborted by the disabling event.
	/// </summary>
	/// <param name="raiseDisableEvents">Sets if disable events are raised or not.</param>
	public async Task Disable(bool raiseDisableEvents)
	{
		// Created even when events are off; it is then never read.
		var args = new System.AsyncCancelEventArgs();

		if (raiseDisableEvents)
		{
			await RaiseDisabling(args).ConfigureAwait(false);

			//if we want to, provide ability to cancel disable.
			if (args.Cancel)
				return;
		}

		// Diagnostics, including the pollers, are stopped before DisableDevice runs, and IsEnabled
		// is cleared only after both have finished.
		await DisableDiagnostics().ConfigureAwait(false);

		await DisableDevice().ConfigureAwait(false);

		IsEnabled = false;

		// With raiseDisableEvents false, nothing can cancel the disable and no Disabled event is
		// raised, but IsEnabled is still cleared.
		if (raiseDisableEvents)
			await RaiseDeviceDisabled(new DisabledEventArgs(this, string.Empty, false, false)).ConfigureAwait(false);
	}

	/// <summary>
	/// Raises both events, so a Disabling handler can cancel; DisposeAsyncCore goes through this
	/// overload.
	/// </summary>
	public Task Disable() => Disable(true);

	/// <summary>
	/// Enables a device.
	/// </summary>
	public async Task Enable()
	{
		// Times the whole Enable call, so both log lines include handler time and EnableDevice
		// time, not only the refresh.
		var stopwatch = new System.Diagnostics.Stopwatch();

		stopwatch.Start();

		// The same instance is handed to every Enabling handler and read back afterwards for
		// Cancel.
		object args = new System.AsyncCancelEventArgs();

		//Give modules a chance to cancel device switch on.
		//Note: module enabled event is raised within each module.
		await RaiseEnabling((System.AsyncCancelEventArgs)args).ConfigureAwait(false);

		// Any Enabling handler that sets Cancel leaves the device disabled and skips every step
		// below. Otherwise the concrete device connects before its settings are refreshed, and
		// counts as enabled only once that has succeeded.
		IsEnabled = !((System.AsyncCancelEventArgs)args).Cancel && await EnableDevice().ConfigureAwait(false);

		// If enabling was cancelled or EnableDevice returned false, Enable simply returns, with no
		// event and no error raised.
		if (IsEnabled)
		{
			//Refresh device settings.
			if (!SkipSettingsRefresh)
				await RefreshSettings().ConfigureAwait(false);

			//Override settings after refresh of settings.
			await OverrideSettings().ConfigureAwait(false);

			Logger.LogDebug(stopwatch.Elapsed + ": Refreshed settings (in " + stopwatch.Elapsed.TotalMilliseconds + " ms).");

			// Diagnostics start only after settings were refreshed and overridden.
			await EnableDiagnostics().ConfigureAwait(false);

			// RaiseDeviceEnabled sets IsEnabled to true again before the handlers run.
			await RaiseDeviceEnabled(new EnabledEventArgs(this, false)).ConfigureAwait(false);

			Logger.LogDebug(" Model Time: " + stopwatch.Elapsed.TotalMilliseconds + " ms");
		}
	}

	public virtual async ValueTask RaiseDeviceDisabled(DisabledEventArgs args)
	{
		// Cleared before the handlers run, so they already see the device as disabled.
		IsEnabled = false;

		await Disabled.InvokeAsync(this, args);
	}

	public virtual async ValueTask RaiseDeviceEnabled(EnabledEventArgs args)
	{
		IsEnabled = true;

		await Enabled.InvokeAsync(this, args);
	}

	#endregion

	/// <summary>
	/// Adding a module that is already in the list leaves the list unchanged; the module then takes
	/// the device's DiagnosticsWaitTimeout, its settings changes are forwarded through
	/// WhenModuleSettingsChange, and OnAddModule lets a derived device react.
	/// </summary>
	public async ValueTask AddModule(IDeviceModule deviceModule)
	{
		ImmutableInterlocked.Update(ref _modules, l => l.Contains(deviceModule) ? l : l.Add(deviceModule));

		deviceModule.DiagnosticsWaitTimeout = DiagnosticsWaitTimeout;

		deviceModule.SettingsChanged += WhenModuleSettingsChange;

		OnAddModule(deviceModule);

		// A settings-changed notification follows only when the module brings at least one
		// settings category.
		if (deviceModule.Settings.Count > 0)
			await RaiseSettingsChanged();
	}

	protected internal virtual async ValueTask RaiseDisabling(System.AsyncCancelEventArgs args)
	{
		await Disabling.InvokeAsync(this, args);
	}

	protected internal virtual async ValueTask RaiseEnabling(System.AsyncCancelEventArgs args)
	{
		await Enabling.InvokeAsync(this, args);
	}

	/// <summary>
	/// Raises the ErrorOccurred event.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="exception"></param>
	protected internal void RaiseErrorOccurred(string message, Exception exception) => RaiseErrorOccurred(new ErrorEventArgs(message, exception));

	/// <summary>
	/// After disposal the error is only logged and no event is raised.
	/// </summary>
	protected internal virtual void RaiseErrorOccurred(ErrorEventArgs e)
	{
		if (IsDisposed)
		{
			//you'll get a race condition if you call this before or while this method disposes of module.
			Logger.LogError(e.Exception, "Error occurred after device disposed");
			return;
		}

		//If we're being chaty...
		Logger.LogDebug("Raising ErrorOccurred event: {0}", e.Caption ?? e.Message);

		// Invoked synchronously, unlike Enabled and Disabled, which are awaited.
		ErrorOccurred?.Invoke(this, e);
	}

	protected internal virtual void RaiseWarningOccurred(WarningEventArgs args)
	{
		WarningOccurred?.Invoke(this, args);
	}

	/// <summary>
	/// Does the same as AddModule except that it never raises a settings-changed notification, so
	/// it can run without awaiting.
	/// </summary>
	protected void AddModuleWithoutEvents(IDeviceModule deviceModule)
	{
		ImmutableInterlocked.Update(ref _modules, l => l.Contains(deviceModule) ? l : l.Add(deviceModule));

		deviceModule.DiagnosticsWaitTimeout = DiagnosticsWaitTimeout;

		deviceModule.SettingsChanged += WhenModuleSettingsChange;

		OnAddModule(deviceModule);
	}

	/// <summary>
	/// For example, with modules A (enabled) and B (disabled), a disabled device returns A and B,
	/// while an enabled device returns only A.
	/// </summary>
	private ImmutableList<IDeviceModule> GetPropertyModules()
	{
		//Get properties only if modules are enabled.
		return IsEnabled ? _modules.Where(m => m.IsEnabled).ToImmutableList() : _modules;
	}
}
