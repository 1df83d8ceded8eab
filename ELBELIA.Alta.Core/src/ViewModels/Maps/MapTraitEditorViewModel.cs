/*
 * Edits one map trait in a dialog: OnAppeared takes the trait from its message, which sets the
 * length limits, and for pick-list traits loads its values into a source list bound to
 * PickListValues. Save writes values, default and length back onto the trait, stores it in a
 * storage transaction and hides the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public sealed partial class MapTraitEditorViewModel : ScreenViewModel<MapTraitEditorMessage>, IPickListManager
{
    private readonly IMapStorageAccess _mapStorageAccess;
    /// <summary>
    /// Holds the pending pick-list entry typed by the user; other traits keep their default on the
    /// trait itself.
    /// </summary>
    private object _defaultValue;

    public MapTraitEditorViewModel(IMapStorageAccess mapStorageAccess, IAsyncDispatcher dispatcher)
    {
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));

        _pickListValuesSource = new SourceList<PickListValueViewModel>().DisposeWith(this);
        // The empty Subscribe activates the pipeline so changes reach the bound collection on the
        // UI dispatcher, with a reset threshold of 25; both subscriptions end when the view model
        // is disposed.
        _pickListValuesSource.Connect().ObserveOnUI(dispatcher).Bind(out var outPickList, 25).Subscribe(_ => { }).DisposeWith(this);
        _pickListValues = outPickList;
    }

    public object DefaultValue
    {
        get => SelectedTrait is { IsPickList: true } ? _defaultValue : SelectedTrait?.DefaultValue;
        set
        {
            if (SelectedTrait is { IsPickList: true })
            {
                SetProperty(ref _defaultValue, value);
            }
            else if (SelectedTrait != null)
            {
                // The value lives on the trait, so change notifications are raised by hand, and
                // MinLength too because it is derived from this value.
                OnPropertyChanging();
                SelectedTrait.DefaultValue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MinLength));
            }
        }
    }

    public bool IsPickList => SelectedTrait is { IsPickList: true };

    public int MaxValue
    {
        get
        {
            const string pattern = "9";
            // Builds a string of nines as long as MaxLength, capped at the 10 digits of
            // int.MaxValue: MaxLength 4 gives 9999; MaxLength 10 gives 9999999999, which fails to
            // parse and yields int.MaxValue; MaxLength 0 gives an empty string and 9.
            var baseStr = new string(pattern.First(), Math.Min(MaxLength, int.MaxValue.ToString(CultureInfo.InvariantCulture).Length));

            if (string.IsNullOrEmpty(baseStr))
            {
                return 9;
            }

            return int.TryParse(baseStr, out var maxValue) ? maxValue : int.MaxValue;
        }
    }

    /// <summary>
    /// Digits of the current default, e.g. 12345 gives 5, or 1 when no default is set; CanSave
    /// needs Length at least this.
    /// </summary>
    public int MinLength => DefaultValue?.ToString().Length ?? 1;

    public IReadOnlyList<PickListValueViewModel> PickListValues => _pickListValues;

    public void RemovePickListItem(PickListValueViewModel vm)
    {
        _pickListValuesSource.Remove(vm);
    }

    public static async Task<MapTraitEditorMessage> ShowLightbox(Trait selectedTrait)
    {
        var msg = new MapTraitEditorMessage(selectedTrait);
        await msg.Show();
        return msg;
    }

    public override async Task OnAppeared(MapTraitEditorMessage message)
    {
        await base.OnAppeared(message);

        // Setting SelectedTrait runs OnSelectedTraitChanged, which sets MaxLength and Length
        // before the pick list is loaded.
        SelectedTrait = message.SelectedTrait;

        if (SelectedTrait is { IsPickList: true })
        {
            _pickListValuesSource.Edit(l =>
            {
                l.Clear();
                l.AddRange(SelectedTrait.PickListValues.Select(item => new PickListValueViewModel(item, this)));
            });
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddDefaultValue))]
    private void AddDefaultValue()
    {
        //Add the default value to values
        if (DefaultValue == null)
        {
            return;
        }

        // Null or whitespace-only text becomes an empty string, so "  " is dropped when a blank
        // entry already exists rather than added a second time.
        var pickListValue = Convert.ToString(DefaultValue);
        if (string.IsNullOrWhiteSpace(pickListValue))
        {
            pickListValue = string.Empty;
        }

        if (pickListValue.Length == 0 && PickListValues.Any(item => string.IsNullOrWhiteSpace(item.Value)))
        {
            // No need to add an empty string if one already exists
            DefaultValue = null;
            return;
        }

        _pickListValuesSource.Add(new PickListValueViewModel(pickListValue, this));
        DefaultValue = null;
    }

    /// <summary>
    /// Allows adding when there is no text, and otherwise only when no existing value matches
    /// exactly; "A" is allowed beside "a" since the comparison is ordinal.
    /// </summary>
    private bool CanAddDefaultValue()
    {
        if (DefaultValue == null)
        {
            return true;
        }

        var value = Convert.ToString(DefaultValue);

        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        return PickListValues.All(item => item.Value != value);
    }

    private bool CanSave()
    {
        if (SelectedTrait == null)
        {
            return false;
        }
        
        if (Length < MinLength)
        {
            return false;
        }

        return true;
    }

    [RelayCommand]
    private Task Close() => Message.TryHide();

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        if (SelectedTrait.IsPickList)
        {
            // A pending entry must be settled first: Yes adds it and No discards it, and either
            // one calls Save again with DefaultValue cleared, so this branch runs once.
            if (DefaultValue != null)
            {
                var message = string.Format(Resource.Add___0___as_a_pick_list_value_, DefaultValue);

                await UserNotification.ShowWarning(message, Resource.MoistureCurveEditViewModel_OnToolboxCancelled_Save_Changes_,
                    NotificationAction.ForAction(async () =>
                    {
                        AddDefaultValue();
                        await Save();
                    }, Resource.Yes, true),
                    NotificationAction.ForAction(async () =>
                    {
                        DefaultValue = null;
                        await Save();
                    }, Resource.No, true)
                );
                return;
            }
            
            // The stored length becomes the longest pick-list value, e.g. "a" and "abc" give 3.
            SelectedTrait.PickListValues = PickListValues.Select(s => s.Value).ToList();
            // With an empty list MaxBy returns null and the edited length is kept.
            var maxCharLength = SelectedTrait.PickListValues.MaxBy(s => s.Length);
            Length = maxCharLength?.Length ?? Length;
        }
        else
        {
            SelectedTrait.DefaultValue = DefaultValue;
        }

        SelectedTrait.Length = Length;

        // The dialog is closed only after the transaction completes.
        await _mapStorageAccess.Storage.DoInTransaction(async _ =>
        {
            await _mapStorageAccess.Storage.SaveTrait(SelectedTrait).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Close();
    }

    [ObservableProperty]
    private int _length;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxValue))]
    private int _maxLength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DefaultValue))]
    [NotifyPropertyChangedFor(nameof(MinLength))]
    private Trait _selectedTrait;

    partial void OnSelectedTraitChanged(Trait value)
    {
        if (value != null)
        {
            // Float and String get fixed limits of 10 and 2000; Int and DateTime keep whatever
            // MaxLength already holds, and any other data type throws.
            MaxLength = value.DataType switch
            {
                DataType.Int => MaxLength,
                DataType.Float => 10,
                DataType.DateTime => MaxLength,
                DataType.String => 2000,
                _ => throw new ArgumentOutOfRangeException()
            };

            Length = value.Length;
        }
    }

    private readonly SourceList<PickListValueViewModel> _pickListValuesSource;
    private readonly ReadOnlyObservableCollection<PickListValueViewModel> _pickListValues;
}
