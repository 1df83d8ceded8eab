using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.NoteTaking;

/// <summary>
/// A view model of a <see cref="INoteTakingScreen"/>.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class NoteTakingScreenViewModel : SubNavigationScreenViewModel<NoteTakingMessage>, IScreenChangeMessageDefaultProvider
{
	private readonly IIdentifierContext _identifierContext;
	private readonly INavigator _navigator;
	private readonly IMapStorageAccess _storage;

	[ObservableProperty]
	private ICollectorPiece _collectorPiece;

	private IList<Trait> _traits;

	[ObservableProperty]
	private int _traitsPerPage;

	/// <summary>
	/// Initializes a new instance of the <see cref="NoteTakingScreenViewModel" /> class.
	/// </summary>
	/// <param name="navigator">The navigator.</param>
	/// <param name="noteTakingNavigator">The notes navigator.</param>
	/// <param name="identifierContext">The identifier content.</param>
	/// <param name="templateContext">The template context.</param>
	/// <param name="viewFactory">The view factory.</param>
	/// <param name="locator">The view model locator.</param>
	/// <param name="storage">The storage backing.</param>
	/// <param name="loggerFactory">The logger factory.</param>
	/// <exception cref="System.ArgumentNullException">
	/// navigator
	/// or
	/// identifierContext
	/// </exception>
	public NoteTakingScreenViewModel(INavigator navigator, INoteTakingNavigator noteTakingNavigator, IIdentifierContext identifierContext, ITemplateContext templateContext, IViewFactory viewFactory, IViewModelLocator locator, IMapStorageAccess storage, ILoggerFactory loggerFactory)
		: base("notes", viewFactory, locator, loggerFactory)
	{
		_navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
		NotesNavigator = noteTakingNavigator ?? throw new ArgumentNullException(nameof(noteTakingNavigator));
		_identifierContext = identifierContext ?? throw new ArgumentNullException(nameof(identifierContext));
		TemplateContext = templateContext ?? throw new ArgumentNullException(nameof(templateContext));
		ViewFactory = viewFactory;
		ViewModelLocator = locator;
		_storage = storage ?? throw new ArgumentNullException(nameof(storage));

		navigator.CurrentCollectorPieceChanged += OnCurrentCollectorPieceChanged;
		NotesNavigator.CollectionOrderChanged += OnCollectionOrderChanged;
		NotesNavigator.CurrentEditorChanged += WhenNotesNavigatorCurrentEditorChanged;
		_identifierContext.SelectedIdChanged += OnSelectedIdsChanged;
		TemplateContext.TemplateChanged += OnTemplateChanged;
		TemplateContext.SelectedTraitChanged += OnSelectedTraitChanged;
		// Both values are loaded once here because the change events subscribed above fire only on
		// later changes.
		UpdateCollectorPiece();
		UpdateTraits();
		_storage.SettingChanged += OnSettingChanged;
	}

	/// <summary>
	/// Gets or sets the note navigator.
	/// </summary>
	/// <value>
	/// The note navigator.
	/// </value>
	public INoteTakingNavigator NotesNavigator { get; set; }

	/// <summary>
	/// Gets the note taking collection order.
	/// </summary>
	/// <value>
	/// The collection order.
	/// </value>
	public NoteTakingCollectionOrder NoteTakingCollectionOrder => NotesNavigator.NoteTakingCollectionOrder;

	/// <summary>
	/// Gets a value indicating if identifier 2 is to be shown.
	/// </summary>
	/// <value>
	/// <c>true</c> if to be shown; otherwise, <c>false</c>.
	/// </value>
	public bool ShowId2 => _identifierContext.Id2Visible;

	/// <summary>
	/// Gets a value indicating if identifier 3 is to be shown.
	/// </summary>
	/// <value>
	/// <c>true</c> if to be shown; otherwise, <c>false</c>.
	/// </value>
	public bool ShowId3 => _identifierContext.Id3Visible;

	/// <summary>Gets the template context.</summary>
	public ITemplateContext TemplateContext { get; }

	/// <summary>
	/// Gets the traits of the current collector piece.
	/// </summary>
	/// <value>
	/// The traits.
	/// </value>
	public IList<Trait> Traits {
		get => _traits;
		// Stores a copy so later changes to the template's own list cannot alter what is bound
		// here; a null list becomes an empty one, so readers never see null.
		set => SetProperty(ref _traits, value == null ? new List<Trait>() : new List<Trait>(value));
	}

	/// <summary>Gets the view model locator.</summary>
	public IViewModelLocator ViewModelLocator { get; }

	/// <summary>Gets the view factory.</summary>
	public IViewFactory ViewFactory { get; }

	IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage() => new NoteTakingMessage();

	/// <summary>
	/// Every command that depends on the selected trait is refreshed, since each CanExecute reads
	/// it.
	/// </summary>
	private void OnSelectedTraitChanged(object sender, EventArgs e)
	{
		AddCommand.InvalidateCanExecute();
		RemoveCommand.InvalidateCanExecute();
		SelectUpCommand.InvalidateCanExecute();
		SelectDownCommand.InvalidateCanExecute();
		EditTraitCommand.InvalidateCanExecute();
	}

	private void WhenNotesNavigatorCurrentEditorChanged(object sender, CurrentEditorChangedEventArgs e)
	{
		ShowNoteTakingSettingsCommand.InvalidateCanExecute();
	}

	/// <summary>
	/// Changes the collection order.
	/// </summary>
	/// <param name="order">The order.</param>
	/// <returns></returns>
	public async Task ChangeCollectionOrder(NoteTakingCollectionOrder order)
	{
		// The changing notification is raised before the awaited change and the changed one after
		// it, so the UI sees the old and new value around the navigator update.
		OnPropertyChanging(nameof(NoteTakingCollectionOrder));

		await NotesNavigator.ChangeCollectionOrder(order);

		// Signal the UI that the value may now be updated
		OnPropertyChanged(nameof(NoteTakingCollectionOrder));
	}

	/// <inheritdoc />
	public override async Task OnAppeared(NoteTakingMessage message)
	{
		await base.OnAppeared(message);

		// The page size is read each time the screen appears because the settings screen saves it
		// while this screen is hidden.
		TraitsPerPage = await NoteTakingSettingsViewModel.GetTraitsPerPage(_storage.CachedStorage);
		ShowNoteTakingSettingsCommand.InvalidateCanExecute();
	}

	/// <summary>
	/// Moves the navigator next.
	/// </summary>
	public async ValueTask MoveNavigatorNext()
	{
		await _navigator.MoveCollectorPieceNext();
	}

	/// <summary>
	/// Moves the navigator previous.
	/// </summary>
	public async ValueTask MoveNavigatorPrevious()
	{
		// Counts how many collectors of the current piece come before the current one, so the loop
		// below can step back past all of them; if the current collector is not in the list, the
		// index is -1 and nothing moves.
		List<PlotPosition> collectors = _navigator.CurrentCollectorPiece.Collectors.ToList();
		int index = collectors.IndexOf(_navigator.CurrentCollectorPiece.CurrentCollector);

		// Steps back once more than the index, so the previous location is reached from the first
		// collector as well; stops early when the navigator reports it can no longer move.
		while (index >= 0)
		{
			bool moved = await _navigator.MoveToPreviousLocation();

			if (!moved)
			{
				break;
			}

			index--;
		}
	}

	/// <summary>
	/// Occurs when selected identifier values are altered.
	/// </summary>
	public event EventHandler<AsyncEventArgs> SelectedIdsChanged;

	/// <summary>
	/// Selects up.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanSelectUp))]
	public Task SelectUp()
	{
		return TemplateContext.MoveSelectedTraitUp();
	}

	/// <inheritdoc />
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		if (_navigator != null)
		{
			_navigator.CurrentCollectorPieceChanged -= OnCurrentCollectorPieceChanged;
		}

		TemplateContext.TemplateChanged -= OnTemplateChanged;
		TemplateContext.SelectedTraitChanged -= OnSelectedTraitChanged;
		NotesNavigator.CollectionOrderChanged -= OnCollectionOrderChanged;
		NotesNavigator.CurrentEditorChanged -= WhenNotesNavigatorCurrentEditorChanged;
		_identifierContext.SelectedIdChanged -= OnSelectedIdsChanged;
		_storage.SettingChanged -= OnSettingChanged;
	}

	[RelayCommand(CanExecute = nameof(CanAdd))]
	private Task Add()
	{
		return new TraitSelectionMessage(TemplateContext.CustomTraits).AfterHidden(async m => await OnTraitSelectorHidden(m)).Show();
	}

	private bool CanAdd() => true;

	/// <summary>
	/// Editing is allowed only when a trait is selected and its type is not DateTime.
	/// </summary>
	private bool CanEditTrait() => !(TemplateContext?.SelectedTrait?.DataType is null or DataType.DateTime);

	private bool CanSelectDown() => TemplateContext.CanMoveSelectedTraitDown();

	private bool CanSelectRemove() => TemplateContext.CanRemoveSelectedTrait();

	private bool CanSelectUp() => TemplateContext.CanMoveSelectedTraitUp();

	/// <summary>
	/// Settings can open only while the notes navigator has a current editor; the command repeats
	/// this check because the editor may change before it runs.
	/// </summary>
	private bool CanShowNoteTakingSettings() => !(NotesNavigator?.Current == null);

	[RelayCommand(CanExecute = nameof(CanEditTrait))]
	private Task EditTrait()
	{
		MapTraitEditorMessage message = new(TemplateContext.SelectedTrait);
		// Ties the editor to this screen's navigation token before it is shown.
		message.TryTokenize(NavigationToken);
		return message.Show();
	}

	private void OnCollectionOrderChanged(object sender, EventArgs e)
	{
		OnPropertyChanged(nameof(NoteTakingCollectionOrder));
	}

	private void OnCurrentCollectorPieceChanged(object sender, EventArgs e)
	{
		UpdateCollectorPiece();
	}

	/// <summary>
	/// Async void because it is an event handler; errors and completion are passed to the sender
	/// through HandleAsync rather than to the caller.
	/// </summary>
	private async void OnSelectedIdsChanged(object sender, AsyncEventArgs e)
	{
		OnPropertyChanged(nameof(ShowId2));
		OnPropertyChanged(nameof(ShowId3));

		// SelectedIdsChanged is raised only after both visibility properties have been refreshed,
		// so subscribers see the new values.
		await e.HandleAsync(async () => await SelectedIdsChanged.InvokeAsync(this, null));
	}

	private async void OnSettingChanged(object sender, ELBELIA.Devices.SettingChangedEventArgs e)
	{
		// Only the traits-per-page setting matters here; every other setting change is ignored.
		if (e.Name != NoteTakingSettingsViewModel.TraitsPerPageSettingName)
		{
			return;
		}

		await e.HandleAsync(async () =>
		{
			TraitsPerPage = await NoteTakingSettingsViewModel.GetTraitsPerPage(_storage.CachedStorage);
		});
	}

	private void OnTemplateChanged(object sender, TemplateChangedEventArgs e)
	{
		UpdateTraits();
	}

	private async Task OnTraitSelectorHidden(TraitSelectionMessage message)
	{
		// A null selection means the selector was closed without a choice, so the custom traits
		// are left unchanged.
		if (message.SelectedTraits != null)
		{
			await TemplateContext.UpdateCustomTraits(message.SelectedTraits);
		}
	}

	[RelayCommand(CanExecute = nameof(CanSelectRemove))]
	private Task Remove()
	{
		return TemplateContext.RemoveSelectedTrait();
	}

	[RelayCommand(CanExecute = nameof(CanSelectDown))]
	private Task SelectDown()
	{
		return TemplateContext.MoveSelectedTraitDown();
	}

	[RelayCommand(CanExecute = nameof(CanShowNoteTakingSettings))]
	private async Task ShowNoteTakingSettings()
	{
		if (NotesNavigator?.Current != null)
		{
			NoteTakingSettingsMessage message = new(NotesNavigator.Current.ViewModel.Plot);
			message.TryTokenize(NavigationToken);
			await message.Show();
		}
	}

	private void UpdateCollectorPiece()
	{
		if (_navigator != null)
		{
			CollectorPiece = _navigator.CurrentCollectorPiece;
		}
	}

	private void UpdateTraits()
	{
		Traits = TemplateContext.Template?.CustomTraits;
	}
}
