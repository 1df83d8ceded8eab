/*
 * Screen message that routes to the harvest view, turning route query attributes into decoded
 * parameters for the view model. It relays the screen lifecycle to the view model, which may veto
 * leaving.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels
{
    [ScreenMessage]
    public class HarvestMessage : ScreenChangeMessage<HarvestViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds decoded parameters until OnAppearing, since the view model may not exist when
        /// ApplyQueryAttributes runs.
        /// </summary>
        private NameValueCollection _query;
        
        public string RouteName { get; } = "Harvest";

        public HarvestMessage() : base(MirusViewContext.Harvest)
        {
        }

        private HarvestMessage(Uri uri) : base(uri)
        {
        }
        
        public static HarvestMessage Create(Uri uri)
        {
            return new HarvestMessage(uri);
        }

        /// <summary>
        /// Values are URL-decoded, so "x%2Fy" becomes "x/y". The collection is stored and forwarded
        /// right away, so an existing view model sees it twice.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new System.Collections.Specialized.NameValueCollection();
            foreach (var item in parameters)
            {
                query.Add(item.Key, WebUtility.UrlDecode(item.Value));
            }
            _query = query;
            HandleQueryParameters(query);
        }

        /// <summary>
        /// The base call attaches ViewModel before the stored query is applied once and cleared,
        /// ahead of the view model's own OnAppearing.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(continueOnCapturedContext: false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
        }
        
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(continueOnCapturedContext: false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// If the view model sets Cancel, the base handler is skipped and the screen remains.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
        }
        
        /// <summary>
        /// ViewModel is null before the screen is shown; OnAppearing applies the stored query then.
        /// </summary>
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
