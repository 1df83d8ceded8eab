/*
 * Carries the details of a map being created and relays the "NewMapRangeRow" screen's navigation
 * lifecycle to its view model. Route query values are URL-decoded, handled at once, and kept until
 * the next appearance, when they are replayed to the view model before its own OnAppearing. On
 * disappearing, the view model is asked first and can cancel, which skips the base handling.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps
{
    [ScreenMessage]
    public class NewMapRangeRowMessage : NewMapDetailsSubScreenMessage<NewMapRangeRowViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "NewMapRangeRow";

        public NewMapRangeRowMessage(string newMapName, string newMapDescription, CreateMapStorageLocation storageLocation, DorneBex.Licensing.Model.UserAccount userAccount)
            : base(newMapName, newMapDescription, storageLocation, userAccount)
        {
        }

        /// <summary>
        /// Private, so URI-based construction goes through Create.
        /// </summary>
        NewMapRangeRowMessage(Uri uri)
            : base(uri)
        {
        }

        public static NewMapRangeRowMessage Create(Uri uri) => new NewMapRangeRowMessage(uri);

        private NameValueCollection _query;

        public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var collection = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Only values are URL-decoded; keys are stored as given.
                collection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }
            // Kept because the view model may not exist yet (HandleQueryParameters tolerates a
            // null ViewModel), so OnAppearing replays them.
            _query = collection;
            HandleQueryParameters(collection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            // Cleared so a later reshow does not apply the same parameters again.
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            // The view model is told before the base runs, the reverse of OnAppearing's order.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // ViewModel may be null, for example if the screen goes away before one was attached.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // A cancel from the view model returns early, so the base disappearing logic never
                // runs.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
