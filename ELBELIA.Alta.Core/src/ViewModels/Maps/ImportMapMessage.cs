/*
 * Opens the map import dialog for a set of files and a user account, or is built from a route URI
 * whose query parameters reach the view model. Decoded query values are held until the screen
 * appears and then handed to the view model once. The lifecycle overrides pass each appear and
 * disappear step to the view model. BuildCreateMapRequest turns map info into a local or cloud
 * creation request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps
{
    [ScreenMessage]
    public class ImportMapMessage : ScreenChangeMessage<ImportMapViewModel>, IRoutableScreenRequest
    {
        #region Constructors

        /// <summary>
        /// Files and account come from the caller, and a screen built this way always opens as a
        /// dialog in the maps context.
        /// </summary>
        public ImportMapMessage(IEnumerable<FilePath> importFiles, UserAccount userAccount) : base(MirusViewContext.Maps)
        {
            ImportFiles = importFiles;
            UserAccount = userAccount;
            Type = ScreenRequestType.Dialog;
        }

        #endregion

        #region Properties

        public IEnumerable<FilePath> ImportFiles { get; }

        public UserAccount UserAccount { get; }

        /// <summary>
        /// Starts empty, so readers never see null before the imported projects are assigned.
        /// </summary>
        public IReadOnlyList<MapProjectIdentifier> ImportedProjects { get; set; } = [];

        public string RouteName { get; } = "ImportMap";

        #endregion

        /// <summary>
        /// Local storage needs nothing from the account. Any other location needs an account with
        /// exactly one selected license that has a subscription id, and this is checked before the
        /// cloud request is built.
        /// </summary>
        public Storage.Map.CreateMapRequest BuildCreateMapRequest(Map.MapInfo mapInfo, CreateMapStorageLocation storageLocation, IProgressNotifier progressNotifier, Func<Gnss.IGeoMapStorage, IProgressNotifier, Task>? onMapCreated = null)
        {
            if (storageLocation == CreateMapStorageLocation.Local)
                return new Storage.Map.CreateMapRequest(mapInfo, progressNotifier, onMapCreated);

            if (UserAccount == null)
                throw new InvalidOperationException("Cloud project creation was requesting, but there is not an active user");

            // SingleOrDefault gives null when no license is selected and throws when more than one
            // is selected.
            var selectedLicense = UserAccount.SelectedLicenses.Values.SingleOrDefault();
            if (string.IsNullOrEmpty(selectedLicense?.SubscriptionId))
                throw new InvalidOperationException("The active user does not have a selected license with a valid subscription id");

            return new Storage.Map.CreateCloudMapRequest(mapInfo, progressNotifier, onMapCreated);
        }

        #region constructors

        /// <summary>
        /// A message built from a route starts with no files and no account, and Create is the only
        /// way to get one.
        /// </summary>
        private ImportMapMessage(Uri uri)
            : base(uri)
        {
        }

        #endregion

        #region routing

        public static ImportMapMessage Create(Uri uri)
        {
            return new ImportMapMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            // Each value is URL-decoded once here, so the view model gets plain text.
            foreach (var param in parameters)
                query.Add(param.Key, WebUtility.UrlDecode(param.Value));

            // Kept because the view model may not exist yet, in which case HandleQueryParameters
            // reaches only the base.
            _query = query;
            HandleQueryParameters(query);
        }

        private NameValueCollection? _query;
        #endregion

        #region Overrides

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // Replays the stored query after the base appearing step, then clears it so that a
            // reshow does not apply it again.
            if (_query != null)
                ViewModel!.HandleQueryParameters(_query);
            _query = null;
            await ViewModel!.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Here and on disappearance the view model runs before the base, the reverse of the
            // order in OnAppearing.
            await ViewModel!.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                // The view model may set Cancel, and then the base disappearing step is skipped
                // and the screen stays open.
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
        #endregion
    }
}
