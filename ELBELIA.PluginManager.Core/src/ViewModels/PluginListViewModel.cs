/*
 * Holds the plugin list screen's state: one keyed cache of plugin view models built from installed
 * manifests and one built from uninstalled packages. The two caches are merged into a single
 * Plugins collection, sorted by display name and bound on the UI dispatcher. Refresh rebuilds both
 * caches on a worker thread behind a progress message. It runs each time the screen appears and
 * whenever a listed plugin raises RefreshRequested. The BrowseInstall command opens a file dialog,
 * and a confirmed existing file is opened as a package and shown through an InstallPluginMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using DynamicData;
using DynamicData.Binding;

using ELBELIA.Alta;
using Microsoft.Extensions.Logging;

using ELBELIA.PluginManager.Core.Properties;
using ELBELIA.PluginManager.Messaging;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class PluginListViewModel : ScreenViewModel<PluginListMessage>
{
	private readonly MirusPaths _currentPaths;
	private readonly SourceCache<PluginViewModel, Guid> _installedPluginsCache;
	private readonly ILoggerFactory _loggerFactory;
	private readonly IManifestHelper _manifestHelper;
	private readonly ReadOnlyObservableCollection<PluginViewModel> _plugins;
	private readonly SourceCache<PluginViewModel, Guid> _uninstalledPluginsCache;

	public PluginListViewModel(IManifestHelper manifestHelper, MirusPaths currentPaths, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
		:base(loggerFactory)
	{
		_manifestHelper = manifestHelper ?? throw new ArgumentNullException(nameof(manifestHelper));
		_currentPaths = currentPaths ?? throw new ArgumentNullException(nameof(currentPaths));
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

		// Both caches are keyed by the manifest's PluginId, so among several manifests with the
		// same id in one source, the last one added wins.
		_installedPluginsCache = new SourceCache<PluginViewModel, Guid>(static vm => vm.Manifest.PluginId).DisposeWith(this);
		_uninstalledPluginsCache = new SourceCache<PluginViewModel, Guid>(static vm => vm.Manifest.PluginId).DisposeWith(this);
		// The list holds every installed item plus each uninstalled item whose id is not
		// installed. An id found in both sources shows the installed entry.
		_installedPluginsCache.Connect()
			.Or(_uninstalledPluginsCache.Connect().Except(_installedPluginsCache.Connect()))
			.OnItemAdded(vm => vm.RefreshRequested += WhenRefreshRequested)
			.OnItemRemoved(vm => vm.RefreshRequested -= WhenRefreshRequested, true)
			.OnItemUpdated((o, n) =>
			{
				o.RefreshRequested -= WhenRefreshRequested;
				// Removing from the new item before adding to it leaves exactly one handler, even
				// when the old and new items are the same instance.
				n.RefreshRequested -= WhenRefreshRequested;

				n.RefreshRequested += WhenRefreshRequested;
			})
			.ObserveOnUI(dispatcher)
			.SortAndBind(out _plugins, SortExpressionComparer<PluginViewModel>.Ascending(vm => vm.DisplayName))
			.Subscribe()
			.DisposeWith(this);
	}

	public ReadOnlyObservableCollection<PluginViewModel> Plugins => _plugins;

	private async void WhenRefreshRequested(object? sender, AsyncEventArgs e)
	{
		// Refresh is run through the event args' HandleAsync, because an async void handler cannot
		// be awaited by whoever raised the event.
		await e.HandleAsync(async () => await Refresh());
	}

	public void FindPlugins(IManifestHelper helper)
	{
		// Clear and refill happen inside one Edit, so subscribers get one change set per cache.
		// Every call creates a new PluginViewModel for each manifest.
		_installedPluginsCache.Edit(e =>
		{
			e.Clear();
			e.AddOrUpdate(helper.GetInstalledManifests()
				.Select(m => new PluginViewModel(m, _currentPaths, _loggerFactory)));
		});
		_uninstalledPluginsCache.Edit(e =>
		{
			e.Clear();
			e.AddOrUpdate(helper.GetUninstalledManifests()
				.Select(i => new PluginViewModel(i.Manifest, _currentPaths, _loggerFactory, i.PluginPackagePath)));
		});
	}

	public override async Task OnAppeared(PluginListMessage message)
	{
		await base.OnAppeared(message).ConfigureAwait(false);
		// The list is reloaded on every appearance, reshows included.
		await Refresh().ConfigureAwait(false);
	}

	public async Task Refresh()
	{
		await using (await ProgressMessage.ShowAsync().ConfigureAwait(false))
		{
			// Manifest scanning runs on a thread-pool thread. The await using disposes the
			// progress message when the scan ends, even if it throws.
			await Task.Run(() => FindPlugins(_manifestHelper))
				.ConfigureAwait(false);
		}
	}

	// These are special attributes used by the CommunityToolkit.Mvvm source generators to generate properties an commands.
	// ReSharper disable InconsistentNaming
	[SuppressMessage("Usage", "CA1822:Mark members as static", Justification = "Source gen")]
	[RelayCommand]
	private void BrowseInstall()
	{
		var message = new OpenFileDialogMsg
		{
			Filter = Resources.PluginFiles + "|*" + MirusPluginPackage.Extension
		};
		// The dialog's answer arrives later through the Result event.
		message.Result += OnOpenFileDialogResult;
		message.Send();
	}
	// ReSharper restore InconsistentNaming

	private async void OnOpenFileDialogResult(object? sender, OpenFileDialogEventArgs e)
	{
		// A null or false result means no file was confirmed, so nothing happens.
		if (!e.Result.HasValue || !e.Result.Value)
		{
			return;
		}

		await e.HandleAsync(async () =>
		{
			// A path that does not exist is ignored without any message.
			if (File.Exists(e.FileName))
			{
				// Because of the using declaration, the progress message stays up until the
				// install screen's Show has completed.
				await using var progress = await ProgressMessage.ShowAsync();

				var package = await Task.Run(() =>
					{
						var pkg = new MirusPluginPackage(e.FileName, _currentPaths, _loggerFactory);
						pkg.Open();
						return pkg;
					});
				await new InstallPluginMessage(package)
					.Show();
			}
		});
	}
}
