/*
 * Requests the firmware installer screen in the setup view context as a plain screen request with
 * no payload. The parameterless constructor serves direct navigation, and Create builds the
 * message from a route Uri. ApplyQueryAttributes URL-decodes the incoming values, forwards them,
 * and keeps them in _query because the view model may not exist yet. OnAppearing replays any
 * pending values to the view model and then clears them. The remaining overrides pass lifecycle
 * events to FirmwareInstallerViewModel and the base class, and a disappearing view model can
 * cancel before the base runs.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels
{
    [ScreenMessage]
    public class FirmwareInstallerMessage : ScreenChangeMessage<FirmwareInstallerViewModel>, IRoutableScreenRequest
    {
        public FirmwareInstallerMessage()
            : base(MirusViewContext.Setup)
        {
            this.Type = ScreenRequestType.Screen;
        }

        public string RouteName { get; } = "FirmwareInstaller";

        /// <summary>
        /// Null when no parameters are waiting; set by ApplyQueryAttributes and cleared on
        /// appearing.
        /// </summary>
        private NameValueCollection _query;
        private FirmwareInstallerMessage(Uri uri)
            : base(uri)
        {
        }

        /// <summary>
        /// Route-based construction, where Type is left to the base constructor.
        /// </summary>
        public static FirmwareInstallerMessage Create(Uri uri) => new FirmwareInstallerMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nc = new NameValueCollection();
            foreach (var kvp in parameters)
                nc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));

            // Stored first so the values survive if HandleQueryParameters finds no view model.
            this._query = nc;
            HandleQueryParameters(nc);
        }

        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Since the view is concrete, any theoretically nullable OnAppeared overloads will always
            // just be not null. On normal route navigation, the view model's HandleQueryParameters
            // should never be called beforehand since the view model doesn't exist at that time.
            // So, we need to handle it here if something canceled normal navigation and is passing
            // in parameters during OnAppeared.
            if (this._query is not null)
                this.ViewModel.HandleQueryParameters(this._query);

            // Cleared so that a reshow does not reapply the same values.
            this._query = null;

            // Invoked after pending parameters are applied so the view model starts with them.
            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model reacts before the base completes the appeared step.
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // Guards the case where no view model was ever created.
            if (ViewModel is not null)
                await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
            bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel is not null)
            {
                await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // A cancel set by the view model stops here and the base disappearing step does
                // not run.
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // Base handling comes first, and the view model is skipped while still null.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
