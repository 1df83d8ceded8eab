using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels
{
    /// <summary>A message that displays the install screen for a plugin package on a view host.</summary>
    /// <seealso cref="ScreenChangeMessage{TViewModel}" />
    [ScreenMessage]
    public class InstallPluginMessage : ScreenChangeMessage<InstallPluginViewModel>, IRoutableScreenRequest
    {
        /// <summary>The pending query parameters to hand to the view model when it appears.</summary>
        private NameValueCollection? _query;

        /// <inheritdoc />
        public string RouteName { get; } = "InstallPlugin";

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallPluginMessage"/> class.
        /// </summary>
        /// <param name="package">The plugin package.</param>
        public InstallPluginMessage(MirusPluginPackage package) : base(ViewContext.None)
        {
            Package = package;
        }

        /// <summary>Gets the plugin package.</summary>
        public MirusPluginPackage Package { get; }

        /// <summary>Initializes a new instance of the <see cref="InstallPluginMessage"/> class from a uri.</summary>
        /// <param name="uri">The uri.</param>
        private InstallPluginMessage(Uri uri) : base(uri)
        {
        }

        /// <summary>Creates a new instance of <see cref="InstallPluginMessage" />.</summary>
        /// <param name="uri">The uri.</param>
        /// <returns>The created message.</returns>
        public static InstallPluginMessage Create(Uri uri)
        {
            return new InstallPluginMessage(uri);
        }

        /// <inheritdoc />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            // Keys are copied unchanged and only values are URL-decoded, so "a%2Fb" reaches
            // handlers as "a/b".
            NameValueCollection nameValue = new();
            foreach (var parameter in parameters)
            {
                nameValue.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            // The query is stored for replay in OnAppearing, because the view model may not exist
            // when route parameters arrive.
            _query = nameValue;
            HandleQueryParameters(nameValue);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // Parameters reach the view model before its OnAppearing, and the stored copy is
            // dropped afterwards so a reshow does not reapply stale values.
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
            // The view model's appeared handler runs before the base class, so its state is set
            // before the base completes the transition.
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
                // If the view model cancels, the base disappearing step is skipped and the
                // navigation away does not continue.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // ViewModel may still be null here when parameters arrive before the screen is shown;
            // the stored query covers that case.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
