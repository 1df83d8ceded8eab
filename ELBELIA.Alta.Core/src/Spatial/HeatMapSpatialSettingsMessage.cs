/*
 * Screen message that opens the heat-map settings as a dialog. It is created either from a view
 * model or from a route URI, and it passes each screen lifecycle step on to the view model. Query
 * parameters from routing are URL-decoded and stored, then replayed to the view model when the
 * screen appears, and cleared afterwards. On appearing, the base runs before the view model. On
 * appeared, the order is reversed, and on disappearing the view model can cancel before the base
 * runs.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
    [DorneBex.Core.ScreenMessage]
    public class HeatMapSpatialSettingsMessage : ScreenChangeMessage<HeatMapSpatialSettingsViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds the decoded routing query until the next appearing, then goes back to null.
        /// </summary>
        private NameValueCollection? _query = null;

        /// <summary>
        /// Route name under which this screen is addressed for navigation.
        /// </summary>
        public string RouteName { get; } = "HeatMapSpatialSettings";

        /// <inheritdoc/>
        public HeatMapSpatialSettingsMessage(HeatMapSpatialSettingsViewModel viewModel)
            : base(viewModel, ViewContext.None)
        {
            // Messages built from a view model always open as a dialog.
            Type = ScreenRequestType.Dialog;
        }

        /// <inheritdoc/>
        private HeatMapSpatialSettingsMessage(Uri uri)
            : base(uri)
        {
        }

        /// <inheritdoc/>
        public static HeatMapSpatialSettingsMessage Create(Uri uri) => new(uri);
        /// <summary>
        /// Each value is URL-decoded, for example "a%20b" becomes "a b"; repeated keys add further
        /// values under the same name.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection nameValueCollection = [];
            foreach (var parameter in parameters)
            {
                nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }
            _query = nameValueCollection;
            // A view model that is already present gets the parameters now, and it gets them again
            // from the stored copy on appearing.
            HandleQueryParameters(nameValueCollection);
        }


        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
            // Replayed here so a view model attached after routing still gets the query; clearing
            // it keeps a reshow from applying it again.
            if (_query is not null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model finishes its appeared work before the base completes the transition.
            await ViewModel.OnAppeared(this).ConfigureAwait(continueOnCapturedContext: false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(continueOnCapturedContext: false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
                // When the view model cancels, the base disappearing step is skipped so the screen
                // stays open.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // Forwards to the view model only when one is attached.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
