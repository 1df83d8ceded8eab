/*
 * Backs a form that creates, copies or edits a Trait: it holds the form fields, validates them
 * through the IDataErrorInfo indexer and the Is*Invalid flags, and saves the result. Setup must be
 * called first. It fixes the edit type, the trait being edited and the list of existing traits
 * that names are checked against. The type flags all read and write the shared _traitDataType and
 * _isListTrait fields. Pick-list values live in a SourceList that is mirrored into a read-only
 * collection through the dispatcher. A save always writes system storage, and writes map storage
 * only when the loaded map already holds a trait with that name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels
{
  [Injectable(InjectAs.Transient)]
  public partial class TraitEditViewModel : ViewModelBase, IDataErrorInfo, IPickListManager
  {
    /// <summary>
    /// Used as MaxLength for text traits; the rating and decimal types lower MaxLength to 10.
    /// </summary>
    private const int DefaultMaxLength = 2000;
    private const int DefaultLength = 1;
    private readonly ISystemStorage _systemStorage;
    private readonly IMapStorageAccess _mapStorage;
    private readonly IAsyncDispatcher _dispatcher;

    /// <summary>
    /// Used only for name uniqueness in New and Copy modes; Setup leaves it empty in Edit mode when
    /// no list is passed, because the name cannot change there.
    /// </summary>
    private IReadOnlyList<Trait> _allExistingTraits;
    /// <summary>
    /// Set by Setup; until then it holds New, the enum's first member.
    /// </summary>
    private EditType _editType;
    private bool _isListTrait;
    private int _length = DefaultLength;
    /// <summary>
    /// Only Edit mode assigns this; Copy and New leave it null, so saving builds a new Trait
    /// instead.
    /// </summary>
    private Trait _traitToEdit;
    /// <summary>
    /// Together with _isListTrait this decides which Is*Trait flag reads true: a list trait is a
    /// String with _isListTrait set.
    /// </summary>
    private DataType _traitDataType = DataType.String;
    [ObservableProperty] private object _defaultTraitValue;
    [ObservableProperty] private string _description;
    [ObservableProperty] private string _headerText;
    [ObservableProperty] private bool _isDefaultValueInvalid;
    [ObservableProperty] private bool _isLengthInvalid;
    [ObservableProperty] private bool _isNameInvalid;
    [ObservableProperty] private bool _isNewTrait = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPostHarvest))]
    private bool _isPreHarvest = true;
    [ObservableProperty] private bool _isRepetitive;
    [ObservableProperty] private int _maxLength = DefaultMaxLength;
    [ObservableProperty] private string _name;
    /// <summary>
    /// The mutable store for pick-list values; _pickListValues is its read-only mirror and the only
    /// view exposed through PickListValues.
    /// </summary>
    private readonly SourceList<PickListValueViewModel> _pickListValuesSource;
    private readonly ReadOnlyObservableCollection<PickListValueViewModel> _pickListValues;

    public TraitEditViewModel(ISystemStorage systemStorage, IMapStorageAccess mapStorage, IAsyncDispatcher dispatcher, ILogger<TraitEditViewModel> logger) : base(logger)
    {
      _systemStorage = systemStorage ?? throw new ArgumentNullException(nameof(systemStorage));
      _mapStorage = mapStorage ?? throw new ArgumentNullException(nameof(mapStorage));
      _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

      _pickListValuesSource = new SourceList<PickListValueViewModel>().DisposeWith(this);
      // Changes to the source reach _pickListValues through the dispatcher; both the source list
      // and this subscription are disposed with the view model.
      _pickListValuesSource
        .Connect()
        .ObserveOnUI(_dispatcher)
        .Bind(out _pickListValues)
        .Subscribe()
        .DisposeWith(this);
    }

    /// <summary>
    /// Acts as one option of a radio group: assigning false changes nothing except re-raising
    /// notifications through Invalidate.
    /// </summary>
    public bool IsDateTrait
    {
      get { return _traitDataType == DataType.DateTime; }
      set
      {
        if (value)
        {
          _traitDataType = DataType.DateTime;
          _isListTrait = false;
          // The old default value is dropped, since a value typed for another type would usually
          // fail date conversion in IsValidDefaultValue.
          DefaultTraitValue = null;
        }
        Invalidate();
      }
    }

    public bool IsDecimalTrait
    {
      get { return _traitDataType == DataType.Float; }
      set
      {
        if (value)
        {
          _traitDataType = DataType.Float;
          _isListTrait = false;
          // Changing MaxLength also runs OnMaxLengthChanged, which calls Invalidate; the explicit
          // call below still covers the case where MaxLength was already 10.
          MaxLength = 10;
        }
        Invalidate();
      }
    }

    public bool IsListTrait
    {
      get { return _isListTrait; }
      set
      {
        // SetProperty raises a change only when the value differs. Clearing the flag leaves the
        // type as String, so IsTextTrait then reads true. MaxLength is not touched here.
        if (SetProperty(ref _isListTrait, value))
        {
          if (value)
          {
            _traitDataType = DataType.String;
          }
        }
        Invalidate();
      }
    }

    public bool IsPostHarvest
    {
      get { return !IsPreHarvest; }
      set { IsPreHarvest = !value; }
    }

    public bool IsRatingTrait
    {
      get { return _traitDataType == DataType.Int; }
      set
      {
        if (value)
        {
          _traitDataType = DataType.Int;
          _isListTrait = false;
          MaxLength = 10;
        }
        Invalidate();
      }
    }

    public bool IsTextTrait
    {
      // A list trait is also a String, so the list flag must be excluded for this to be false for
      // pick lists.
      get { return _traitDataType == DataType.String && !IsListTrait; }
      set
      {
        if (value)
        {
          _traitDataType = DataType.String;
          _isListTrait = false;
          MaxLength = DefaultMaxLength;
        }
        Invalidate();
      }
    }

    /// <summary>
    /// For list traits the stored length is raised to the longest pick-list value. Example: with
    /// values "ab" and "abcd", assigning 2 stores 4. DefaultTraitValue is re-announced because its
    /// length check depends on Length.
    /// </summary>
    public int Length
    {
      get { return _length; }
      set
      {
        // Raised by hand because this property is not generated by ObservableProperty.
        OnPropertyChanging();
        _length = value;
        if (IsListTrait)
        {
          if (PickListValues?.Count > 0)
          {
            _length = Math.Max(_length, PickListValues.Select(item => item.Value.Length).Max());
          }
        }
        OnPropertyChanged();
        IsLengthInvalid = !IsValidLength();
        OnPropertyChanged(nameof(DefaultTraitValue));
      }
    }

    /// <summary>
    /// Holds the message from the most recent indexer lookup, which is empty when that column
    /// passed.
    /// </summary>
    public string Error { get; private set; }

    /// <summary>
    /// IDataErrorInfo lookup that returns the first failing check for a column. The type-flag
    /// columns re-check length and default value, because switching type changes MaxLength and how
    /// the default value is parsed.
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        switch (columnName)
        {
          case nameof(Name):
            {
              if (!IsValidTraitName(out var message))
              {
                return Error = message;
              }
              break;
            }

          case nameof(Length):
            {
              if (!IsValidLength(out var message))
              {
                return Error = message;
              }
              break;
            }

          case nameof(DefaultTraitValue):
            {
              if (!IsValidDefaultValue(out var message))
              {
                return Error = message;
              }
              break;
            }

          case nameof(IsDateTrait):
          case nameof(IsTextTrait):
          case nameof(IsRatingTrait):
          case nameof(IsDecimalTrait):
            {
              if (!IsValidLength(out var lengthError))
              {
                return Error = lengthError;
              }
              if (!IsValidDefaultValue(out var defaultValueError))
              {
                return Error = defaultValueError;
              }
              break;
            }

          // Columns not named above are never reported as invalid.
          default:
            {
              return Error = string.Empty;
            }
        }

        return Error = string.Empty;
      }
    }

    public IReadOnlyList<PickListValueViewModel> PickListValues => _pickListValues;

    public void RemovePickListItem(PickListValueViewModel vm)
    {
      _pickListValuesSource.Remove(vm);
    }

    /// <summary>
    /// The cast unboxes, so T must match the converted type exactly, for example int for
    /// DataType.Int and double for DataType.Float.
    /// </summary>
    public static T ConvertDefaultValue<T>(DataType dataType, object defaultTraitValue)
    {
      return (T)ConvertDefaultValue(dataType, defaultTraitValue);
    }

    /// <summary>
    /// An empty string becomes null for every type; a whitespace string does not. For String a
    /// non-string input gives null. Other types go through Convert, so "3.5" gives 3.5 for Float
    /// but throws a FormatException for Int.
    /// </summary>
    public static object ConvertDefaultValue(DataType dataType, object defaultTraitValue)
    {
      if (defaultTraitValue is string s && string.IsNullOrEmpty(s))
      {
        return null;
      }

      switch (dataType)
      {
        case DataType.String:
          {
            return defaultTraitValue as string;
          }

        default:
          {
            if (defaultTraitValue is null)
            {
              return null;
            }

            return dataType switch
            {
              DataType.Int => Convert.ToInt32(defaultTraitValue),
              DataType.Float => Convert.ToDouble(defaultTraitValue),
              DataType.DateTime => Convert.ToDateTime(defaultTraitValue),
              _ => throw new ArgumentOutOfRangeException(nameof(dataType))
            };
          }
      }
    }
    /// <summary>
    /// Command guard for Save, and also checked again inside SaveTrait before anything is written.
    /// </summary>
    public bool CanSave()
    {
      if (!IsValidLength())
      {
        return false;
      }

      if (!IsValidDefaultValue())
      {
        return false;
      }

      if (IsListTrait && PickListValues.Count == 0)
      {
        return false;
      }

      // In Edit mode the type and display name must still match the trait passed to Setup, since
      // the edit path writes neither of them.
      if (_editType == EditType.Edit)
      {
        if (_traitToEdit.DataType != _traitDataType)
        {
          return false;
        }

        if (_traitToEdit.DisplayName != this.Name)
        {
          return false;
        }
      }
      else
      {
        // New and Copy require a non-blank name that no existing trait uses, either as is or with
        // the list prefix.
        if (!IsValidTraitName(out _))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Returns the form to a blank text trait. Setting IsTextTrait also restores MaxLength to
    /// DefaultMaxLength before Length is set to 1.
    /// </summary>
    public void Reset()
    {
      this.Name = null;
      this.Description = null;
      this.DefaultTraitValue = null;
      this.IsPreHarvest = true;
      this.IsTextTrait = true;
      this.Length = 1;

      _pickListValuesSource.Clear();
    }

    /// <summary>
    /// A list trait with unfinished text in the default-value box is not saved at once. The user is
    /// asked whether to add that text as a pick-list value, and null is returned. Either answer
    /// clears the pending text and then calls SaveTrait again, which then saves.
    /// </summary>
    public async Task<Trait> SaveTrait()
    {
      if (IsListTrait && DefaultTraitValue is not null)
      {
        // List traits are String typed, so this yields the text itself, or null when it is empty.
        var result = this.ConvertDefaultValue(DefaultTraitValue) as string;
        if (!string.IsNullOrEmpty(result))
        {
          UserNotificationPost.SendWarning(
              string.Format(Resource.Add___0___as_a_pick_list_value_, DefaultTraitValue),
              Resource.MoistureCurveEditViewModel_OnToolboxCancelled_Save_Changes_,
              NotificationAction.ForAction(
                action: async () =>
                {
                  AddDefaultValue();
                  if (CanSave())
                  {
                    await SaveTrait();
                  }
                  else
                  {
                    Logger.LogWarning("Can't save pick list trait");
                  }

                },
                Resource.Yes,
                autoDismiss: true),
              NotificationAction.ForAction(
                action: async () =>
                {
                  DefaultTraitValue = null;
                  if (CanSave())
                  {
                    await SaveTrait();
                  }
                  else
                  {
                    Logger.LogWarning("Can't save pick list trait");
                  }
                },
                Resource.No,
                autoDismiss: true)
              );

          // Callers receive null here; the trait is only saved later, from a notification action.
          return default;
        }
      }

      // Throws rather than returning null, so callers that bypass the Save command's guard see the
      // failure.
      if (!CanSave())
      {
        throw new InvalidOperationException(Resource.TraitIsInvalidAndCannotBeSaved);
      }

      switch (_editType)
      {
        case EditType.New:
        case EditType.Copy:
          {
            var prefix = string.Empty;
            if (IsListTrait)
            {
              // List traits are stored under a prefixed Name while DisplayName keeps the typed
              // text; a list trait named "Color" is stored as "_LIST_Color".
              prefix = "_LIST_";
            }

            var trait = new Trait(prefix + this.Name, this.Name, _traitDataType)
            {
              Length = this.Length,
              Description = this.Description
            };

            // A trait carries either pick-list values or a default value, never both from this
            // form.
            if (IsListTrait)
            {
              trait.PickListValues = PickListValues.Select(item => item.Value).ToList();
            }
            else
            {
              trait.DefaultValue = this.ConvertDefaultValue(DefaultTraitValue);
            }

            trait.CollectPostPlot = IsPostHarvest;
            trait.DataSource = TraitDataSource.Keyboard;
            trait.Repetitive = this.IsRepetitive;

            await SaveTrait(trait);
            return trait;
          }

        // Updates the edited instance in place and returns it. Name, DisplayName, DataType and
        // DataSource are left unchanged; CanSave has already checked that the form did not alter
        // name or type.
        case EditType.Edit:
          {
            _traitToEdit.Length = this.Length;
            _traitToEdit.Description = this.Description;
            _traitToEdit.CollectPostPlot = IsPostHarvest;

            if (IsListTrait)
            {
              _traitToEdit.PickListValues = PickListValues.Select(item => item.Value).ToList();
            }
            else
            {
              _traitToEdit.DefaultValue = this.ConvertDefaultValue(DefaultTraitValue);
            }

            _traitToEdit.Repetitive = this.IsRepetitive;

            await SaveTrait(_traitToEdit);
            return _traitToEdit;
          }

        default:
          {
            throw new ArgumentOutOfRangeException();
          }
      }
    }

    /// <summary>
    /// Must run before the form is used. When no traits are supplied and the mode is New or Copy,
    /// it loads the combined trait list from map and system storage for name checks.
    /// </summary>
    public async Task Setup(EditType editType, Trait trait = null, IReadOnlyList<Trait> existingTraits = null)
    {
      _editType = editType;

      // Cleared first so that an earlier Edit target cannot carry over into New or Copy.
      _traitToEdit = null;

      if (existingTraits is null)
      {
        _allExistingTraits = _editType == EditType.Edit ? Array.Empty<Trait>() : await TraitSelectorViewModel.CombineTraits(_mapStorage, _systemStorage);
      }
      else
      {
        _allExistingTraits = existingTraits;
      }

      switch (_editType)
      {
        case EditType.New:
          {
            if (trait is not null)
            {
              Logger.LogWarning("{Type} received a trait [{Trait}] during setup with an edit type set to New", this.GetType().Name, trait.Name);
            }

            Reset();

            IsNewTrait = true;
            HeaderText = string.Format(Resource.TraitsViewModel_OnLightboxLoad_Add_New_Trait);
            break;
          }

        case EditType.Edit:
          {
            if (trait is null)
            {
              throw new InvalidOperationException(string.Format(Resource.When_setup_is_called_on__0__with_an_edit_type_of__Edit__a_trait_must_also_be_provided, this.GetType().Name));
            }

            _traitToEdit = trait;

            IsNewTrait = false;
            HeaderText = string.Format(Resource.TraitsViewModel_OnLightboxLoad_Edit____0_, trait.DisplayName);
            // Assigned after _editType and _traitToEdit are set, so OnNameChanged validates
            // against the trait being edited.
            Name = trait.DisplayName;

            LoadTrait(trait);

            break;
          }

        case EditType.Copy:
          {
            if (trait is null)
            {
              throw new InvalidOperationException(string.Format(Resource.When_setup_is_called_on__0__with_an_edit_type_of__Copy__a_trait_must_also_be_provided, this.GetType().Name));
            }
            // The copy's name comes from the AppendCopyFormat resource and is also used as the
            // header. _traitToEdit stays null, so saving creates a new trait whose name must be
            // unique.
            HeaderText = Name = string.Format(Resource.AppendCopyFormat, trait.DisplayName);

            LoadTrait(trait);

            IsNewTrait = true;
            break;
          }

        default:
          {
            throw new ArgumentOutOfRangeException(nameof(editType));
          }
      }
    }

    /// <summary>
    /// Moves the default-value text into the pick list and clears the box. Whitespace-only input is
    /// stored as an empty entry.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddDefaultValue))]
    private void AddDefaultValue()
    {
      var value = ConvertDefaultValue(DataType.String, DefaultTraitValue) as string;
      if (string.IsNullOrWhiteSpace(value))
      {
        value = string.Empty;
      }

      // Only one blank entry is allowed: a blank value is not added if the list already holds one.
      if (value.Length == 0 && PickListValues.Any(item => string.IsNullOrWhiteSpace(item.Value)))
      {
        return;
      }

      // For a list trait this applies the String rule: no longer than Length and no longer than
      // 100 characters.
      if (!IsValidDefaultValue())
      {
        return;
      }

      _pickListValuesSource.Add(new PickListValueViewModel(value, this));

      DefaultTraitValue = null;
      OnPropertyChanged(nameof(PickListValues));
    }

    /// <summary>
    /// Empty input is always allowed, since it may add the blank entry. Other text must not already
    /// be in the list (exact, case-sensitive match) and must pass the default-value check.
    /// </summary>
    private bool CanAddDefaultValue()
    {
      string value = ConvertDefaultValue(DataType.String, DefaultTraitValue) as string;
      return string.IsNullOrEmpty(value) ||
        (PickListValues.All(item => item.Value != value) && IsValidDefaultValue());
    }

    private object ConvertDefaultValue(object defaultTraitValue)
    {
      return ConvertDefaultValue(_traitDataType, defaultTraitValue);
    }

    /// <summary>
    /// Re-announces every type flag and DefaultTraitValue, then recomputes the three invalid flags,
    /// because a type change affects all of them.
    /// </summary>
    private void Invalidate()
    {
      OnPropertyChanged(nameof(IsRatingTrait));
      OnPropertyChanged(nameof(IsTextTrait));
      OnPropertyChanged(nameof(IsDateTrait));
      OnPropertyChanged(nameof(DefaultTraitValue));
      OnPropertyChanged(nameof(IsDecimalTrait));
      OnPropertyChanged(nameof(IsListTrait));

      IsDefaultValueInvalid = !IsValidDefaultValue();
      IsNameInvalid = !IsValidTraitName(out _);
      IsLengthInvalid = !IsValidLength();
    }

    /// <summary>
    /// Bound as a command whose CanExecute is CanSave.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save()
    {
      return SaveTrait();
    }

    private bool IsValidDefaultValue()
    {
      return IsValidDefaultValue(out _);
    }

    /// <summary>
    /// Null or an empty string is valid for every type. Int is capped by digit count: Length 3
    /// allows up to 999, and a Length above 9 uses int.MaxValue, because 10^10 - 1 does not fit in
    /// an int. Negative numbers are not bounded here.
    /// </summary>
    private bool IsValidDefaultValue(out string msg)
    {
      if (DefaultTraitValue is null || string.Empty.Equals(DefaultTraitValue))
      {
        msg = string.Empty;
        return true;
      }

      switch (_traitDataType)
      {
        case DataType.Int:
          {
            if (!string.IsNullOrWhiteSpace(DefaultTraitValue.ToString()))
            {
              try
              {
                var intValue = Convert.ToInt32(DefaultTraitValue);
                var maxValue = Length > 9 ? int.MaxValue : (int)(Math.Pow(10, Length) - 1);

                if (intValue > maxValue)
                {
                  msg = Resource.ValueExceedsLength;
                  return false;
                }
              }
              catch (Exception e)
              {
                msg = Resource.InvalidValue;
                Logger.LogWarning(e);
                return false;
              }
            }
            break;
          }

        case DataType.Float:
          {
            if (!string.IsNullOrWhiteSpace(DefaultTraitValue.ToString()))
            {
              try
              {
                var doubleValue = Convert.ToDouble(DefaultTraitValue);
                // Same cap without the int limit: with Length 2, 99 passes but 99.5 fails.
                var maxValue = Math.Pow(10, Length) - 1;

                if (doubleValue > maxValue)
                {
                  msg = Resource.ValueExceedsLength;
                  return false;
                }
              }
              catch (Exception e)
              {
                msg = Resource.InvalidValue;
                Logger.LogWarning(e);
                return false;
              }
            }
            break;
          }

        case DataType.DateTime:
          {
            if (DefaultTraitValue is not DateTime)
            {
              try
              {
                // Replaces the raw input with the parsed DateTime. The setter re-runs this check
                // through OnDefaultTraitValueChanged, which then passes because the value is
                // already a DateTime.
                DefaultTraitValue = Convert.ToDateTime(DefaultTraitValue);
              }
              catch (Exception e)
              {
                msg = Resource.InvalidValue;
                Logger.LogWarning(e);
                return false;
              }
            }
            break;
          }

        case DataType.String:
          {
            var stringValue = Convert.ToString(DefaultTraitValue);
            // The length limit is applied alongside a fixed limit of 100 characters, whichever is
            // smaller.
            if (stringValue.Length > Length || stringValue.Length > 100)
            {
              msg = Resource.ValueExceedsLength;
              return false;
            }
            break;
          }

        default:
          throw new ArgumentOutOfRangeException();
      }

      msg = string.Empty;
      return true;
    }

    private bool IsValidLength()
    {
      return IsValidLength(out _);
    }

    /// <summary>
    /// Length must be at least 1 and at most MaxLength; for example, a decimal trait with MaxLength
    /// 10 rejects a Length of 12.
    /// </summary>
    private bool IsValidLength(out string msg)
    {
      var length = Length;
      msg = length switch
      {
        <= 0 => Resource.LengthMustBeGreaterThan_0,
        _ when length > MaxLength => Resource.LengthExceedsMaximumAllowedLength,
        _ => string.Empty
      };

      return string.IsNullOrEmpty(msg);
    }

    private bool IsValidTraitName(out string message)
    {
      if (string.IsNullOrWhiteSpace(Name))
      {
        message = Resource.NameCannotBeEmpty;
        return false;
      }

      // The message is filled in even when the check passes; callers only read it on failure.
      // Without a trait to edit, every name fails.
      if (_editType == EditType.Edit)
      {
        message = Resource.NameCannotBeChanged;
        return _traitToEdit is not null && _traitToEdit.DisplayName == Name;
      }

      // Compares against stored Names, both plain and with the list prefix, case-sensitively; a
      // null list skips the check.
      var result = _allExistingTraits is null || _allExistingTraits.All(trait => !trait.Name.Equals(Name) && !trait.Name.Equals("_LIST_" + Name));

      if (!result)
      {
        message = Resource.ATraitWithThisNameAlreadyExists;
        return false;
      }

      message = string.Empty;
      return true;
    }

    /// <summary>
    /// Type flags are applied through their setters, so their side effects happen: MaxLength
    /// changes, and the date setter clears the default value. That is why DefaultTraitValue is
    /// loaded after the type is set.
    /// </summary>
    private void LoadTrait(Trait trait)
    {
      Description = trait.Description;

      switch (trait.DataType)
      {
        case DataType.Int:
          IsRatingTrait = true;
          break;

        case DataType.Float:
          IsDecimalTrait = true;
          break;

        case DataType.DateTime:
          IsDateTrait = true;
          break;

        case DataType.String:
          if (trait.IsPickList)
          {
            IsListTrait = true;
          }
          else
          {
            IsTextTrait = true;
          }
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }

      IsPostHarvest = trait.CollectPostPlot;

      if (IsListTrait)
      {
        _pickListValuesSource.Edit(l =>
        {
          l.Clear();
          // Replaces all pick-list entries in one edit of the source list.
          l.AddRange(trait.PickListValues.Select(item => new PickListValueViewModel(item, this)));
        });
      }
      else
      {
        DefaultTraitValue = trait.DefaultValue;
      }

      // Assigned after the type flags have set MaxLength, so the length check compares against the
      // limit for this trait's type.
      Length = trait.Length;
      IsRepetitive = trait.Repetitive;
    }

    /// <summary>
    /// Writes system storage first. Map storage is written only when a map is loaded and already
    /// holds a trait with this Name, and that write runs inside a map-storage transaction.
    /// </summary>
    private async Task SaveTrait(Trait trait)
    {
      await _systemStorage.SaveTrait(trait);
      var mapTrait = _mapStorage.IsLoaded ? await _mapStorage.Storage.GetTrait(trait.Name) : null;
      if (mapTrait is not null)
      {
        await _mapStorage.Storage.DoInTransaction(async _ => await _mapStorage.Storage.SaveTrait(trait).ConfigureAwait(false)).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Generated hook that re-checks the default value on every change.
    /// </summary>
    partial void OnDefaultTraitValueChanged(object value)
    {
      IsDefaultValueInvalid = !IsValidDefaultValue();
    }

    /// <summary>
    /// MaxLength changes when the trait type changes, so all validity flags and type notifications
    /// are refreshed.
    /// </summary>
    partial void OnMaxLengthChanged(int value)
    {
      Invalidate();
    }

    partial void OnNameChanged(string value)
    {
      IsNameInvalid = !IsValidTraitName(out _);
    }

    /// <summary>
    /// Chooses how Setup loads the form and how SaveTrait writes it; Copy loads an existing trait
    /// but saves it as a new one.
    /// </summary>
    public enum EditType
    {
      New,
      Edit,
      Copy
    }
  }
}
