using System.ComponentModel;
using System.Globalization;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

/// <summary>
/// The view model of the <see cref="INoteTakingSettingsScreenView"/>.
/// </summary>
[Injectable(InjectAs.Transient)]
public sealed partial class NoteTakingSettingsViewModel : ScreenViewModel<NoteTakingSettingsMessage>
{
	/// <summary>
	/// The traits per page setting key
	/// </summary>
	public const string TraitsPerPageSettingName = "TraitsPerPage";
	private readonly IMapStorageAccess _mapStorageAccess;
	private readonly INoteTakingNavigator _noteTakingNavigator;

	[ObservableProperty]
	private string _header;

	private int _traitsPerPage;

	/// <summary>
	/// Initializes a new instance of the <see cref="NoteTakingSettingsViewModel" /> class.
	/// </summary>
	/// <param name="identifierContext">The identifier context.</param>
	/// <param name="mapStorageAccess">The map storage access.</param>
	/// <param name="noteTakingNavigator">The note taking navigate.</param>
	/// <param name="loggerFactory">The logger factory.</param>
	public NoteTakingSettingsViewModel(IIdentifierContext identifierContext, IMapStorageAccess mapStorageAccess, INoteTakingNavigator noteTakingNavigator, ILoggerFactory loggerFactory)
		: base(loggerFactory)
	{
		ArgumentNullException.ThrowIfNull(identifierContext, nameof(identifierContext));
		_mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
		_noteTakingNavigator = noteTakingNavigator ?? throw new ArgumentNullException(nameof(noteTakingNavigator));
		_noteTakingNavigator.CollectionOrderChanged += OnCollectionOrderChanged;

		// The settings screen owns its own identifier selection and forwards its lifecycle calls
		// to it.
		IdentifierSelection = new IdentifierSelectionViewModel(identifierContext, _mapStorageAccess, null, loggerFactory);
	}

	/// <summary>
	/// Gets the identifier selection.
	/// </summary>
	/// <value>
	/// The selection.
	/// </value>
	public IdentifierSelectionViewModel IdentifierSelection { get; }

	/// <summary>
	/// Gets a value indicating whether this should plot level be displayed first.
	/// </summary>
	/// <value>
	/// <c>true</c> if plot first; otherwise, <c>false</c>.
	/// </value>
	public bool IsPlotFirst => _noteTakingNavigator.NoteTakingCollectionOrder == NoteTakingCollectionOrder.PlotFirst;

	/// <summary>
	/// Gets a value indicating whether trait should be displayed first.
	/// </summary>
	/// <value>
	///   <c>true</c> if trait first; otherwise, <c>false</c>.
	/// </value>
	public bool IsTraitFirst => !IsPlotFirst;

	/// <summary>
	/// Gets or sets the traits per page.
	/// </summary>
	/// <value>
	/// The traits per page.
	/// </value>
	public int TraitsPerPage {
		get => _traitsPerPage;
		set
		{
			// Values are clamped to 1 through 10, so 0 is stored as 1 and 25 as 10; saving runs
			// only when the clamped value really changed, and it is not awaited.
			if (SetProperty(ref _traitsPerPage, Math.Clamp(value, 1, 10), TraitsPerPageSettingName))
			{
				// Saved in the invariant culture, so the stored text reads back the same whatever
				// the device culture.
				_mapStorageAccess.CachedStorage.SaveSetting(TraitsPerPageSettingName, _traitsPerPage.ToString(CultureInfo.InvariantCulture)).SafeFireAndForget();
			}
		}
	}

	[RelayCommand]
	private async Task SetPlotFirst(bool plotFirst)
	{
		if (plotFirst)
		{
			await _noteTakingNavigator.ChangeCollectionOrder(NoteTakingCollectionOrder.PlotFirst)
				.ConfigureAwait(false);
		}
		else
		{
			await _noteTakingNavigator.ChangeCollectionOrder(NoteTakingCollectionOrder.TraitFirst)
				.ConfigureAwait(false);
		}

		// Raised after the order changes so both radio-style properties read the navigator's new
		// order.
		OnPropertyChanged(nameof(IsPlotFirst));
		OnPropertyChanged(nameof(IsTraitFirst));
	}

	/// <summary>
	/// Gets the traits per page setting.
	/// </summary>
	public static async Task<int> GetTraitsPerPage(IMapSettingStore storage)
	{
		// When the setting has never been saved, 5 is returned; a stored value is returned without
		// the clamp the setter applies.
		bool settingExists = await storage
			.HasSetting(TraitsPerPageSettingName)
			.ConfigureAwait(false);

		if (settingExists)
		{
			int mapLastOpened = await storage.GetSetting(TraitsPerPageSettingName, Convert.ToInt32)
				.ConfigureAwait(false);
			return mapLastOpened;
		}

		return 5; // page default
	}

	/// <inheritdoc />
	public override async Task OnAppearing(NoteTakingSettingsMessage message)
	{
		await base.OnAppearing(message)
			.ConfigureAwait(false);

		await IdentifierSelection.OnAppearing(new IdentifierSelectionMessage())
			.ConfigureAwait(false);
	}

	/// <inheritdoc />
	public override async Task OnDisappeared(NoteTakingSettingsMessage message)
	{
		// The child selection is torn down before this screen's base step, the reverse of the
		// appearing order.
		await IdentifierSelection.OnDisappeared(
			IdentifierSelection.Message).ConfigureAwait(false);

		await base.OnDisappeared(message)
			.ConfigureAwait(false);
	}

	/// <inheritdoc />
	public override async Task OnDisappearing(NoteTakingSettingsMessage message, CancelEventArgs cancelEventArgs)
	{
		// The identifier selection may cancel leaving; when it does, the base disappearing step is
		// skipped.
		await IdentifierSelection.OnDisappearing(IdentifierSelection.Message, cancelEventArgs)
			.ConfigureAwait(false);

		if (cancelEventArgs.Cancel)
		{
			return;
		}

		await base.OnDisappearing(message,
			cancelEventArgs).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public override async Task OnAppeared(NoteTakingSettingsMessage message)
	{
		await base.OnAppeared(message).ConfigureAwait(false);

		await IdentifierSelection.OnAppeared(IdentifierSelection.Message)
			.ConfigureAwait(false);

		PlotPosition plot = message.PlotPosition;

		if (plot != null)
		{
			// With no plot in the message, the header keeps its earlier value.
			Header = plot.ToString();
		}

		int traitsPerPage =
			await GetTraitsPerPage(_mapStorageAccess.CachedStorage)
				.ConfigureAwait(false);
		// Sets the field directly so that loading does not save the value again; the change is
		// still announced so the view shows the stored value.
		_traitsPerPage = traitsPerPage;
		OnPropertyChanged(nameof(TraitsPerPage));

		// Refreshed on every appearance, since the order may have changed while this screen was
		// hidden.
		OnPropertyChanged(nameof(IsPlotFirst));
		OnPropertyChanged(nameof(IsTraitFirst));
	}

	/// <summary>
	/// Closes this instance.
	/// </summary>
	[RelayCommand]
	private Task Close()
	{
		return Message.TryHide();
	}

	private void OnCollectionOrderChanged(object sender, EventArgs e)
	{
		OnPropertyChanged(nameof(IsPlotFirst));
		OnPropertyChanged(nameof(IsTraitFirst));
	}
}
