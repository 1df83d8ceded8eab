/*
 * Screen message that shows the calibration selector in the setup context and carries its inputs
 * and result. SelectCalibration builds a message from a moisture-curve configurable and a reason,
 * awaits the dialog and returns the curve left in SelectedCalibration. A message can also be built
 * from a Uri for route navigation. Its query parameters are then URL-decoded, held until the
 * screen appears and handed to the view model. Each lifecycle override forwards the event to the
 * view model, in an order that lets the view model cancel disappearing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Devices.HSeriesGG
{
    [ScreenMessage()]
    public class CalibrationSelectorMessage : ScreenChangeMessage<CalibrationSelectorViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query parameters waiting for the view model. ApplyQueryAttributes sets them, and
        /// the first OnAppearing after that clears them.
        /// </summary>
        private NameValueCollection? _query;

        public CalibrationSelectorMessage(IMoistureCurveConfigurable configurable, string reason)
            : base(MirusViewContext.Setup)
        {
            Reason = reason;
            MoistureCurveConfigurable = configurable;
        }

        public string RouteName { get; } = "CalibrationSelector";

        public IMoistureCurveConfigurable MoistureCurveConfigurable { get; }

        public string Reason { get; }

        public MoistureCurve? SelectedCalibration { get; set; }

        public static async Task<MoistureCurve?> SelectCalibration(IMoistureCurveConfigurable configurable, string selectionReason)
        {
            var message = new CalibrationSelectorMessage(configurable, selectionReason);
            await message.ShowDialog();
            // Null unless something assigned SelectedCalibration while the dialog was shown.
            return message.SelectedCalibration;
        }

        /// <summary>
        /// On this route path, Reason and MoistureCurveConfigurable are not set.
        /// </summary>
        private CalibrationSelectorMessage(Uri uri)
            : base(uri)
        {
        }

        public static CalibrationSelectorMessage Create(Uri uri) => new CalibrationSelectorMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var kvp in parameters)
            {
                // Values are URL-decoded before they are stored. A repeated key adds a second
                // value under the same name in the collection.
                query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }

            _query = query;
            this.HandleQueryParameters(query);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null)
            {
                // Replays parameters that arrived before the view model existed. They are cleared
                // just after, so a reshow does not apply them again.
                this.ViewModel.HandleQueryParameters(_query);
            }
            _query = null;

            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (this.ViewModel is not null)
            {
                await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (this.ViewModel is not null)
            {
                await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // If the view model sets Cancel, the method returns before the base disappearing
                // step runs.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            _ = cancelEventArgs.Cancel;
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            this.ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
