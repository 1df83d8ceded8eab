/*
 * Supplies the base behavior of a device that owns child modules by overriding the module
 * lifecycle hooks so that each step also reaches those modules. Diagnostics are switched off and
 * on by handling the device's own pollers first and then each included module in turn. Disposal
 * disables the device if it is enabled, disposes each module, then runs the base cleanup. Settings
 * refreshes and saves are passed on to enabled modules, and a module's settings change is reported
 * as the device's own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
	/// <summary>
	/// Device class that can have child device modules.
	/// </summary>
	public abstract partial class Device : DeviceModule, IDevice
	{
		#region Constructors

		protected Device(ILoggerFactory loggerFactory) : base(loggerFactory)
		{

		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Handles settings changes of child modules.
		/// </summary>
		private async void WhenModuleSettingsChange(object sender, AsyncEventArgs e)
		{
			// RaiseSettingsChanged is handed to HandleAsync, so a module's change surfaces as this
			// device's settings-changed event.
			await e.HandleAsync(RaiseSettingsChanged).ConfigureAwait(false);
		}

		#endregion

		#region Overrides

		public override string ModuleName => Name;

		protected override async Task DisableDiagnosticsCore()
		{
			Logger.LogInformation("Disabling diagnostics.");

			// The modules are chosen once, so both loops act on the same set even if enabled
			// states change during the awaits.
			var modules = GetPropertyModules().ToList();

			//Disable pollers as quickly as possible.
			Logger.LogDebug("Turning off pollers for {0} device.", ModuleName);
			await DisablePollers().ConfigureAwait(false);

			foreach (var module in modules)
			{
				Logger.LogDebug("Turning off pollers for {0} module.", module.ModuleName);
				await module.DisableDiagnostics().ConfigureAwait(false);
			}

			// Module flags are cleared only after every chosen module's diagnostics have been
			// disabled.
			foreach (var module in modules)
				module.SetIsDiagnosticsEnabled(false);

			IsDiagnosticsEnabled = false;
		}

		protected override async ValueTask DisposeAsyncCore()
		{
			//Disable device.
			if (IsEnabled)
				await Disable().ConfigureAwait(false);

			// Modules are disposed after the device has been disabled and before the base cleanup.
			foreach (var m in DeviceModules)
				await m.DisposeAsync().ConfigureAwait(false);

			await base.DisposeAsyncCore().ConfigureAwait(false);
		}

		protected override async Task EnableDiagnosticsCore()
		{
			Logger.LogInformation("Enabling diagnostics.");

			//Enable pollers as quickly as possible.
			var modules = GetPropertyModules();

			Logger.LogDebug("Turning on pollers for {0} device.", ModuleName);
			await EnablePollers().ConfigureAwait(false);

			foreach (var module in modules)
			{
				Logger.LogDebug("Turning on pollers for {0} device.", module.ModuleName);
				await module.EnableDiagnostics().ConfigureAwait(false);
			}

			IsDiagnosticsEnabled = true;

			Logger.LogInformation("Diagnostics enabled.");

			// Raised after the flag is set; DisableDiagnosticsCore raises no matching
			// notification.
			RaiseDiagnosticsEnabled();
		}

		protected virtual void OnAddModule(IDeviceModule module)
		{

		}
		protected virtual Task OverrideSettings() => Task.CompletedTask;

		protected virtual void RaiseHalted(HaltedEventArgs args) => Halted?.Invoke(this, args);

		protected virtual void RaiseResumed() => Resumed?.Invoke(this, EventArgs.Empty);

		protected override async Task RefreshSettingsCore()
		{
			// Filters on each module's IsEnabled directly, not through GetPropertyModules, so
			// disabled modules are skipped even while the device itself is disabled.
			foreach (var module in _modules.Where(m => m.IsEnabled))
				await module.RefreshSettings().ConfigureAwait(false);
		}

		protected virtual void RemoveModule(IDeviceModule deviceModule)
		{
			// Removing a module that is not in the list leaves the list unchanged.
			ImmutableInterlocked.Update(ref _modules, l => l.Remove(deviceModule));
			deviceModule.SettingsChanged -= WhenModuleSettingsChange;
		}

		protected override async Task SaveSettingsCore()
		{
			// Nothing is saved while the device is disabled.
			if (IsEnabled)
			{
				foreach (var module in GetPropertyModules())
					await module.SaveSettings().ConfigureAwait(false);
			}
		}

		#endregion
	}
}
