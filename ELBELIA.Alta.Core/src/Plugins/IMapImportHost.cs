/*
 * Gives an importer the files to import, a settable smart import flag, the view locator and view
 * factory, the map project manager and the import view model.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface IMapImportHost
{
    IReadOnlyList<FilePath> FilesToImport { get; }

    bool IsSmartImport { get; set; }

    IViewModelLocator Locator { get; }

    IMapProjectManager MapProjectManager { get; }

    IViewFactory ViewFactory { get; }

    ImportViewModel ViewModel { get; }

    /// <summary>
    /// onCreate takes the IGeoMapStorage and an IProgressNotifier and returns a Task, so the caller
    /// can run async work against the storage.
    /// </summary>
    CreateMapRequest BuildCreateMapRequest(MapInfo mapInfo, IProgressNotifier progressNotifier, Func<IGeoMapStorage, IProgressNotifier, Task> onCreate);
}
