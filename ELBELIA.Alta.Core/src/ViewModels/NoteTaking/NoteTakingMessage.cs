/*
 * A screen message that routes to the "NoteTaking" screen and passes each lifecycle step to that
 * screen's view model. Query attributes come in as a dictionary and are URL-decoded into a
 * NameValueCollection. They are handed on at once if a view model exists, and also kept in _query
 * until the next OnAppearing replays them and clears them. The view model runs after the base on
 * appearing, and before the base on the other three steps.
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
    public class NoteTakingMessage 
        : ScreenChangeMessage<NoteTakingScreenViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "NoteTaking";
        /// <summary>
        /// Decoded query waiting for the next OnAppearing; null means nothing is pending.
        /// </summary>
        private NameValueCollection _query;
        
        #region Constructors

        public NoteTakingMessage() 
            : base(MirusViewContext.Harvest)
        {
        }

        private NoteTakingMessage(Uri uri) 
            : base(uri)
        {
        }

        /// <summary>
        /// The URI constructor is private, so this factory is the only way to build the message
        /// from a route URI.
        /// </summary>
        public static NoteTakingMessage Create(Uri uri) => new NoteTakingMessage(uri);

        #endregion

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var queryCollection = new NameValueCollection();
            foreach (var param in parameters)
            {
                // Values are URL-decoded, so "a%20b" is stored as "a b"; keys are stored as given.
                queryCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }

            // Set query for use with next OnAppearing()
            _query = queryCollection;

            // If a view model is already attached it gets the query now, and again from _query on
            // the next OnAppearing.
            HandleQueryParameters(queryCollection);
        }
        
        #region Event Handling

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The base runs before the stored query is replayed and before the view model's own
            // OnAppearing.
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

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
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model may be absent here, so the base step still runs without it.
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
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // A cancel set by the view model skips the base step, so the screen is not left.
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
            
            // The null check lets query handling run before any view model is attached.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }

}
