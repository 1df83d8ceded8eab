/*
 * Carries the inputs for creating a submap (name, description, parent map, user) and passes the
 * screen lifecycle on to its view model. Route query values are URL-decoded, handed on at once and
 * also held until the next appearing, when the view model gets them and the held copy is cleared.
 * A cancelled disappearing stops before the base step runs.
 */
#nullable disable

using System.Collections;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Core;
using System;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Storage.System;
using DorneBex.Licensing.Model;
using System.Net;

namespace ELBELIA.Alta.ViewModels.Maps
{
    [ScreenMessage]
    public class NewMapSubmapMessage : NewMapSubScreenMessage<NewMapSubmapViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Route-based path used by Create; NewMapName, NewMapDescription and ParentMapInfo stay
        /// null for messages built this way.
        /// </summary>
        private NewMapSubmapMessage(Uri uri)
            : base(uri)
        {
        }

        public static NewMapSubmapMessage Create(Uri uri)
        {
            return new NewMapSubmapMessage(uri);
        }

        /// <summary>
        /// Holds decoded query values from ApplyQueryAttributes until the next OnAppearing.
        /// </summary>
        private NameValueCollection _query;

        public string RouteName { get; } = "NewMapSubmap";

        public NewMapSubmapMessage(string newMapName, string newMapDescription, SystemMapInfo parentMapInfo, UserAccount projectUser)
            : base(projectUser)
        {
            // A null, empty or whitespace name throws; the description may be null.
            ArgumentException.ThrowIfNullOrWhiteSpace(newMapName);
            this.NewMapName = newMapName;
            this.NewMapDescription = newMapDescription;
            this.ParentMapInfo = parentMapInfo ?? throw new ArgumentNullException(nameof(parentMapInfo));
        }

        public string NewMapDescription { get; }

        public string NewMapName { get; }

        public SystemMapInfo ParentMapInfo { get; }

        public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var nameValueCollection = new NameValueCollection();
            foreach (var param in parameters)
            {
                // Each value is URL-decoded, so "Sub%20A" is stored as "Sub A".
                nameValueCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }
            _query = nameValueCollection;
            HandleQueryParameters(nameValueCollection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Order is base appearing, then held query values, then the view model's own
            // appearing.
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            // Cleared so a reshow does not apply the same values again.
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is told before the base, the reverse of the appearing order.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // A cancel set by the view model skips the base step.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            _ = cancelEventArgs.Cancel;
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // ViewModel may still be null here; the copy held in _query then reaches it on
            // appearing.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
