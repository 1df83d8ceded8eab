using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels.Licensing;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.ViewModels.Licensing
{
    /// <summary>
    /// Mirrors the other routable screen messages: query parameters are decoded on arrival and
    /// handed to the view model when the screen appears.
    /// </summary>
    [ScreenMessage]
    public class TrialActivationMessage : ScreenChangeMessage<TrialActivationViewModel>, IRoutableScreenRequest
    {
        private NameValueCollection _query;

        /// <summary>
        /// Always shown modally and with no view context.
        /// </summary>
        public TrialActivationMessage(TargetProduct targetProduct) : base(ViewContext.None)
        {
            Type = ScreenRequestType.Dialog;
            TargetProduct = targetProduct;
        }

        /// <summary>
        /// Initializing constructor.
        /// </summary>
        /// <param name="uri">The URI associated with the request.</param>
        private TrialActivationMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// Gets the name of the route.
        /// </summary>
        public string RouteName { get; } = "TrialActivation";

        /// <summary>
        /// Gets the target product of the trial.
        /// </summary>
        public TargetProduct TargetProduct { get; }

        /// <summary>
        /// Creates an <see cref="TrialActivationMessage"/> from the URI.
        /// </summary>
        /// <param name="uri">The URI to create the message from.</param>
        /// <returns>A <see cref="TrialActivationMessage"/> that contains the parameters in the URI's query.</returns>
        public static TrialActivationMessage Create(Uri uri)
        {
            return new TrialActivationMessage(uri);
        }

        /// <inheritdoc />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            //remove Url encoding of the query arguments
            var query = new NameValueCollection();
            foreach (var pair in parameters)
            {
                // Values are URL-decoded once here, so the view model receives plain text; with
                // duplicate keys, NameValueCollection joins the values with commas.
                query.Add(pair.Key, System.Net.WebUtility.UrlDecode(pair.Value));
            }

            // Kept so the query can be replayed after the view model is attached.
            _query = query;
            // ViewModel may still be null at this point, in which case only the base handles the
            // query now.
            HandleQueryParameters(query);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Replay the stored query now that ViewModel is set, then clear it so a reshow does
            // not apply it again.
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
            // The view model runs before the base on appearing-completed, the reverse of
            // OnAppearing.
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
                // A view model that cancels disappearing stops the base from running, so the
                // screen stays open.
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
