/*
 * Builds one conditional action plugin per creator and caches it, so later CreatePlugin calls
 * return the same instance. CreatePlugin resolves the shared services into fields, creates the
 * plugin and subscribes to active plot collector changes. RegisterServices needs those fields, so
 * it does nothing until CreatePlugin has run. When an enabled IHMGrainGage becomes the active
 * collector while some conditional action is active, the disabled plugin is enabled in the
 * background. DestroyPlugin disposes the plugin and settings provider and removes the
 * subscription. ConfigureServices adds the composition root's services and the view registerer.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Plugin.ConditionalAction;
using ELBELIA.Plugins;
using DorneBex.CodeGen;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin;

public class PluginCreator : IPluginCreator, IPluginServiceConfigurer
{
	private IApplicationSettingsProvider _applicationSettingsProvider;
	private IAsyncDispatcher _dispatcher;
	private ILogger _logger;
	private ILoggerFactory _loggerFactory;
	private ConditionalActionAttachment _plugin;
	private IPluginAccessor _pluginAccessor;
	private ConditionalActionSettingsProvider _settingsProvider;
	private IViewFactory _viewFactory;
	private IViewModelLocator _viewModelLocator;
	/// <summary>
	/// The first call stores these services in fields because RegisterServices builds the settings
	/// provider from them.
	/// </summary>
	public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
	{
		if (_plugin is not null)
		{
			return Task.FromResult<IEnableable>(_plugin);
		}

		_loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
		_viewFactory = serviceProvider.GetRequiredService<IViewFactory>();
		_viewModelLocator = serviceProvider.GetRequiredService<IViewModelLocator>();
		_applicationSettingsProvider = serviceProvider.GetRequiredService<IApplicationSettingsProvider>();
		_dispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();
		// The ??= keeps a logger made by an earlier call, for example after DestroyPlugin and a
		// new CreatePlugin.
		_logger ??= _loggerFactory.CreateLogger<PluginCreator>();
		var runner = serviceProvider.GetRequiredService<IDeviceScriptRunner>();
		_plugin = new ConditionalActionAttachment(configuration, serviceProvider, runner, _loggerFactory);

		_pluginAccessor = serviceProvider.GetRequiredService<IPluginAccessor>();
		// This handler stays attached until DestroyPlugin removes it through the same accessor.
		_pluginAccessor.Plugins.PlotCollectors.ActiveCollectorChanged += WhenActivePlotCollectorChanges;


		return Task.FromResult<IEnableable>(_plugin);
	}

	/// <summary>
	/// Every step is null-checked, so a second call, or a call before CreatePlugin, skips what is
	/// already gone.
	/// </summary>
	public Task DestroyPlugin()
	{
		if (_plugin is not null)
		{
			_plugin.Dispose();
			_plugin = null;
		}

		if (_settingsProvider is not null)
		{
			_settingsProvider.Dispose();
			_settingsProvider = null;
		}

		if (_pluginAccessor is not null)
		{
			_pluginAccessor.Plugins.PlotCollectors.ActiveCollectorChanged -= WhenActivePlotCollectorChanges;
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// The settings provider is created and registered once; a later call finds it set and
	/// registers nothing. The same plugin instance is also registered as ICollectionAware.
	/// </summary>
	public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
	{
		if (_plugin is null)
		{
			return;
		}

		if (_settingsProvider is null)
		{
			// ReSharper disable once InconsistentlySynchronizedField
			_settingsProvider = new ConditionalActionSettingsProvider(_plugin, _dispatcher, _applicationSettingsProvider,
				_viewFactory, _viewModelLocator, _loggerFactory);
			serviceRegistrar.RegisterService((ISettingPanelProvider)_settingsProvider);
			serviceRegistrar.RegisterService((ICollectionAware)_plugin);
		}
	}

	/// <summary>
	/// Enabling goes ahead only when all of these hold, in order: an enabled collector exists, it
	/// is an IHMGrainGage, the action list exists, one action is active, and the plugin is not yet
	/// enabled.
	/// </summary>
	private void WhenActivePlotCollectorChanges(object sender, EventArgs e)
	{
		if (_pluginAccessor.Plugins.PlotCollectors?.ActivePlotCollectorInterface is null ||
			!_pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface.IsEnabled)
		{
			return; // nothing to do if there is no active plot collector
		}

		if (!(_pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface is IHMGrainGage))
		{
			return; // correct plot collector not enabled
		}

		if (_plugin.ConditionalActions is null)
		{
			return;
		}

		// The loop stops at the first active action and logs only that action's name.
		var hasActiveIfStatements = false;
		foreach (var statement in _plugin.ConditionalActions)
		{
			if (statement.IsActive)
			{
				_logger?.LogInformation("There is an active conditional action '{0}'", statement.Name);
				hasActiveIfStatements=true;
				break;
			}
		}

		if (!hasActiveIfStatements)
		{
			return;
		}
		
		if (_plugin.IsEnabled)
		{
			return;
		}

		// The lambda runs on the thread pool, and after its pause it checks the collector and
		// IsEnabled again, because either may have changed since the event.
		var result = Task.Run(async () =>
		{
			Thread.Sleep(250); // give the device a moment to actually connect

			if (_pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface is null ||
				!_pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface.IsEnabled)
			{
				return; // nothing to do if there is no active plot collector
			}

			if (!_plugin.IsEnabled)
			{
				try
				{
					_logger?.LogInformation(
						"Enabling conditional action plugin since active conditions are present");
					await _plugin.Enable();
				}
				catch (Exception ex)
				{
					_logger?.LogWarning(
						"Active conditions detected, but failed to automatically reconnect the conditional action plugin");
					UserNotificationPost.SendError(
						ex.Message,
						$"{Alta.Properties.Resource.Failed_to_Auto_Connect} {Properties.Resources.Conditional_Action_Plugin}");
				}
			}
		});

		// The task is not awaited, so the event handler returns at once.
		result.SafeFireAndForget();
	}

	/// <summary>
	/// A new dictionary is built on each read, holding the single key "subgroup" mapped to
	/// ReservedPluginSubGroups.Data.
	/// </summary>
	public virtual ImmutableDictionary<string, object> ConfigurationData => 
		ImmutableDictionary.CreateRange<string, object>(new List<KeyValuePair<string, object>> { new ("subgroup", ReservedPluginSubGroups.Data) });

	public void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
	{
		ConditionalActionPluginCompositionRoot.Compose(serviceCollection);
		serviceCollection.AddViewRegisterer<HMConditionalActionPluginViewRegisterer>();
	}
}
