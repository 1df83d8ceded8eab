/*
 * Holds one chosen file's full path and its file name, and lets the view ask the owner to drop the
 * file by raising RemoveRequested, after which the owner does the removal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

public sealed partial class PluginFileViewModel : ViewModelBase
{
    public string FileName { get; }
    public string FilePath { get; }

    public event EventHandler? RemoveRequested;

    public PluginFileViewModel(string filepath)
    {
        FilePath = filepath;
        FileName = Path.GetFileName(filepath);
    }

    [RelayCommand]
    private void RemoveFile() => RemoveRequested?.Invoke(this, EventArgs.Empty);
}
