/*
 * Carries the note-taking setup dialog's input and results between a caller and
 * NoteTakingSetupViewModel. Both public constructors mark the request as a dialog, and the caller
 * reads Canceled, NoteTakingCollectionOrder and Observers back once the view model hides it.
 * ApplyQueryAttributes URL-decodes route query values and passes them on at once; it also keeps
 * them until OnAppearing forwards them to the view model one time. Each lifecycle override hands
 * its step to the view model. On appearing the base runs before the view model, and on appeared
 * the view model runs first.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels.HarvestSetup;
using ELBELIA.Alta.Messaging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.HarvestSetup
{
    [ScreenMessage]
    public class NoteTakingSetupMessage : ScreenChangeMessage<NoteTakingSetupViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query kept from ApplyQueryAttributes until the next OnAppearing forwards it;
        /// null means nothing is pending.
        /// </summary>
        private NameValueCollection _query;

        public NoteTakingSetupMessage(NoteTakingSetupViewModel viewModel) : base(viewModel, ViewContext.None)
        {
            Type = ScreenRequestType.Dialog;
        }

        /// <summary>
        /// Binds to the harvest view context instead of taking a view model that already exists.
        /// </summary>
        public NoteTakingSetupMessage() : base(MirusViewContext.Harvest)
        {
            Type = ScreenRequestType.Dialog;
        }

        /// <summary>
        /// Initializing constructor.
        /// </summary>
        /// <param name="uri">The URI associated with the request.</param>
        private NoteTakingSetupMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Gets the name of the route.
        /// </summary>
        public string RouteName { get; } = "NoteTakingSetup";

        /// <summary>
        /// The view model's Cancel command sets this to true as it hides the dialog; otherwise it
        /// stays false.
        /// </summary>
        public bool Canceled { get; set; }

        /// <summary>
        /// This is both input and output: the view model reads it on appeared when Observers is
        /// positive, and SelectOk overwrites it.
        /// </summary>
        public NoteTakingCollectionOrder NoteTakingCollectionOrder { get; set; }

        /// <summary>
        /// A value of zero or less makes the view model ignore this message's values and keep its
        /// defaults of one observer and plot first.
        /// </summary>
        public int Observers { get; set; }

        /// <summary>
        /// Creates an <see cref="NoteTakingSetupMessage"/> from the URI.
        /// </summary>
        /// <param name="uri">The URI to create the message from.</param>
        /// <returns>A <see cref="NoteTakingSetupMessage"/> that contains the parameters in the URI's query.</returns>
        public static NoteTakingSetupMessage Create(Uri uri)
        {
            return new NoteTakingSetupMessage(uri);
        }

        /// <inheritdoc />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            //remove Url encoding of the query arguments
            var query = new NameValueCollection();
            foreach (var pair in parameters)
            {
                // Each value is decoded before it is stored, so "a%20b" arrives as "a b".
                query.Add(pair.Key, System.Net.WebUtility.UrlDecode(pair.Value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // The query is forwarded at most once, and clearing it afterwards stops a reshow from
            // applying old route parameters again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Unlike OnAppearing, the view model is notified before the base call here.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // If the view model set Cancel, the base step is skipped so the screen stays
                // shown.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles query parameters.
        /// </summary>
        /// <param name="nameValueCollection">Collection of name-value pairs.</param>
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // Null-conditional because ViewModel may not exist yet; the copy kept in _query is
            // forwarded later in OnAppearing.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
