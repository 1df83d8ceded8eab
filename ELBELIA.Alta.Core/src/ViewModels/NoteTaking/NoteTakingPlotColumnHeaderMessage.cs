/*
 * A screen message that routes to the "NoteTakingPlotColumnHeader" screen and passes lifecycle
 * steps to NoteTakingPlotColumnHeaderViewModel. Its parameterless form uses ViewContext.None.
 * Query attributes are URL-decoded into a NameValueCollection, applied at once through
 * HandleQueryParameters, and stored in _query for one replay at the next OnAppearing. The view
 * model runs after the base on appearing and before it elsewhere; on disappearing it can cancel
 * before the base runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.NoteTaking
{
    [ScreenMessage]
    public sealed class NoteTakingPlotColumnHeaderMessage
        : ScreenChangeMessage<NoteTakingPlotColumnHeaderViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "NoteTakingPlotColumnHeader";
        /// <summary>
        /// Null unless a query arrived since the last OnAppearing.
        /// </summary>
        private NameValueCollection _query;
        
        #region Constructors

        public NoteTakingPlotColumnHeaderMessage()
            : base(ViewContext.None)
        {
        }

        private NoteTakingPlotColumnHeaderMessage(Uri uri) 
            : base(uri)
        {
        }

        /// <summary>
        /// Only way to build from a URI, since the matching constructor is private.
        /// </summary>
        public static NoteTakingPlotColumnHeaderMessage Create(Uri uri) => new(uri);

        #endregion

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var queryCollection = new NameValueCollection();
            foreach (var param in parameters)
            {
                // Dictionary keys are unique, so each key gets one decoded value, e.g. "x%2By"
                // becomes "x+y".
                queryCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }

            // Set query for use with next OnAppearing()
            _query = queryCollection;

            HandleQueryParameters(queryCollection);
        }
        
        #region Event Handling

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // The stored query is applied once, after the base step, then cleared below so a
            // reshow does not apply it again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            // Clear so that we don't try to apply it a second time
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model's OnAppeared runs before the base, the reverse of OnAppearing.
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

        protected sealed override async Task OnDisappearing(
            IViewNavigation viewHost,
            IViewModel viewModel,
            bool isReshow,
            CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                // The view model decides first; if it sets Cancel, the return below leaves the
                // base OnDisappearing uncalled.
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        #endregion

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            
            // The view model only sees the query if one is attached at this point.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
