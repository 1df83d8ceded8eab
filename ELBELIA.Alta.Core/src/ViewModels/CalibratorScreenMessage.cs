/*
 * Requests the calibrator screen in the setup view context and carries a calibrator, a plugin
 * object and an optional start delegate for CalibratorViewModel. Route query values are
 * URL-decoded in ApplyQueryAttributes and passed through HandleQueryParameters. They are also kept
 * in _query so that OnAppearing can replay them once the view model exists, and then cleared. The
 * lifecycle overrides relay each screen event to both the view model and the base class. Appearing
 * runs the base first, while appeared and disappearing run the view model first, and a
 * disappearing view model can cancel before the base runs.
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
using ELBELIA.Devices.Calibration;
namespace ELBELIA.Alta.ViewModels
{
    [ScreenMessage]
    public class CalibratorScreenMessage : ScreenChangeMessage<CalibratorViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Used for direct navigation; startProc defaults to null, so a caller that passes no
        /// delegate leaves StartProc empty.
        /// </summary>
        public CalibratorScreenMessage(object pluginInterface, ICalibrator calibrator, Func<ICalibrator, ICalibrationState> startProc = null)
            : base(MirusViewContext.Setup)
        {
            this.Calibrator = calibrator;
            this.PluginInterface = pluginInterface;
            this.StartProc = startProc;
            this.Type = ScreenRequestType.Screen;
        }

        public string RouteName { get; } = "CalibratorScreen";

        public ICalibrator Calibrator { get; }

        public object PluginInterface { get; }

        /// <summary>
        /// Unlike Calibrator and PluginInterface this has a setter, so the delegate can be replaced
        /// after construction.
        /// </summary>
        public Func<ICalibrator, ICalibrationState> StartProc { get; set; }

        /// <summary>
        /// Holds decoded parameters from ApplyQueryAttributes until the next OnAppearing; null
        /// means nothing is pending.
        /// </summary>
        private NameValueCollection _query;
        /// <summary>
        /// Reached only through Create; the payload properties stay null and Type is not set here.
        /// </summary>
        private CalibratorScreenMessage(Uri uri)
            : base(uri)
        {
        }

        public static CalibratorScreenMessage Create(Uri uri) => new CalibratorScreenMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nc = new NameValueCollection();
            foreach (var kvp in parameters)
                nc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));

            // Stored before forwarding because ViewModel may still be null, in which case only
            // OnAppearing can deliver these values.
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

            // Cleared so that a later reshow does not apply the same parameters again.
            this._query = null;

            // Runs after the parameters are applied, so the view model sees them in its own
            // OnAppearing.
            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model may not exist yet, so only the base step is certain to run.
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

                // If the view model set Cancel, the base disappearing step is skipped entirely.
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // With no view model yet, only the base handles the values, and the copy in _query
            // covers the view model later.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
