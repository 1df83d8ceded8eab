using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using MapTrait = ELBELIA.Alta.Map.Trait;

namespace ELBELIA.Alta.NoteTaking;

/// <summary>
/// Provides a common base class for view models containing values to be displayed in the UI and recorded in the current plot.
/// </summary>
public abstract partial class TraitDataViewModel : ViewModelBase, IDataErrorInfo, ITraitEditor
{
	/// <summary>
	/// The backup logger
	/// </summary>
	private readonly IBackupLog _backupLogger;
	private readonly IIdentifierContext _identifierContext;

	/// <summary>
	/// The notes view model
	/// </summary>
	protected readonly INoteTakingNavigator NotesNavigator;

	/// <summary>
	/// The trait view.
	/// </summary>
	private IFocusableEditor _editor;
	/// <summary>
	/// if the view has had focus
	/// </summary>
	[ObservableProperty]
	private bool _hasFocus;
	/// <summary>
	/// The last logged value.
	/// </summary>
	private string _lastLogged;
	/// <summary>
	/// The last saved value.
	/// </summary>
	private string _lastSavedValue;
	/// <summary>
	/// whether to requst focus on the editor when loaded
	/// </summary>
	private bool _requestFocusOnLoad;
	/// <summary>
	/// The string value.
	/// </summary>
	[ObservableProperty]
	private string _stringValue;
	/// <summary>
	/// The trait.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CurrentTraitData))]
	[NotifyPropertyChangedFor(nameof(DataType))]
	[NotifyPropertyChangedFor(nameof(Length))]
	private MapTrait _trait;

	/// <summary>
	/// Determines whether the current value can be saved.
	/// </summary>
	/// <returns><c>true</c> if the value can be saved, <c>false</c> otherwise</returns>
	protected abstract bool CanSaveValue();

	/// <summary>
	/// Saves the current value.
	/// </summary>
	protected abstract Task Save();

	/// <summary>
	/// Initializes a new instance of the <see cref="TraitDataViewModel"/> class.
	/// </summary>
	protected TraitDataViewModel(MapTrait trait, TraitData traitData, INoteTakingNavigator notesNavigator, IMapStorageAccess mapStorageAccess,
		IIdentifierContext identifierContext, IBackupLog backupLogger, ILogger<TraitDataViewModel> logger) : base(logger)
	{
		ArgumentNullException.ThrowIfNull(trait);
		ArgumentNullException.ThrowIfNull(traitData);

		Trait = trait;
		NotesNavigator = notesNavigator ?? throw new ArgumentNullException(nameof(notesNavigator));
		_identifierContext = identifierContext ?? throw new ArgumentNullException(nameof(identifierContext));
		_backupLogger = backupLogger ?? throw new ArgumentNullException(nameof(backupLogger));

		MapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
		UpdateValueWithTraitData(traitData);
		// Detached in Dispose. Without that, a disposed cell would keep reloading data.
		mapStorageAccess.TraitDataChanged += OnTraitDataSaved;
	}

	/// <summary>
	/// Gets the current trait data.
	/// </summary>
	/// <value>The current trait data.</value>
    public TraitData CurrentTraitData => TraitData;
    /// <summary>
    /// The data type of the trait data.
    /// </summary>
    public DataType DataType => TraitData.DataType;
 
	/// <summary>
	/// Whether updates to this editor will be delayed by 275ms.
	/// </summary>
	public bool IsDelayed { get; private set; }

	/// <summary>
	/// Gets the last saved value.
	/// </summary>
	/// <value>The last saved value.</value>
	public virtual string LastSaved
	{
		get => _lastSavedValue;
		protected set => SetProperty(ref _lastSavedValue, value);
	}

	/// <summary>
	/// The length of Trait.
	/// </summary>
	public int Length => Trait.Length;

	protected IMapStorageAccess MapStorageAccess { get; }
	/// <summary>
	/// Whether the StringValue was set so it shouldn't move.
	/// </summary>
	protected bool SetStringValueWithoutMove { get; set; }
	/// <summary>
	/// Gets or sets the trait data.
	/// </summary>
	/// <value>The trait.</value>
	protected TraitData TraitData { get; set; }

	public string Error { get; protected set; }

	public virtual string this[string columnName]
	{
		get
		{
			Error = string.Empty;

			// Only StringValue is validated, and Error is reset on every lookup, so it always
			// reflects the last column queried.
			if (columnName.Equals(nameof(StringValue)) && !CanSaveValue())
			{
				Error = Resource.TraitDataViewModel_this_Invalid_Trait_Value;
			}

			return Error;
		}
	}

	/// <summary>
	/// Returns true for an empty string.
	/// </summary>
	public static bool AreAllValidNumericChars(string str) => str.All(ch => char.IsNumber(ch) || char.IsDigit(ch));

	/// <summary>
	/// Delays the next update.
	/// </summary>
	public void DelayNextUpdate()
	{
		IsDelayed = true;
	}

	/// <summary>
	/// Sends focus to the view.
	/// </summary>
	/// <returns><c>true</c> if successfully sent focus, <c>false</c> otherwise</returns>
	public bool Focus()
	{
		if (_editor != null)
		{
			if (HasFocus)
			{
				return true;
			}

			return _editor.Focus();
		}

		_requestFocusOnLoad = true;
		return false;
	}

	public event EventHandler GotFocus;

	public virtual async Task OnEnterPress(KeyPressArgs keyPressArgs)
	{
		// An empty cell takes the trait's default value first. The flag keeps that assignment from
		// saving or moving by itself, so the save and move below happen only once.
		if (string.IsNullOrEmpty(StringValue))
		{
			var defaultText = Convert.ToString(Trait.DefaultValue, CultureInfo.CurrentCulture);
			SetStringValueWithoutMove = defaultText != StringValue;
			StringValue = defaultText; // SKIP: Set initial string value.
		}

		if (CanSaveValue())
		{
			await SaveAndMoveNext().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Sets the trait data and updates the StringValue if the trait data has changed.
	/// </summary>
	/// <remarks>
    /// <para>
    /// This method in no longer expected to be called for a <see cref="TraitDataViewModel"/> that has the focus of the UI.  As such,
    /// the StringValue will no longer move focus if isRetrieval is set to <c>true</c>.
    /// </para>
	/// </remarks>
	/// <param name="data">The trait data.</param>
	/// <param name="trait">The trait.</param>
	/// <param name="isRetrieval"><c>true</c> if this data is being loaded from the data present, <c>false</c> if this is a different value for an already existing entry.</param>
	public void SetTraitData(TraitData data, MapTrait trait, bool isRetrieval = false)
	{
		ArgumentNullException.ThrowIfNull(trait);

		Trait = trait;
		TraitData = data ?? throw new ArgumentNullException(nameof(data));
        
        // While delayed, the cell keeps its old text for 275 ms and the refresh runs off the UI
        // thread. The flag clears only after that refresh, so every SetTraitData call in the
        // window schedules its own delayed update.
        if (IsDelayed)
        {
            Logger.LogDebug("Starting Lag update for {TraitName} from [{FromValue}] to [{ToValue}]", Trait.Name, StringValue, TraitData.Value);
			Task.Run(async () =>
			{
				await Task.Delay(275).ConfigureAwait(false);
				UpdateValueWithTraitData(TraitData);
				IsDelayed = false;
			}).SafeFireAndForget();
        }
        else
        {
            UpdateValueWithTraitData(TraitData);
        }

        // A value loaded from storage counts as already logged, so losing focus does not write it
        // to the backup log again.
        if (isRetrieval)
        {
            _lastLogged = StringValue;
        }
    }

	/// <summary>
	/// Releases unmanaged and - optionally - managed resources.
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected override void Dispose( bool disposing )
	{
		base.Dispose( disposing );

		MapStorageAccess.TraitDataChanged -= OnTraitDataSaved;
	}

	/// <summary>
	/// Called on the key down press event.
	/// </summary>
	/// <param name="e">The <see cref="KeyPressArgs" /> instance containing the event data.</param>
	protected virtual async Task OnKeyDownPress(KeyPressArgs e)
	{
		if ((_editor == null) || (NotesNavigator == null))
		{
			return;
		}
		e.Handled = true;
		await NotesNavigator.MoveDown().ConfigureAwait(false);
	}

	/// <summary>
	/// Called on the key left press event.
	/// </summary>
	/// <param name="e">The <see cref="KeyPressArgs" /> instance containing the event data.</param>
	protected virtual async Task OnKeyLeftPress(KeyPressArgs e)
	{
		if ((_editor == null) || (NotesNavigator == null))
		{
			return;
		}

		// The editor moves within its own content first. Only when it cannot move any further does
		// the key go on to move to the neighbouring cell.
		if (!_editor.MoveLeft())
		{
			e.Handled = true;
			await NotesNavigator.MoveLeft().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Called on the key right press event.
	/// </summary>
	/// <param name="e">The <see cref="KeyPressArgs" /> instance containing the event data.</param>
	protected virtual async Task OnKeyRightPress(KeyPressArgs e)
	{
		if ((_editor == null) || (NotesNavigator == null))
		{
			return;
		}

		// The same rule as for the left key: the editor moves inside first, and only when it
		// cannot does the key move to the next cell.
		if (!_editor.MoveRight())
		{
			e.Handled = true;
			await NotesNavigator.MoveRight().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Called on the key up press event.
	/// </summary>
	/// <param name="e">The <see cref="KeyPressArgs" /> instance containing the event data.</param>
	protected virtual async Task OnKeyUpPress(KeyPressArgs e)
	{
		if ((_editor == null) || (NotesNavigator == null))
		{
			return;
		}

		e.Handled = true;
		await NotesNavigator.MoveUp().ConfigureAwait(false);
	}

	protected async void OnTraitDataSaved(object sender, PlotDataChangedEventArgs<TraitDataKey> e)
	{
		// Every view model hears every trait change, so ignore changes for other keys.
		if (e.DataKey != TraitData.TraitKey)
		{
			return;
		}

		await e.HandleAsync(async () =>
		{
			// No matter what, the TraitData was supposed to be saved, so go get it from the caching storage.
			var cache = await MapStorageAccess.CachedStorage.GetPlotData(TraitData.TraitKey).ConfigureAwait(false);
			// If the cache has no entry, compare against an empty record, so a value deleted
			// elsewhere clears this cell too.
			var newData = cache ?? TraitData.Empty(TraitData.PlotKey, TraitData.TraitName, TraitData.DataType, TraitData.RepetitiveId, null);
			// Only the typed field that matches the data type is compared, and the cell is
			// reloaded only when it differs. This avoids resetting text that is already current.
			switch (TraitData.DataType)
			{
				case DataType.Int:
					if (newData.NumericValue != TraitData.NumericValue)
					{
						SetTraitData(newData, Trait);
					}
					break;
				case DataType.Float:
					if (newData.DecimalValue != TraitData.DecimalValue)
					{
						SetTraitData(newData, Trait);
					}
					break;
				case DataType.DateTime:
					if (newData.DateTimeValue != TraitData.DateTimeValue)
					{
						SetTraitData(newData, Trait);
					}
					break;
				case DataType.String:
					if (newData.StringValue != TraitData.StringValue)
					{
						SetTraitData(newData, Trait);
					}
					break;
			}
		}).ConfigureAwait(false);
	}


	protected virtual Task PreviewKeyDown(KeyPressArgs e) => Task.CompletedTask;

	protected async Task SaveAndMoveNext()
	{
		if (CanSaveValue())
		{
			await SaveAll().ConfigureAwait(false);
			await NotesNavigator.MoveNext().ConfigureAwait(false);
		}
	}

	protected virtual void SetValueWithoutMove(object value)
	{
		var text = Convert.ToString(value, CultureInfo.CurrentCulture);
		SetStringValueWithoutMove = text != StringValue;
		StringValue = text; // SKIP: Set initial string value.
	}

	protected virtual async Task StringValueChanged(string value)
	{
		// Programmatic sets (loading data, Enter on an empty cell) raise this handler too, and the
		// flag stops them from saving or moving. It is cleared afterwards in either case so it
		// covers exactly one change.
		if (!SetStringValueWithoutMove)
		{
			// A full-width entry counts as complete: with Length 3, typing a third character saves
			// and moves on. A shorter entry is saved in place.
			if (value != null && value.Length >= Length)
			{
				await SaveAndMoveNext().ConfigureAwait(false);
			}
			else
			{
				await Save().ConfigureAwait(false);
			}
		}

		SetStringValueWithoutMove = false;
	}

	[RelayCommand]
	private void LoadEditor(IFocusableEditor editor)
	{
		if (_editor != null)
		{
			// Unhook the previous editor before taking the new one, so a reloaded view does not
			// leave the old editor raising focus events into this view model.
			_editor.GotFocus -= OnEditorGotFocus;
			_editor.LostFocus -= OnEditorLostFocus;
		}

		_editor = editor;
		_editor.GotFocus += OnEditorGotFocus;
		_editor.LostFocus += OnEditorLostFocus;

		// Focus() called before any editor was loaded only sets this flag, so the request is
		// carried out here once an editor exists.
		if (_requestFocusOnLoad)
		{
			_editor.Focus();
			_requestFocusOnLoad = false;
		}
	}

	private async Task LogToBackupLog(TraitDataKey traitData, string value)
	{
		try
		{
			value ??= string.Empty;
			IList<string> args = null;
			// Four-row maps read range and row from the stored identifier text. Other maps convert
			// the physical plot position to display numbers. If a four-row plot has no identifier,
			// args stays null and the backup write is skipped, yet the value still counts as
			// logged.
			if (MapStorageAccess.MapContext.MapType == MapType.FourRow)
			{
				var identData = await MapStorageAccess.CachedStorage.GetIdentifierData(new("RangeRow", new(traitData.PlotKey.PlotRange, traitData.PlotKey.PlotRow))).ConfigureAwait(false);
				if (identData != null)
				{
					var fourRowString = identData.Value.ToString()!;
					args = new List<string>
					{
						DateTime.Now.ToShortDateString(),
						DateTime.Now.ToLongTimeString(),
						PhysicalToDisplayConverter.GetRangeFromFourRowString(fourRowString),
						PhysicalToDisplayConverter.GetRowFromFourRowString(fourRowString),
						Trait.Name,
						value
					};
				}
			}
			else
			{
				var pl = MapStorageAccess.PlotDisplayConverter.CalculateDisplayPosition(new(traitData.PlotKey.PlotRange, traitData.PlotKey.PlotRow));
				args = new List<string>
				{
					DateTime.Now.ToShortDateString(),
					DateTime.Now.ToLongTimeString(),
					pl.Range.ToString( CultureInfo.InvariantCulture ),
					pl.Row.ToString( CultureInfo.InvariantCulture ),
					Trait.Name,
					value
				};
			}

			if (args != null)
			{
				await _backupLogger.LogTraitData(MapStorageAccess, _identifierContext, traitData, value).ConfigureAwait(false);
			}

			_lastLogged = value;
		}
		catch (Exception e)
		{
			// An empty value is shown as [NULL] only in the error message.
			if (string.IsNullOrEmpty(value))
			{
				value = "[NULL]";
			}

			Logger.LogError(e, "Failed to log trait ({Trait}, {Value}) to backup log", Trait.Name, value);
		}
	}

	private void OnEditorGotFocus(object sender, EventArgs e)
	{
		if ( HasFocus )
		{
			// A repeated GotFocus for the cell that is already current is ignored, so listeners do
			// not run the focus handling twice.
			if ( NotesNavigator.Current?.ViewModel?.TraitData == this )
			{
				Logger.LogDebug( "{Trait} already had focus", Trait.Name );
				return;
			}
		}

		HasFocus = true;
		GotFocus?.Invoke( sender, e );
	}

	private void OnEditorLostFocus(object sender, EventArgs e)
	{
		HasFocus = false;

		// Clear the navigator's current cell only if it still points at this one, so a focus
		// change that already selected another cell is not undone.
		if (NotesNavigator.Current?.ViewModel?.TraitData == this)
		{
			NotesNavigator.SetCurrent(null);
		}
	}

    /// <summary>
    /// Called on the preview key down event.
    /// </summary>
    /// <param name="args">The <see cref="KeyPressArgs" /> instance containing the event data.</param>
    [RelayCommand]
	private async Task OnPreviewKeyDown(KeyPressArgs args)
	{
		switch (args.Key)
		{
			case Key.Enter:
				// Enter is ignored when already handled or while a user notification is shown, so
				// the keypress does not also save and advance the cell.
				if (args.Handled)
				{
					Logger.LogDebug("ENTER already handled");
					break;
				}
				if (NotificationHub.IsUserNotificationVisible)
				{
					Logger.LogWarning("ENTER pressed in note taking but notification was visible");
					break;
				}
				args.Handled = true;
				await OnEnterPress(args).ConfigureAwait(false);
				break;
			case Key.Up:
				args.Handled = true;
				await OnKeyUpPress(args).ConfigureAwait(false);
				break;
			case Key.Down:
				args.Handled = true;
				await OnKeyDownPress(args).ConfigureAwait(false);
				break;
			case Key.Left:
				args.Handled = true;
				await OnKeyLeftPress(args).ConfigureAwait(false);
				break;
			case Key.Right:
				args.Handled = true;
				await OnKeyRightPress(args).ConfigureAwait(false);
				break;
			default:
				// Any other key reaches the subclass hook only if nothing has handled it yet.
				if ( !args.Handled )
				{
					await PreviewKeyDown( args ).ConfigureAwait( false );
				}
				break;
		}
	}

	private async Task SaveAll()
	{
		try
		{
			// Backup logging failures are caught so they never stop the value from being stored.
			await LogToBackupLog(TraitData.TraitKey, StringValue).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			Logger.LogError(e);
		}

		// Inside one transaction, the plot record is created first if missing, and the note-taking
		// sequence number is set when it is null or not positive, before the subclass saves the
		// value.
		await MapStorageAccess.Storage.DoInTransaction(async _ =>
		{
			var plot = await MapStorageAccess.CachedStorage.GetPlot(TraitData.TraitKey.PlotKey).ConfigureAwait(false);
			if (plot == null)
			{
				plot = new Plot(TraitData.TraitKey.PlotKey) { Status = PlotStatus.Active };
				await MapStorageAccess.Storage.SavePlot(plot).ConfigureAwait(false);
			}
			var currentNumber = await MapStorageAccess.CachedStorage.GetLatestSequenceNumber(TraitData.TraitKey.PlotKey, NavigationOrder.NoteTaking).ConfigureAwait(false);
			if (currentNumber == null || currentNumber <= 0)
			{
				var latestRepetitiveId = await MapStorageAccess.Storage.GetLatestRepetitiveId(TraitData.TraitKey.PlotKey).ConfigureAwait(false);
				await MapStorageAccess.Storage.SetSequenceNumber(plot.Key, NavigationOrder.NoteTaking, latestRepetitiveId).ConfigureAwait(false);
			}
			await Save().ConfigureAwait(false);
		}).ConfigureAwait(false);


	}

	/// <summary>
	/// Updates the value with trait data.
	/// </summary>
	/// <param name="traitData">The trait data.</param>
	private void UpdateValueWithTraitData(TraitData traitData)
	{
		TraitData = traitData;
		SetValueWithoutMove(TraitData.Value);
	}

    /// <summary>
    /// Called on the text preview event.
    /// </summary>
    /// <param name="e">The <see cref="TextCompositionEventArgs" /> instance containing the event data.</param>
    [RelayCommand]
	private void TextPreview( TextCompositionEventArgs e)
	{
		switch (Trait.DataType)
		{
			case DataType.Int:
				// For integer traits, a piece of typed text that does not parse as an int is
				// rejected.
				if ( !int.TryParse( e.Text, out _ ))
				{
					e.Handled = true;
				}
				break;
			default:
				// For float traits, text that parses is accepted. A lone decimal separator is
				// accepted unless the value already has one. Text ending in the separator must
				// contain exactly one separator and otherwise parse. Anything else is rejected.
				if (TraitData.DataType != DataType.Float)
				{
					break;
				}

				if (string.IsNullOrWhiteSpace(e.Text))
				{
					e.Handled = true;
					break;
				}

				if ( double.TryParse( e.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out _ ))
				{
					break;
				}

				var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
				if (e.Text == separator)
				{
					if (!string.IsNullOrEmpty(StringValue) && StringValue.Contains(separator))
					{
						e.Handled = true;
						break;
					}
				}
				else if ( e.Text.EndsWith( separator ))
				{
					var stripped = e.Text.Replace( separator, string.Empty );
					// A length mismatch after stripping means the separator appears more than
					// once, for example "1,2," when the separator is ",".
					if (stripped.Length + separator.Length != e.Text.Length)
					{
						e.Handled = true;
					}

					if (!double.TryParse(stripped, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
					{
						e.Handled = true;
						break;
					}
				}
				else
				{
					e.Handled = true;
				}
				break;
		}
	}

	partial void OnHasFocusChanged(bool value)
	{
		// Log on focus loss only when the text differs from the last logged value. A null
		// _lastLogged means nothing has been retrieved or logged yet, so nothing is written.
		if (!value && _lastLogged != StringValue && _lastLogged != null)
		{
			LogToBackupLog(TraitData.TraitKey, StringValue).SafeFireAndForget();
		}
	}

	partial void OnStringValueChanged(string value)
	{
		StringValueChanged(value).SafeFireAndForget();
	}
}
