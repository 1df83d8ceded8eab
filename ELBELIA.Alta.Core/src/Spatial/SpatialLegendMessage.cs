/*
 * Carries a spatial legend view model through navigation on the "SpatialLegend" route and passes
 * page lifecycle events on to it. A message is built either from a view model, tied to the Harvest
 * view context, or from a URI through Create. Query parameters that arrive through
 * ApplyQueryAttributes are URL-decoded and handled at once. They are also kept so they can be
 * handed to the view model again when the page next appears.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using ViewModel = DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
	[ScreenMessage]
    public class SpatialLegendMessage : ScreenChangeMessage<ISpatialLegendViewModel>, ITokenizedScreenChangeMessage
	{
        public string RouteName { get; } = "SpatialLegend";

		public SpatialLegendMessage(ISpatialLegendViewModel viewModel) : base(viewModel, ViewModels.MirusViewContext.Harvest)
        {
        }

        private SpatialLegendMessage(Uri uri)
            : base(uri)
        {
        }

        private NameValueCollection _query;

		public static SpatialLegendMessage Create(Uri uri)
        {
			return new SpatialLegendMessage(uri);
        }

        /// <summary>
        /// Only the values are decoded; keys are stored as given.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nameValues = new NameValueCollection();

            foreach (KeyValuePair<string, string> keyValuePair in parameters)
            {
                nameValues.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
            }

            _query = nameValues;

            HandleQueryParameters(nameValues);
        }

        /// <summary>
        /// The base appearing step runs before the pending query is replayed. The query is then
        /// cleared, so a later reshow does not apply it again.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query is not null)
                ViewModel.HandleQueryParameters(_query);

            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <summary>
        /// The order is the reverse of appearing: the view model is told first, then the base.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow)
        {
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

        /// <summary>
        /// If the view model sets Cancel, the base disappearing step is skipped.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// Base handling runs first, and the view model is skipped while none is attached.
        /// </summary>
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
	}
}
