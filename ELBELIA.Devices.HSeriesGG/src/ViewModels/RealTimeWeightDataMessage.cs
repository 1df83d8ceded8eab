/*
 * Screen-change message for the real-time weight data screen. It can be routed by the name
 * "RealTimeWeightData" or built from a URI for deep links. Query parameters are URL-decoded,
 * handled at once and also stored, so that on appearing the view model receives them a single time
 * before the store is cleared. The lifecycle overrides forward each navigation event to the view
 * model. The view model is called after base when appearing, but before base when appeared,
 * disappearing or disappeared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DynamicData;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.Controls.LinearGauge;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    [ScreenMessage]
    public sealed class RealTimeWeightDataMessage : ScreenChangeMessage<RealTimeWeightDataViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "RealTimeWeightData";
        private System.Collections.Specialized.NameValueCollection _query;

        /// <remarks>This constructor will be used to construct messages sent from a <see cref="ScreenViewModel{TView}"/></remarks>
        public RealTimeWeightDataMessage()
            : base(ViewContext.None)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="RealTimeWeightDataMessage" /> class.</summary>
        /// <param name="uri">The UI URI.</param>
        private RealTimeWeightDataMessage(Uri uri)
            : base(uri)
        {
        }

        /// <summary>Creates a new instance of the <see cref="RealTimeWeightDataMessage" /> class. </summary>
        /// <remarks>This may be called by the <see cref="ScreenChangeMessageFactoryExtensions.DeserializeChangeRequestFromMetadata" /> and will deeplink into the application</remarks>
        /// <param name="uri">The UI URI.</param>
        /// <returns>A <see cref="RealTimeWeightDataMessage" /></returns>
        public static RealTimeWeightDataMessage Create(Uri uri) => new(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new System.Collections.Specialized.NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Only values are decoded; keys are kept as given. Adding a duplicate key to a
                // NameValueCollection keeps both values under that key.
                query.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
            }

            // When this runs the view model may still be null, and then the override below
            // forwards nothing. The stored copy lets OnAppearing deliver the parameters later.
            _query = query;

            HandleQueryParameters(query);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // The base lifecycle runs first, then any stored query, then the view model's own
            // OnAppearing.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            // Cleared so that a reshow does not reapply the same parameters unless new ones are
            // supplied.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is notified before the base handler here, which is the reverse of
            // OnAppearing.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // Disappearing and disappeared tolerate a missing view model, whereas appearing and
            // appeared dereference it directly.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // When the view model sets Cancel, base.OnDisappearing is skipped entirely.
                if (cancelEventArgs.Cancel)
                    return;
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
