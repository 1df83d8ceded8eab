/*
 * View model of the note screen. Save is enabled only while the note is non-empty, and it writes
 * the text onto the message before hiding. Cancel hides and leaves the message's Note untouched.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class SimpleNoteViewModel : ScreenViewModel<SimpleNoteMessage>
{
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveNoteCommand))]
    private string _note;

    private bool CanSaveNote() => !string.IsNullOrEmpty(Note);

    [RelayCommand(CanExecute = nameof(CanSaveNote))]
    private Task SaveNote() => Message.TryHide(m => m.Note = Note);

    [RelayCommand]
    private Task Cancel() => Message.TryHide(null);
}
