/*
 * Accepts a plugin package file dropped onto the plugin list and starts installing it in the
 * background. DragEnter and DragOver run the same test that Drop repeats. The dragged data must
 * resolve to one existing file whose extension matches the package extension, ignoring case. The
 * current screen must also be the plugin list. Any other drop is left unhandled. Drop then hands
 * the path to a thread-pool task that shows progress, opens the package and shows the install
 * screen. Failures are logged and shown as an error toast.
 */
using AsyncAwaitBestPractices;
using GongSolutions.Wpf.DragDrop;
using ELBELIA.Alta;
using ELBELIA.PluginManager.ViewModels;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ELBELIA.PluginManager
{
    /// <summary>
    /// Handles drag-and-drop of plugin package files onto the plugin list.
    /// </summary>
    internal class PluginInstallerDropTarget : IDropTarget
    {
        /// <summary>
        /// Read through IViewNavigation to learn which screen is showing, so drops are only taken
        /// on the plugin list.
        /// </summary>
        private readonly MainWindowViewModel _viewModel;
        private readonly MirusPaths _mirusPaths;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;

        public PluginInstallerDropTarget(
            MainWindowViewModel viewModel,
            MirusPaths mirusPaths,
            ILoggerFactory loggerFactory)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _mirusPaths = mirusPaths ?? throw new ArgumentNullException(nameof(mirusPaths));
            // Kept so each opened package gets its own loggers.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<PluginInstallerDropTarget>();
        }

        public void DragEnter(IDropInfo dropInfo)
        {
            if (IsValidPluginDrop(dropInfo))
            {
                dropInfo.Effects = DragDropEffects.Copy;
            }
            else
            {
                // Offers no copy effect for anything that fails the plugin drop test.
                dropInfo.NotHandled = true;
            }
        }

        public void DragOver(IDropInfo dropInfo)
        {
            if (IsValidPluginDrop(dropInfo))
            {
                dropInfo.Effects = DragDropEffects.Copy;
            }
            else
            {
                dropInfo.NotHandled = true;
            }
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            var filePath = GetDropFilePath(dropInfo);

            // Checked again because the file can vanish between the last DragOver and the drop;
            // `!= true` also rejects a null path.
            if (filePath?.Exists != true)
            {
                dropInfo.NotHandled = true;
                return;
            }

            if (!IsPluginBundleFile(filePath) || !IsOnPluginListScreen())
            {
                dropInfo.NotHandled = true;
                return;
            }

            // Plain string captured so the background task does not depend on the drop info.
            var path = (string)filePath;

            // Runs off the UI thread so Drop returns at once; SafeFireAndForget observes anything
            // that escapes the catch below.
            Task.Run(async () =>
            {
                try
                {
                    // The progress message is disposed when this block ends, also when Open or
                    // Show throws, before the catch runs.
                    await using var progress = await ProgressMessage.ShowAsync();
                    {
                        // Open must succeed before the install screen is built; its exceptions
                        // reach the catch.
                        var package = new MirusPluginPackage(path, _mirusPaths, _loggerFactory);
                        package.Open();

                        var screen = new InstallPluginMessage(package);
                        await screen.Show();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to install dropped plugin file");
                    await ToastNotification.ShowError(ex.Message, "Install Failed");
                }
            }).SafeFireAndForget();
        }

        private bool IsOnPluginListScreen() =>
            ((IViewNavigation)_viewModel).CurrentScreen is PluginListMessage;

        private bool IsValidPluginDrop(IDropInfo dropInfo)
        {
            var filePath = GetDropFilePath(dropInfo);

            return filePath?.Exists == true &&
                   IsPluginBundleFile(filePath) &&
                   IsOnPluginListScreen();
        }

        private static bool IsPluginBundleFile(FilePath filePath) =>
            Path.GetExtension((string)filePath).Equals(MirusPluginPackage.Extension, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// FileDrop data normally arrives as a string array; a lone string is wrapped, and anything
        /// else becomes empty so the caller gets null.
        /// </summary>
        private static string[] ExtractFileDropData(IDataObject dataObject)
        {
            var fileDropData = dataObject.GetData(DataFormats.FileDrop);
            return fileDropData switch
            {
                string[] array => array,
                string file => [file],
                _ => Array.Empty<string>()
            };
        }

        private static FilePath? GetDropFilePath(IDropInfo dropInfo)
        {
            var error = ImmutableArray<string>.Empty;

            // Only the first path counts: dropping two packages installs just the first one
            // listed.
            var dropPath = dropInfo.Data switch
            {
                IDataObject dataObject when dataObject.GetDataPresent(DataFormats.FileDrop) =>
                    ExtractFileDropData(dataObject).FirstOrDefault(),
                string path => path,
                _ => null
            };

            if (string.IsNullOrEmpty(dropPath))
            {
                return null;
            }

            // Malformed paths are rejected like an empty drop, and the validation errors are
            // discarded.
            if (!DirectoryPath.ValidatePath(dropPath, out error))
            {
                return null;
            }

            return new FilePath(dropPath);
        }
    }
}
