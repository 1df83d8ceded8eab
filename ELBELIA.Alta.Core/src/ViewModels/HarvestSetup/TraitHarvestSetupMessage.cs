using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.HarvestSetup
{
    /// <summary>
    /// A message used to show the trait harvest setup screen.
    /// </summary>
    [ScreenMessage]
    public sealed class TraitHarvestSetupMessage : ScreenChangeMessage<TraitHarvestSetupViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TraitHarvestSetupMessage() : base(ViewContext.None)
        {
        }

        /// <summary>
        /// Initializing constructor.
        /// </summary>
        /// <param name="uri">The URI associated with the request.</param>
        private TraitHarvestSetupMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Holds the decoded query until OnAppearing can pass it to the view model.
        /// </summary>
        private NameValueCollection _query;

        /// <summary>
        /// Gets the name of the route.
        /// </summary>
        public string RouteName { get; } = "TraitHarvestSetup";

        /// <summary>
        /// Creates an <see cref="TraitHarvestSetupMessage"/> from the URI.
        /// </summary>
        /// <param name="uri">The URI to create the message from.</param>
        /// <returns>A <see cref="TraitHarvestSetupMessage"/> that contains the parameters in the URI's query.</returns>
        public static TraitHarvestSetupMessage Create(Uri uri)
        {
            // Route entry point; the screen is built from the URI through the base constructor.
            return new TraitHarvestSetupMessage(uri);
        }

        /// <inheritdoc />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            //remove Url encoding of the query arguments
            var query = new NameValueCollection();
            foreach (var pair in parameters)
            {
                // URL-decoded once here; a key that appears more than once keeps all of its
                // values, joined.
                query.Add(pair.Key, System.Net.WebUtility.UrlDecode(pair.Value));
            }

            _query = query;
            // Applied immediately if possible; ViewModel may still be null at this stage.
            HandleQueryParameters(query);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Replayed once ViewModel exists, then cleared so it is not applied again on a reshow.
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
            // The view model is notified before the base, the reverse of OnAppearing.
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
                // A cancel from the view model skips the base, so the screen remains shown.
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
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
