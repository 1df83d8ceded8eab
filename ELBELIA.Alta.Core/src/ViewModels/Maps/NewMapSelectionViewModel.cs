/*
 * View model for the new-map selection screen, offering three commands: create a new map, create a
 * sub map, or import map files. Import opens a Windows Forms file dialog filtered by the file
 * filters of every enabled map import service. It remembers the folder of the first chosen file in
 * settings and hands all chosen files to an ImportMapMessage. When that screen is hidden, this
 * screen's message is closed with the imported projects. The create commands show a new screen
 * message carrying this message's user account.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class NewMapSelectionViewModel : ScreenViewModel<NewMapSelectionMessage>
{
    #region Fields

    /// <summary>
    /// Supplies the Imports special folder used as the dialog's start folder when no earlier import
    /// folder is saved.
    /// </summary>
    private readonly MirusPaths _melbevoPaths;
    private readonly ELBELIA.Alta.Plugins.IPluginAccessor _pluginAccessor;
    private readonly ISettings _settings;

    #endregion

    #region Constructors

    public NewMapSelectionViewModel(ELBELIA.Alta.Plugins.IPluginAccessor pluginAccessor, MirusPaths melbevoPaths, ISettings settings, ILogger<NewMapSelectionViewModel> logger)
        : base(logger)
    {
        _melbevoPaths = melbevoPaths ?? throw new ArgumentNullException(nameof(melbevoPaths));
        _pluginAccessor = pluginAccessor;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns an empty list when the dialog is not confirmed or when reading the chosen names
    /// fails, so callers get no null from this path.
    /// </summary>
    private IReadOnlyList<FilePath> GetFileFromFileExplorer()
    {
        // Filters from all enabled import services are merged into one list, so the dialog offers
        // every supported file type together.
        var fileExtensions = _pluginAccessor.Plugins.MapImportServices.EnabledServiceInterfaces.SelectMany(provider => provider.GetSupportedFileFilters()).ToList();

        System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = FileFilter.GetFilterString(fileExtensions),
            InitialDirectory = _settings.LastMapImportDirectory ?? _melbevoPaths.GetSpecialPath(MirusPaths.SpecialPath.Imports),
            Multiselect = true
        };

        if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Array.Empty<FilePath>();

        try
        {
            // Only the first file's folder is saved, which becomes the start folder for the next
            // import.
            _settings.LastMapImportDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileNames.FirstOrDefault());
            return openFileDialog.FileNames.Select(f => new FilePath(f)).ToList();
        }
        catch (Exception ex)
        {
            // The culture-formatted message is passed through string.Format a second time, with
            // "Melbevo" as its argument.
            string displayString = string.Format(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource.NewMapViewModel_GetFileFromFileExplorer_Error_in_file_header____0___1_, openFileDialog.FileName, ex.Message), "Melbevo");
            // The error is logged and shown to the user, then control falls through to the empty
            // result below.
            Logger.LogError(ex, "Encountered an exception while collecting file names");
            UserNotificationPost.SendError(displayString, displayString);
        }

        return Array.Empty<FilePath>();
    }

    [RelayCommand]
    public Task CreateNewMap() => new NewMapCreateMessage(Message.UserAccount).Show();

    [RelayCommand]
    public Task CreateSubMap() => new NewSubMapParentSelectionMessage(Message.UserAccount).Show();

    [RelayCommand]
    public Task ImportMap()
    {
        var selectedFiles = GetFileFromFileExplorer();
        // An empty selection, from cancelling or from an error, ends the command without opening
        // the import screen.
        if (selectedFiles == null || selectedFiles.Count <= 0) return Task.CompletedTask;

        // Once the import screen is hidden, this selection screen is closed with the imported
        // projects as its result.
        return new ImportMapMessage(selectedFiles, Message.UserAccount)
            .AfterHidden(m => Message.Close(m.ImportedProjects.ToArray()))
            .Show();
    }

    #endregion
}
