/*
 * Defines the screen message that opens the harvest-enable view and a restarter that decides
 * whether a harvest previously run on a map can be resumed. The message decodes routed query
 * attributes and keeps them until the screen appears. It then forwards them to its view model and
 * relays each lifecycle event, letting the view model veto leaving.
 * HarvestRestarter.TryResumeHarvest finds the latest matching executed navigation in map storage
 * and checks the active plot collector against it. It then builds a HarvestSetupPayload from the
 * deserialized data and the current template, and shows a HarvestEnableMessage carrying it; most
 * failed checks post an error notification and stop with false.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels
{
    [ScreenMessage]
    public class HarvestEnableMessage : ScreenChangeMessage<HarvestEnableViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query kept from ApplyQueryAttributes until OnAppearing, because the view model
        /// may not exist yet when the attributes arrive.
        /// </summary>
        private NameValueCollection _query;
        
        public string RouteName { get; } = "HarvestEnable";

        /// <summary>
        /// Programmatic entry point: the payload is supplied directly rather than through a route,
        /// and the request is marked as a full screen change.
        /// </summary>
        public HarvestEnableMessage(HarvestSetupPayload payload) : base(MirusViewContext.Harvest)
        {
            Payload = payload;
            Type = ScreenRequestType.Screen;
        }
        
        public HarvestSetupPayload Payload { get; }

        /// <summary>
        /// Route-based construction leaves Payload null; data then reaches the view model only
        /// through query parameters.
        /// </summary>
        private HarvestEnableMessage(Uri uri) : base(uri)
        {
        }
        
        public static HarvestEnableMessage Create(Uri uri)
        {
            return new HarvestEnableMessage(uri);
        }

        /// <summary>
        /// Each value is URL-decoded once, so "a%20b" arrives as "a b". The collection is stored
        /// for OnAppearing and also handed to HandleQueryParameters at once. If the view model
        /// already exists, it therefore sees the same parameters twice.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var item in parameters)
            {
                query.Add(item.Key, WebUtility.UrlDecode(item.Value));
            }
            _query = query;
            HandleQueryParameters(query);
        }
        
        /// <summary>
        /// The base runs first so ViewModel is attached before the stored query is applied.
        /// Clearing _query makes the query apply to one appearance only, and the view model's own
        /// OnAppearing then sees the parameters already in place.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Unlike OnAppearing, the view model is notified before the base class here.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
           await ViewModel.OnAppeared(this).ConfigureAwait(continueOnCapturedContext: false);
           await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(continueOnCapturedContext: false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(continueOnCapturedContext: false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// The view model can set cancelEventArgs.Cancel; returning early then skips the base
        /// handler so the screen stays. With no view model the base always runs.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(continueOnCapturedContext: false);
        }
        
        /// <summary>
        /// ViewModel is null before the screen is shown; the stored _query covers that case in
        /// OnAppearing.
        /// </summary>
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}

namespace ELBELIA.Alta.ViewModels
{
    /// <summary>
    /// Resumes a harvest on an already opened map by validating plugins, devices and stored
    /// navigation data before navigating to the harvest-enable screen.
    /// </summary>
    public class HarvestRestarter
    {
        private readonly ILogger _logger;
        private readonly IPluginAccessor _pluginAccessor;
        private readonly ITemplateLifecycle _templateLifecycle;

        public HarvestRestarter(
            IPluginAccessor pluginAccessor,
            ITemplateLifecycle templateLifecycle,
            ILogger<HarvestRestarter>  logger)
        {
            _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
            _templateLifecycle = templateLifecycle ?? throw new ArgumentNullException(nameof(templateLifecycle));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Static so callers can probe for resumable navigation without a restarter; passing
        /// showErrors false turns every failure into a silent null.
        /// </summary>
        public static async Task<HarvestNavigationState> FindLastExecutedNavigation(
            INavigationServiceProviderFacade navigationServiceProviderFacade,
            IMapStorage mapStorage,
            bool showErrors = true)
        {
            var navigationServices = navigationServiceProviderFacade.EnabledServices;
            // Determine what the preferred order of navigations should be.
            var order = navigationServiceProviderFacade.NavigationOrder;

            if (navigationServices.Count == 0)
            {
                if (showErrors)
                {
                    ShowUnableToResumeHarvestMessage(Resource.NoEnabledNavigationServicesFound_HarvestRestarter_FindLastExecutedNavigation);
                }

                return null;
            }
            
            // Executed navigations recorded on this map; a null result is treated the same as an
            // empty list.
            var navigations = await mapStorage
                .GetExecutedNavigations();

            if (navigations == null || navigations.Count == 0)
            {
                if (showErrors)
                {
                    ShowUnableToResumeHarvestMessage(Resource.NoPreviouslyExecutedNavigationsHaveBeenPerformedOnThisMap_HarvestRestarter_FindLastExecutedNavigation_);
                }

                return null;
            }
            
            INavigationServiceProvider navigationService;
            ExecutedNavigationData navigationData;

            // With one enabled service, the first stored entry with that service's name and the
            // current order wins, regardless of execution time.
            if (navigationServices.Count == 1)
            {
                navigationService = navigationServices[0].ServiceInterface;
                var serviceName = navigationService.Name;
                
                navigationData = navigations.FirstOrDefault(executedNavigation =>
                    executedNavigation.NavigationServiceName.Equals(serviceName) &&
                    executedNavigation.NavigationOrder == order);

                if (navigationData == null)
                {
                    if (showErrors)
                    {
                        ShowUnableToResumeHarvestMessage(Resource.FailedToFindNavigationDataRequiredToResumeMap);
                    }

                    return null;
                }
            }
            else
            {
                navigationService = null;

                // Sentinel whose ExecutionTime is the floor for the search and whose
                // SerializedNavigationData stays null. Until a real entry replaces it, the
                // null-data check below reports that nothing matched.
                var latestNavigationData = new ExecutedNavigationData { ExecutionTime = new DateTime(2005, 01, 01) };

                foreach (var executedNavigation in navigations)
                {
                    foreach (var pluginService in navigationServices)
                    {
                        // Keeps the newest entry whose service is enabled and whose order matches.
                        // The comparison is strict, so of two entries with equal times the one met
                        // first is kept. For example, entries at 10:00 and 11:00 from enabled
                        // services leave the 11:00 one selected.
                        if (executedNavigation.NavigationServiceName.Equals(pluginService.ServiceInterface.Name) &&
                            executedNavigation.ExecutionTime > latestNavigationData.ExecutionTime &&
                            executedNavigation.NavigationOrder == order)
                        {
                            navigationService = pluginService.ServiceInterface;
                            latestNavigationData = executedNavigation;
                        }
                    }
                }

                if (latestNavigationData.SerializedNavigationData == null)
                {
                    if (showErrors)
                    {
                        ShowUnableToResumeHarvestMessage(Resource.FailedToFindNavigationDataRequiredToResumeMap);
                    }

                    return null;
                }

                navigationData = latestNavigationData;
            }

            // Reached when the selected service has no service interface.
            if (navigationService == null)
            {
                if (showErrors)
                {
                    ShowUnableToResumeHarvestMessage(string.Format(Resource.FailedToFindANavigationService__0_ThatMatchesThePreviouslyExecutedNavigationData, navigationData.NavigationServiceName));
                }

                return null;
            }
            
            return new HarvestNavigationState(navigationService, navigationData);
        }

        /// <summary>
        /// Harvest-order checks applied to an already built payload: template, active plot
        /// collector, auto mode, data sources and plugin vetoes. It returns false after posting the
        /// first failure.
        /// </summary>
        private async Task<bool> SetupPayloadForHarvest(
            HarvestSetupPayload payload, 
            IPlotCollectorPluginFacade plotCollectorPluginFacade, 
            IGeoMapStorage mapStorage,
            Template template)
        {
            if (template == null)
            {
                ShowUnableToResumeHarvestMessage(Resource.MainMenuViewModel_ResumeHarvest_The_active_navigation_could_not_be_determined_);
                return false;
            }
            
            // Make sure that we have an active plot collector
            var plotCollector = plotCollectorPluginFacade.ActivePlotCollectorInterface;
            if (plotCollector == null)
            {
                ShowUnableToResumeHarvestMessage(string.Format(CultureInfo.CurrentCulture, Resource.UnableToResumeWithoutGrainGage, Environment.NewLine));
                return false;
            }
            
            // See if console is needed and in auto mode
            if (plotCollector is IHMGrainGage grainGage && grainGage.AutoManualMode == AutoManualMode.Manual)
            {
                ShowUnableToResumeHarvestMessage(Resource.MainMenuViewModel_ResumeHarvest_The_console_must_be_in_auto_mode_before_harvest_can_be_started_);
                return false;
            }
            
            // The template's flags decide which data sources the payload records; a template with
            // none of them enables no source here.
            if (template.HasWeight)
            {
                payload.EnableDataSource("Weight");
            }

            if (template.HasMoisture)
            {
                payload.EnableDataSource("Moisture");
            }
            
            if (template.HasTestWeight)
            {
                payload.EnableDataSource("TestWeight");
            }

            if (_pluginAccessor.Plugins.HarvestSetupServices.EnabledServiceInterfaces != null)
            {
                foreach (var harvestSetup in _pluginAccessor.Plugins.HarvestSetupServices.EnabledServiceInterfaces)
                {
                    if (harvestSetup == null) 
                        continue;
                    
                    // Every enabled harvest-setup plugin is asked in turn, and the first that
                    // cannot resume stops the loop with its own error text; null entries are
                    // skipped.
                    var resumeState = await harvestSetup.GetResumeState(mapStorage, payload);

                    if (!resumeState.CanResume)
                    {
                        ShowUnableToResumeHarvestMessage(resumeState.Error);
                        return false;
                    }
                }
            }
            
            return true;
        }
        
        private static void ShowUnableToResumeHarvestMessage(string message)
        {
            UserNotificationPost.SendError(
                message,
                Resource.MainMenuViewModel_ShowUnableToResumeHarvestMessage_Unable_to_resume_);
        }
        
        /// <summary>
        /// Returns true only after the harvest-enable screen has been shown. The given order
        /// decides whether the plot collector must match the stored navigation (Harvest) or must be
        /// absent (any other order).
        /// </summary>
        public async Task<bool> TryResumeHarvest(NavigationOrder navigationOrder, IGeoMapStorage mapStorage)
        {
            if (mapStorage == null)
            {
                ShowUnableToResumeHarvestMessage(Resource.MainMenuViewModel_ResumeHarvest_The_map_file_could_not_be_opened___0_);
                return false;
            }
            
            var harvestNavigationState = await FindLastExecutedNavigation(_pluginAccessor.Plugins.NavigationServices, mapStorage);

            if (harvestNavigationState == null)
            {
                return false;
            }

            // The stored service turns its own serialized data back into navigation data; a null
            // result is handled per order below.
            var originalNavigationData = harvestNavigationState.Service.DeserializeNavigationData(harvestNavigationState.NavigationData.SerializedNavigationData);
            var plotCollector = _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface;

            if (navigationOrder == NavigationOrder.Harvest)
            {
                // With a collector present, its observer count must equal the stored one unless it
                // reports -1. For example, stored 4 and reported 2 is rejected, while reported -1
                // passes. With no collector, the null-propagated count differs from both values,
                // so the resume is rejected.
                if (originalNavigationData != null && plotCollector?.TotalObservers != originalNavigationData.Observers && plotCollector?.TotalObservers != -1)
                {
                    ShowUnableToResumeHarvestMessage(Resource.MainMenuViewModel_ResumeHarvest_The_selected_device_does_not_have_the_right_number_of_observers_);
                    return false;
                }
            }
            else
            {
                // Outside the Harvest order an active plot collector is an error, and missing
                // navigation data ends the attempt without a message.
                if (plotCollector != null)
                {
                    ShowUnableToResumeHarvestMessage(
                        string.Format(CultureInfo.CurrentCulture, Resource.ResumeHarvest_IncorrectNavigationOrderErrorMessage, Environment.NewLine));
                    return false;
                }

                if (originalNavigationData == null)
                {
                    return false;
                }
            }

            // This is reached in the Harvest order when deserialization produced no navigation
            // data, before the payload, which refuses null navigation data, is built.
            if (originalNavigationData == null)
            {
                ShowUnableToResumeHarvestMessage(Resource.MainMenuViewModel_ResumeHarvest_The_active_navigation_could_not_be_determined_);
                return false;
            }

            // A missing template ends the attempt without a notification.
            var template = await _templateLifecycle.GetCurrentConfigurationTemplate();
            if (template == null)
            {
                return false;
            }

            // The payload takes the plot collector afresh from the plugin accessor, which is null
            // in non-Harvest orders after the check above.
            var payload = new HarvestSetupPayload(_pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface, harvestNavigationState.Service, originalNavigationData, true)
            {
                CustomTraitsEnabled = template.CustomTraits.Count > 0
            };

            if (navigationOrder == NavigationOrder.Harvest)
            {
                if (!await SetupPayloadForHarvest(payload, _pluginAccessor.Plugins.PlotCollectors, mapStorage, template))
                {
                    return false;
                }
            }
            
            // Traits are enabled after the harvest checks, so a failed check returns before any
            // trait is added.
            foreach (var trait in template.CustomTraits)
            {
                payload.EnableCustomTrait(trait);
            }

            try
            {
                // The stored setting text is parsed by enum name. Any failure, such as a missing
                // or unparsable value, is only logged, and the payload keeps its existing
                // NoteTakingCollectionOrder.
                payload.NoteTakingCollectionOrder = await mapStorage.
                    GetSetting<NoteTakingCollectionOrder>(ReservedSettings.CollectionOrder,
                        s => (NoteTakingCollectionOrder)Enum.Parse(typeof(NoteTakingCollectionOrder), s));
            }
            catch (Exception)
            {
                _logger.LogWarning("Failed to load collection order for note taking when resuming harvest");
            } 
            
            await new HarvestEnableMessage(payload).Show();
            return true;
        }
    }
}
