/*
 * Describes the navigation request for the heat map legend screen under the route "HeatMapLegend",
 * and passes the screen lifecycle on to its view model. It is built either from a view model, as a
 * full screen in the harvest context, or from a navigator uri through Create. Query attributes are
 * URL-decoded and kept. HandleQueryParameters passes them to the view model if there is one, and
 * OnAppearing passes the kept copy again once and then clears it. Appearing calls the base before
 * the view model, while appeared and disappearing call the view model first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Spatial
{
    [ScreenMessage]
    public class HeatMapLegendMessage : ScreenChangeMessage<HeatMapLegendViewModel>, IRoutableScreenRequest
    {
        /// <inheritdoc />
        public string RouteName { get; } = "HeatMapLegend";

        /// <inheritdoc />
        public HeatMapLegendMessage(HeatMapLegendViewModel viewModel) : base(viewModel, MirusViewContext.Harvest)
        {
            Type = ScreenRequestType.Screen;
        }

        private HeatMapLegendMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        ///     Creates a message to be received from navigation relative to the specified <paramref name="uri" />.
        /// </summary>
        /// <param name="uri">The uri received from the navigator.</param>
        /// <returns>The created instance.</returns>
        public static HeatMapLegendMessage Create(Uri uri)
        {
            return new HeatMapLegendMessage(uri);
        }

        /// <inheritdoc cref="IRoutableScreenRequest.ApplyQueryAttributes" />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var collection = new NameValueCollection();
            foreach (var pair in parameters)
            {
                // Each value is URL-decoded before storing; keys come from a dictionary, so every
                // key is added only once.
                collection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
            }

            // Kept so that OnAppearing can hand the parameters to the view model even when none
            // existed yet at this point.
            _query = collection;
            HandleQueryParameters(collection);
        }

        private NameValueCollection _query;

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // Passes the stored query on, then clears it so a later reshow does not apply the same
            // parameters again.
            if (_query is not null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            // The view model decides first; if it sets Cancel, the base disappearing step is
            // skipped and the screen stays.
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            _ = cancelEventArgs.Cancel;
        }

        /// <inheritdoc />
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            // The view model may not be set yet when parameters arrive from navigation, so the
            // call is skipped in that case.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
