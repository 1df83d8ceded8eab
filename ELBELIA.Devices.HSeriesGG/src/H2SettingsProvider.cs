/*
 * Presents one H2 grain gage device as a settings panel. Its name, image, settings and info
 * providers and the SettingsChanged event all pass straight through to the device. The panel items
 * (calibration, firmware, moisture curve and factory reset) are built on first access and disposed
 * along with this provider. Two toolbar buttons run commands: one imports a settings file by
 * copying it over the device's active file and reloading, and the other exports the active file to
 * a location the user picks. Which file counts as active depends on whether the device is enabled.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.IO;
using Properties = ELBELIA.Alta.Properties;

namespace ELBELIA.Devices.HSeriesGG;

public partial class H2SettingsProvider: IOrderedSettingPanelProvider, ISettingPanelProvider, IDisposable, ISettingsContentProvider
{
	private readonly IApplicationSettingsProvider _applicationSettingsProvider;
	private readonly H2GatewayCalibrationProvider _calibrationProvider;
	private readonly IAsyncDispatcher _dispatcher;
	/// <summary>
	/// Null until PanelItems is first read, and set back to null on dispose so that a later read
	/// builds a fresh list.
	/// </summary>
	private IList<ISettingPanelItem>? _items;
	private readonly H2SettingsContentProvider _settingsContentProvider;
	private readonly IViewNavigation _viewNavigation;

	public H2SettingsProvider(H2GrainGage device, IServiceProvider serviceProvider, PluginConfiguration configuration, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
	{
		H2 = device ?? throw new ArgumentNullException(nameof(device));

		LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		Logger = LoggerFactory.CreateLogger<H2SettingsProvider>();

		_calibrationProvider = new H2GatewayCalibrationProvider(device, serviceProvider, configuration, dispatcher, loggerFactory);
		_applicationSettingsProvider = serviceProvider.GetRequiredService<IApplicationSettingsProvider>();
		// This dispatcher comes from the service provider, not from the dispatcher parameter; the
		// parameter goes to the calibration and content providers instead.
		_dispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();

		SettingsBuilder = new SettingsBuilder(this, serviceProvider.GetRequiredService<IViewFactory>(), serviceProvider.GetRequiredService<IViewModelLocator>(), _applicationSettingsProvider, loggerFactory);

		_settingsContentProvider = new H2SettingsContentProvider(dispatcher);
		_viewNavigation = serviceProvider.GetRequiredService<IViewNavigation>();
	}

	public H2GrainGage H2 { get; }

	protected ILogger Logger { get; }

	protected ILoggerFactory LoggerFactory { get; }

	protected ISettingsBuilder SettingsBuilder { get; }

	#region ISettingsProvider and IInfoProvider members

	public string DisplayName => H2.DisplayName;

	public string? ImagePath => H2.ImagePath;

	/// <summary>
	/// Subscriptions are forwarded to the device, so handlers are attached to H2 itself and never
	/// stored in this class.
	/// </summary>
	public event EventHandler<AsyncEventArgs>? SettingsChanged
	{
		add => H2.SettingsChanged += value;
		remove => H2.SettingsChanged -= value;
	}

	public ISettingsProvider SettingsProvider => H2;

	public IInfoProvider InfoProvider => H2;

	#endregion

	#region IDisposable members

	#region Dispose pattern - https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion

	#endregion

	#region IOrderedSettingPanelProvider and ISettingPanelProvider members

	public int Order => 0;
	public object? Icon => null;
	public bool IsVisible => true;
	/// <summary>
	/// Cached after the first read, so CreatePanelItems runs only once per build of the list.
	/// </summary>
	public virtual IList<ISettingPanelItem> PanelItems => _items ?? (_items = CreatePanelItems());
	/// <summary>
	/// Each read builds a new list with new button view models, bound to the generated save-as and
	/// load commands.
	/// </summary>
	public IReadOnlyList<IconButtonViewModel> Buttons => new List<IconButtonViewModel>
	{
		new IconButtonViewModel(ShowSaveAsDialogCommand, LoggerFactory) { Icon = ButtonIcons.SaveAs },
		new IconButtonViewModel(LoadSettingsCommand, LoggerFactory) { Icon = ButtonIcons.Open }
	};

	#endregion

	#region Protected methods

	protected virtual List<ISettingPanelItem> CreatePanelItems()
	{
		return new List<ISettingPanelItem>
		{
			new CalibrationSetupGroup(_calibrationProvider, H2, H2.DescriptionProvider, this, SettingsBuilder.ViewFactory, SettingsBuilder.ViewModelLocator, LoggerFactory, _applicationSettingsProvider),
			new FirmwareListItem(H2, H2, _viewNavigation, SettingsBuilder.ViewFactory, SettingsBuilder.ViewModelLocator, LoggerFactory),
			new MoistureCurveSetupItem(H2.MoistureCurveConfigurable, H2, SettingsBuilder.ViewFactory, SettingsBuilder.ViewModelLocator, _dispatcher, LoggerFactory),
			new FactoryResetPanelItem(H2, SettingsBuilder.ViewFactory, SettingsBuilder.ViewModelLocator, LoggerFactory),
		};
	}

	/// <summary>
	/// Only the managed branch does any work: each item that PanelItems created is disposed, and
	/// the field is cleared.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
		{
			return;
		}

		_items?.ForEach(item => item.Dispose());
		_items = null;
	}

	#endregion

	/// <summary>
	/// When the device is disabled and a temporary file exists, that file holds the last imported
	/// settings, because PushSettings writes there when the device is disabled. Otherwise the main
	/// settings file is used.
	/// </summary>
	private string GetActiveSettingsFile()
	{
		if (!H2.IsEnabled && File.Exists(H2.TempSettingsFilepath))
		{
			return H2.TempSettingsFilepath;
		}

		return H2.SettingsFilepath;
	}

	[RelayCommand]
	private async Task LoadSettings()
	{
		var dialog = new OpenFileDialog
		{
			Filter = Alta.Properties.Resource.SettingsFileFilter,
			DefaultExt = Alta.Properties.Resource.XmlExtension,
			InitialDirectory = H2.SettingsRoot,
			Title = Alta.Properties.Resource.LoadGrainGageSettings
		};

		// ShowDialog returns a nullable bool, so only an explicit true from confirming the dialog
		// goes on; cancelling or closing it does nothing.
		if (dialog.ShowDialog() == true)
		{
			await PushSettings(dialog.FileName);
		}
	}

	private async Task PushSettings(string filepath)
	{
		var filename = Path.GetFileName(filepath);
		// Refuses to copy the active file onto itself and warns the user instead; the check is an
		// exact string comparison of the paths.
		if (filepath == H2.SettingsFilepath)
		{
			UserNotificationPost.SendWarning(Alta.Properties.Resource.SettingsAlreadyActiveMessage, Alta.Properties.Resource.SettingsAlreadyActive);
			return;
		}

		// The progress message is disposed asynchronously when the method exits, whether it
		// succeeds or fails.
		await using var progress = await ProgressMessage.ShowAsync();

		try
		{
			// If the device is enabled, the chosen file overwrites the main settings file, is read
			// back into the device, and SaveSettings is awaited. If it is disabled, the file goes
			// only to the temp path and is loaded, so a later export picks up that temp copy.
			if (H2.IsEnabled)
			{
				var localFilepath = H2.SettingsFilepath;
				File.Copy(filepath, localFilepath, true);

				H2.LoadSettingsFromDisk();
				await H2.SaveSettings();
			}
			else
			{
				var localFilepath = H2.TempSettingsFilepath;
				File.Copy(filepath, localFilepath, true);
				H2.LoadSettingsFromDisk();
			}

			await ToastNotification.ShowSuccess(string.Format(Alta.Properties.Resource.LoadedSettingsFileFormat, filename), Alta.Properties.Resource.SettingsLoaded);
		}
		catch (Exception ex)
		{
			// Any failure while copying, loading or saving is logged and shown to the user with
			// the exception message; nothing is rethrown.
			Logger.LogError(ex);
			await UserNotification.ShowError(ex.Message, Alta.Properties.Resource.FailedToLoad);
		}
	}

	[RelayCommand]
	private void ShowSaveAsDialog()
	{
		var dialog = new SaveFileDialog
		{
			Filter = Alta.Properties.Resource.SettingsFileFilter,
			DefaultExt = Alta.Properties.Resource.XmlExtension,
			InitialDirectory = H2.SettingsRoot,
			OverwritePrompt = true,
			Title = Alta.Properties.Resource.H2SettingsProvider_ShowSaveAsDialog_Export_Current_GrainGage_Settings
		};

		if (dialog.ShowDialog() == true)
		{
			var filepath = dialog.FileName;
			// Null-forgiving operator, because Path.GetFileName is declared as returning a
			// nullable string.
			var filename = Path.GetFileName(filepath)!;

			if (filepath == H2.SettingsFilepath)
			{
				UserNotificationPost.SendWarning(Alta.Properties.Resource.SettingsAlreadyActiveMessage, Alta.Properties.Resource.SettingsAlreadyActive);
				return;
			}

			try
			{
				var localFilepath = GetActiveSettingsFile();
				// Overwrites the chosen destination; the dialog's OverwritePrompt has already
				// asked the user to confirm.
				File.Copy(localFilepath, filepath, true);

				// This command is synchronous, so its notifications are posted without awaiting,
				// unlike the ones in PushSettings.
				ToastNotificationPost.SendSuccess(string.Format(Alta.Properties.Resource.SavedSettingsFileFormat, filename), Alta.Properties.Resource.SettingsSaved);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex);
				UserNotificationPost.SendError(ex.Message, Alta.Properties.Resource.FailedToSave);
			}
		}
	}

	/// <summary>
	/// Delegates the lookup by setting name to the H2SettingsContentProvider created in the
	/// constructor.
	/// </summary>
	public object? GetContent(string settingName) => _settingsContentProvider.GetContent(settingName);
}
