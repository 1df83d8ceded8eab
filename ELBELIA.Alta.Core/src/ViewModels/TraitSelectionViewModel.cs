/*
 * Drives a dialog that either lets the user pick traits through a child selector or create or edit
 * one trait through a child editor. IsTraitEditorVisible switches between the two. In OnAppeared
 * the message's EditType picks the mode. When it is null, the dialog opens in selection mode with
 * Back and Add available. When it is set, the dialog opens straight into the editor and closes
 * after Ok. Property changes from both children re-check Ok and Back. Lifecycle calls are passed
 * on to the selector, and Close writes the chosen traits back onto the message before hiding it.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Linq;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Windows.Input;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class TraitSelectionViewModel : ScreenViewModel<TraitSelectionMessage>
{
    private bool _isTraitEditorVisible;
    private bool _showAddButton;

    public TraitSelectionViewModel(IViewModelLocator locator)
    {
        // Falls back to ViewContext.None when the locator has no context for this view model.
        var context = locator.GetViewContext(this) ?? ViewContext.None;
        TraitSelector = locator.GetViewModel<TraitSelectorViewModel>(context, false, _ => ViewContext.CleanOnMain);
        TraitEditor = locator.GetViewModel<TraitEditViewModel>(context, false, _ => ViewContext.CleanOnMain);

        // Both children share one handler, which tells header changes apart from other changes;
        // Dispose removes both subscriptions.
        TraitEditor.PropertyChanged += OnTraitEditorPropertyChanged;
        TraitSelector.PropertyChanged += OnTraitEditorPropertyChanged;
    }

    /// <summary>
    /// Follows the editor's own header only while the editor is shown.
    /// </summary>
    public string HeaderText => IsTraitEditorVisible ? TraitEditor.HeaderText : Properties.Resource.CurrentTraits;

    public bool IsTraitEditorVisible
    {
        get => _isTraitEditorVisible;
        // Raises the notifications even if the value does not change, and re-checks Ok and Back
        // because both depend on which panel is visible.
        set
        {
            _isTraitEditorVisible = value;
            OnPropertyChanged(nameof(HeaderText));
            OnPropertyChanged(nameof(IsTraitEditorVisible));
            OkCommand.InvalidateCanExecute();
            BackCommand.InvalidateCanExecute();
        }
    }
    public TraitEditViewModel TraitEditor { get; }
    public TraitSelectorViewModel TraitSelector { get; }

    /// <summary>
    /// True when the dialog was opened with an EditType; this disables Back and makes Ok close the
    /// dialog.
    /// </summary>
    private bool IsExclusiveEdit { get; set; }

    public override async Task OnAppearing(TraitSelectionMessage message)
    {
        await base.OnAppearing(message);

        // The selector gets a new message on every appearance.
        await TraitSelector.OnAppearing(new TraitSelectorMessage());
    }

    public override async Task OnAppeared(TraitSelectionMessage message)
    {
        await base.OnAppeared(message);
        await TraitSelector.OnAppeared(TraitSelector.Message);
        IsTraitEditorVisible = false;

        // The editor is reset on every showing, so input left from an earlier showing does not
        // carry over.
        TraitEditor.Reset();
        if (message.EditType == null)
        {
            // Selection mode rebuilds the selector's list from the message's traits; a null list
            // leaves it empty.
            TraitSelector.SelectedTraits.Clear();
            message.SelectedTraits?.ForEach(t => TraitSelector.SelectedTraits.Add(t));

            IsExclusiveEdit = false;
            _showAddButton = true;
            AddNewTraitCommand.InvalidateCanExecute();
        }
        else
        {
            ShowTraitEditor();

            IsExclusiveEdit = true;
            // Only the first trait is edited, and it is null if the list is empty.
            var trait = message.SelectedTraits?.FirstOrDefault();
            await TraitEditor.Setup(message.EditType.Value, trait, message.ExistingTraits);
        }
    }

    public override async Task OnDisappearing(TraitSelectionMessage message, CancelEventArgs cancelEventArgs)
    {
        await TraitSelector.OnDisappearing(TraitSelector.Message, cancelEventArgs);
        if (cancelEventArgs.Cancel)
        {
            return;
        }
        await base.OnDisappearing(message, cancelEventArgs);
    }

    public override async Task OnDisappeared(TraitSelectionMessage message)
    {
        await TraitSelector.OnDisappeared(TraitSelector.Message);
        await base.OnDisappeared(message);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        TraitEditor.PropertyChanged -= OnTraitEditorPropertyChanged;
        TraitSelector.PropertyChanged -= OnTraitEditorPropertyChanged;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        IsTraitEditorVisible = false;
        _showAddButton = true;
        AddNewTraitCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// Back only returns from the editor to the list, so it is never available in exclusive edit.
    /// </summary>
    private bool CanGoBack()
    {
        if (IsExclusiveEdit)
        {
            return false;
        }
        return IsTraitEditorVisible;
    }

    /// <summary>
    /// With the editor shown, the editor's CanSave decides. Otherwise 1 to 30 selected traits are
    /// allowed, 31 blocks Ok, and none also passes, which closes with an empty result.
    /// </summary>
    private bool CanSelectOk()
    {
        if (IsTraitEditorVisible)
        {
            return TraitEditor.CanSave();
        }

        if (TraitSelector?.SelectedTraits?.Count > 0)
        {
            return TraitSelector.SelectedTraits.Count <= 30;
        }

        return true;
    }

    private bool CanAddNewTrait()
    {
         return _showAddButton;
    }

    [RelayCommand]
    private Task Close()
    {
        // Prefers the selected list. If it is null or empty, the single SelectedTrait is wrapped
        // in a list, and if that is also null the result is null and becomes an empty array below.
        IReadOnlyList<Trait>? traits = TraitSelector.SelectedTraits is null or { Count: 0 }
            ? TraitSelector.SelectedTrait is not null
                ? new List<Trait> { TraitSelector.SelectedTrait }
                : null
            : TraitSelector.SelectedTraits.AsReadOnly();

        // The message's SelectedTraits is set through the TryHide callback.
        return Message.TryHide(
            m => m.SelectedTraits = traits ?? Array.Empty<Trait>()
        );
    }

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        if (IsTraitEditorVisible)
        {
            Trait? existingTrait = null;
            // existingTrait stays null when the editor cannot save or SaveTrait returns null.
            if (TraitEditor.CanSave())
            {
                var saved = await TraitEditor.SaveTrait();
                existingTrait = saved;
                if (saved is not null)
                {
                    // The editor is reset only after a successful save, so a failed save keeps the
                    // user's input.
                    TraitEditor.Reset();
                }
            }

            if (IsExclusiveEdit)
            {
                // In exclusive mode the saved trait becomes the selector's single trait. Close
                // uses it only when the selector's SelectedTraits list is empty.
                TraitSelector.SelectedTrait = existingTrait;
                await Close();
            }
            else
            {
                // BackCommand can run here because the editor is visible and this is not an
                // exclusive edit.
                await BackCommand.ExecuteAsync();
            }
            return;
        }

        await Close();
    }

    private void OnTraitEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A header change matters only while the editor is shown. Any other change can affect
        // CanSave or the selection count, so Ok and Back are re-checked.
        if (nameof(TraitEditor.HeaderText) == e.PropertyName)
        {
            if (IsTraitEditorVisible)
            {
                OnPropertyChanged(nameof(HeaderText));
            }
            return;
        }
        OkCommand.InvalidateCanExecute();
        BackCommand.InvalidateCanExecute();
    }

    [RelayCommand(CanExecute = nameof(CanAddNewTrait))]
    private async Task AddNewTrait()
    {
        ShowTraitEditor();
        await TraitEditor.Setup(TraitEditViewModel.EditType.New, null, null);
    }

    /// <summary>
    /// Opening the editor also disables the Add command until Back restores it.
    /// </summary>
    private void ShowTraitEditor()
    {
        IsTraitEditorVisible = true;
        _showAddButton = false;
        AddNewTraitCommand.InvalidateCanExecute();
    }
}
