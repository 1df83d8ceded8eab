/*
 * Runs the steps that switch the application into data collection. A transient screen view model
 * receives a setup payload through its message, checks the licence, and then runs EnableHarvest.
 * EnableHarvest configures the plugins, prepares the data storers, creates and activates the
 * template, runs the collector setup, saves the setup in one storage transaction and activates the
 * navigators, in that order. Progress text goes to the observable DisplayMessage property, and
 * each phase's duration is logged. The screen hides itself on every exit path from OnAppeared,
 * whether collection started or failed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class HarvestEnableViewModel : ScreenViewModel<HarvestEnableMessage>
    {
        private readonly IBackupLog _backupLog;
        private readonly IAsyncDispatcher _dispatcher;
        private readonly ILicenseChecker _licenseChecker;
        private readonly INavigatorActivator _navigationActivator;
        private readonly INoteTakingNavigatorActivator _noteTakingNavigatorActivator;
        private readonly IPluginAccessor _pluginAccessor;
        private readonly IApplicationServiceProvider _services;
        private readonly IMapStorageAccess _storageAccess;
        private readonly ISystemStorage _systemStorage;
        private readonly ITemplateLifecycle _templateLifecycle;
        private readonly ITemplateProvider? _templateProvider;

        /// <summary>
        /// Each dependency is null-checked and throws ArgumentNullException. The single
        /// templateContext is kept twice: once as the lifecycle that creates and activates
        /// templates, and once as the provider whose Template is read later.
        /// </summary>
        public HarvestEnableViewModel( IPluginAccessor pluginAccessor, IMapStorageAccess storageAccess, ISystemStorage systemStorage, INavigatorActivator navigationActivator, INoteTakingNavigatorActivator noteTakingNavigatorActivator, ITemplateContext templateContext, IBackupLog backupLog, IApplicationServiceProvider services, ILicenseChecker licenseChecker, IAsyncDispatcher dispatcher, ILogger<HarvestEnableViewModel> logger )
            : base( logger )
        {
            _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
            _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
            _systemStorage = systemStorage ?? throw new ArgumentNullException(nameof(systemStorage));
            _navigationActivator = navigationActivator ?? throw new ArgumentNullException(nameof(navigationActivator));
            _noteTakingNavigatorActivator = noteTakingNavigatorActivator ?? throw new ArgumentNullException(nameof(noteTakingNavigatorActivator));
            _backupLog = backupLog ?? throw new ArgumentNullException(nameof(backupLog));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _licenseChecker = licenseChecker ?? throw new ArgumentNullException(nameof(licenseChecker));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _templateLifecycle = templateContext ?? throw new ArgumentNullException(nameof(templateContext));
            _templateProvider = templateContext;

        }

        /// <summary>
        /// Formats the collection-enabling resource with the collection name the plugin accessor
        /// reports at the time the binding reads it.
        /// </summary>
        public string TitleBar => string.Format(Resource.CollectionEnablingStringFormat, _pluginAccessor.GetDataCollectionName());

        /// <summary>
        /// Once the payload is stored, the payload is present and the licence passed, so
        /// EnableHarvest can rely on it. Success shows the harvest screen and failure shows an
        /// error dialog. Both paths still reach the finally block, which hides this screen.
        /// </summary>
        public override async Task OnAppeared( HarvestEnableMessage message )
        {
            await base.OnAppeared(message).ConfigureAwait(false);
            await ViewContextHub.ChangeViewContextAsync(this, MirusViewContext.Harvest).ConfigureAwait(false);
            _payload = message.Payload;

            if ( _payload is null )
            {
                // The screen is hidden before the error dialog awaits the user, so the dialog is
                // not shown over this screen.
                await this.Close().ConfigureAwait(false);
                _ = await UserNotification.ShowError(Resource.HarvestEnableViewModel_EnableHarvest_Harvest_enabling_payload_was_null_, Resource.HarvestEnableViewModel_HandleHarvestSetupMessage_Error_Enabling_Harvest).ConfigureAwait(false);
                return;
            }

            // The licence may be of either the default scope or the Desktop scope. The checker is
            // given the dialog notification type; when it reports no licence, the screen simply closes.
            LicenseCheck licenseCheck = await _licenseChecker.CheckLicense(Resource.HarvestEnableViewModel_ActiveLicenseRequired, new[] { default(LicenseScope), LicenseScope.Desktop }, NotificationType.User ).ConfigureAwait(false);
            if ( !licenseCheck.IsLicensed )
            {
                await Close().ConfigureAwait(false);
                return;
            }

            try
            {
                await EnableHarvest().ConfigureAwait( continueOnCapturedContext: false );

                HarvestMessage screenChangeMessage = new HarvestMessage();
                await screenChangeMessage.Show().ConfigureAwait( continueOnCapturedContext: false );
            }
            catch ( Exception ex )
            {
                Logger.LogError( ex );
                // Only one level of wrapping is removed, so the dialog shows the inner message of
                // a wrapped failure. The full exception was already logged above.
                if ( ex.InnerException != null )
                    ex = ex.InnerException;

                _ = await UserNotification.ShowError( ex.Message, Resource.HarvestEnableViewModel_HandleHarvestSetupMessage_Error_Enabling_Harvest ).ConfigureAwait( continueOnCapturedContext: false );
            }
            finally
            {
                await Close().ConfigureAwait( continueOnCapturedContext: false );
            }

        }

        /// <summary>
        /// Hides the screen through its message; every exit from OnAppeared goes through here.
        /// </summary>
        private Task Close()
        {
            return Message.TryHide();
        }

        /// <summary>
        /// The steps run in a fixed order, and any step may throw a HarvestException or another
        /// exception up to OnAppeared. The template must exist before StoreHarvestSetup reads its
        /// name. The navigators are created last, once the setup has been saved.
        /// </summary>
        private async Task EnableHarvest()
        {
            DateTime start = DateTime.Now;
            if (_payload is null)
            {
                throw new HarvestException(Resource.HarvestEnableViewModel_EnableHarvest_Harvest_enabling_payload_was_null_);
            }

            using IEnumerator<IHarvestSetup> setupEnumerator = _pluginAccessor.Plugins.HarvestSetupServices.EnabledServiceInterfaces.GetEnumerator();

            // Each enabled harvest setup receives the map storage, the payload and a callback that
            // forwards its status text to DisplayMessage. The setups run one at a time, in
            // enumeration order.
            while ( setupEnumerator.MoveNext() )
            {
                IHarvestSetup setup = setupEnumerator.Current;
                await setup.ConfigureHarvest( _storageAccess.Storage, _payload, message => DisplayMessage = message ).ConfigureAwait(false);
            }

            DateTime now = DateTime.Now;
            TimeSpan timeSpan = now - start;
            Logger.LogDebug("Setups configured: {Elapsed} ms", timeSpan.TotalMilliseconds);
            // Resetting start after each log makes every logged figure cover one phase only. For
            // example, if the setups finish 120 ms after start, "Template loaded" counts from that
            // point, not from 0.
            start = now;

            // This branch follows the navigation order of the navigation plugin services. The
            // collection-mode check below uses the payload's order instead.
            switch ( _pluginAccessor.Plugins.NavigationServices.NavigationOrder )
            {
                case NavigationOrder.NoteTaking:
                {
                    break;
                }

                case NavigationOrder.Harvest:
                {
                    if ( _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface is null )
                    {
                        throw new HarvestException(Resource.HarvestEnableViewModel_EnableHarvest_A_GrainGage_has_not_been_enabled_);
                    }

                    // Diagnostics on the active collector are switched off before the data storers
                    // are pointed at the map folder.
                    await _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface.DisableDiagnostics().ConfigureAwait( continueOnCapturedContext: false );
                    MapInfo mapInfo = await _storageAccess.CachedStorage.GetMapInfo().ConfigureAwait( continueOnCapturedContext: false );
                    string mapName = mapInfo.Name;
                    // The per-map folder is the Maps special path joined with the map name, and
                    // each storer gets a subfolder named after its plugin. With a map named
                    // "North" and a plugin "CsvStore", for example, the storer writes under
                    // Maps/North/CsvStore.
                    DirectoryPath directoryPath = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Maps).Combine(mapName);
                    // This enumerator is disposed by hand in the finally block, which still runs
                    // when the break below leaves the switch.
                    IEnumerator<IPluginService<IDataStorer>> enumerator = _pluginAccessor.Plugins.DataStorerServices.EnabledServices.GetEnumerator();
                    try
                    {
                        while ( enumerator.MoveNext() )
                        {
                            IPluginService<IDataStorer> current = enumerator.Current;
                            string path = Path.Combine((string) directoryPath, current.Plugin.Name);
                            if ( !Directory.Exists( path ) )
                            {
                                // The folder is created only if it is missing, so enabling the
                                // same map again reuses the existing folders.
                                Directory.CreateDirectory( path );
                            }

                            current.ServiceInterface.SetDataPath( path );
                            current.ServiceInterface.SetMapSettingStore( _storageAccess.Storage );
                        }

                        break;
                    }
                    finally
                    {
                        enumerator.Dispose();
                    }
                }

                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            if ( _payload.NavigationOrder == NavigationOrder.Harvest )
            {
                // The collection mode from the payload is pushed to the active collector only for
                // harvest navigation.
                _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface.CollectionMode = _payload.CollectionMode;
            }

            DisplayMessage = Resource.HarvestEnableViewModel_EnableHarvest_Loading_template___;

            // The template is created and made active before the collection script runs and before
            // its name is stored.
            await LoadTemplate().ConfigureAwait( false );

            now = DateTime.Now;
            timeSpan = now - start;
            Logger.LogDebug("Template loaded: {Elapsed} ms", timeSpan.TotalMilliseconds);
            start = now;

            if ( _pluginAccessor.Plugins.NavigationServices.NavigationOrder == NavigationOrder.Harvest )
            {
                DisplayMessage = Resource.Running_Setup_Script;
                // Runs the collector and device setup only when the plugin navigation order is
                // Harvest; for note taking no timing is logged for this phase.
                await SetupCollection().ConfigureAwait( false );

                now = DateTime.Now;
                timeSpan = now - start;
                Logger.LogDebug("Collection script ran: {Elapsed} ms", timeSpan.TotalMilliseconds);
                start = now;
            }

            DisplayMessage = Resource.HarvestEnableViewModel_EnableHarvest_Storing_setup_information___;
            await StoreHarvestSetup().ConfigureAwait( continueOnCapturedContext: false );

            now = DateTime.Now;
            timeSpan = now - start;
            Logger.LogDebug("Setup data saved: {Elapsed} ms", timeSpan.TotalMilliseconds);
            start = now;

            DisplayMessage = string.Format(Resource.CollectionEnablingStringFormat, _pluginAccessor.GetDataCollectionName());

            // The navigators are activated only after the setup has been saved. A failure in any
            // earlier step leaves them inactive.
            await InitializeHarvestManager().ConfigureAwait(false);

            now = DateTime.Now;
            timeSpan = now - start;
            Logger.LogDebug("Initialized Harvest: {Elapsed} ms", timeSpan.TotalMilliseconds);
            DisplayMessage = Resource.HarvestEnableViewModel_EnableHarvest_Loading_harvest_view___;

            Logger.LogInformation(
                "Entering Harvest. Navigation: {NavigationOrder} Collection Mode: {CollectionMode} Resuming: {IsResume}",
                _payload.NavigationOrder, _payload.CollectionMode, _payload.IsResume);
        }

        /// <summary>
        /// Builds a navigator from the payload's provider and data, within the current map context,
        /// and activates it. For note taking, a note-taking navigator using the dispatcher is
        /// activated as well. The backup log header is then derived from the active template. If no
        /// template is active, the reserved note-taking or harvest template from cached storage is
        /// used instead.
        /// </summary>
        private async Task InitializeHarvestManager()
        {
            INavigator navigator = await _payload.NavigationServiceProvider.CreateNavigator( _payload.NavigationData, _storageAccess.MapContext, _services ).ConfigureAwait( false );
            await _navigationActivator.ActivateNavigator( _payload.NavigationServiceProvider, _payload.NavigationData, navigator ).ConfigureAwait( false );

            if ( _payload.NavigationOrder == NavigationOrder.NoteTaking )
            {
                NoteTakingNavigator noteTakingNavigator = new NoteTakingNavigator(_dispatcher);
                await _noteTakingNavigatorActivator.ActivateNavigator( noteTakingNavigator ).ConfigureAwait( continueOnCapturedContext: false );
            }

            Template template;
            if ( _templateProvider?.Template != null )
            {
                template = _templateProvider.Template;
            }
            else
            {
                template = _payload.NavigationOrder == NavigationOrder.NoteTaking
                    ? await _storageAccess.CachedStorage.GetTemplate(ReservedTemplates.NoteTaking).ConfigureAwait(false)
                    : await _storageAccess.CachedStorage.GetTemplate(ReservedTemplates.Harvest).ConfigureAwait(false);
            }
            
            // A grain gage column set is added only when the payload's collector is an
            // IHMGrainGage. Cycle data columns are added only in strip collection mode.
            IList<string> columns = BackupLog.GetHeaderColumnsFromTemplate(
                template: template,
                grainGageConnected : _payload.PlotCollector is IHMGrainGage,
                hasCycleData: _payload.CollectionMode == CollectionMode.Strip );

            // An empty or null column list leaves the backup log header unwritten.
            if (columns is { Count: > 0 })
            {
                _backupLog.WriteHeader(columns);
            }
        }

        /// <summary>
        /// The toolkit generates a DisplayMessage property from this field that raises change
        /// notifications; the progress text flows through it.
        /// </summary>
        [ObservableProperty]
        private string _displayMessage;

        /// <summary>
        /// Set in OnAppeared; every method below reads it without a null check.
        /// </summary>
        private HarvestSetupPayload _payload;

        /// <summary>
        /// Creates the template from the payload's order, data sources and custom traits, and makes
        /// it active. It then records today's repetitive id for every repetitive trait.
        /// </summary>
        private async Task LoadTemplate()
        {
            // Custom traits are passed only when they are enabled; otherwise the request gets an
            // empty collection.
            CreateTemplateRequest request = new CreateTemplateRequest(_payload.NavigationOrder, _payload.DataSources, _payload.CustomTraitsEnabled ? _payload.CustomTraits : []);
            request.IsRepetitiveData = _payload.IsRepetitiveData;

            Template template = await _templateLifecycle.CreateTemplate(request).ConfigureAwait(false);

            // The flag is read back from the request after CreateTemplate, so any value the
            // lifecycle set on the request reaches the payload.
            _payload.IsRepetitiveData = request.IsRepetitiveData;
            await _templateLifecycle.SetActiveTemplate(template).ConfigureAwait(false);

            RepetitiveId repetitiveId = RepetitiveId.Today;
            IEnumerable<Trait> repetitiveTraits = template.AllTraits.Where(t => t.Repetitive);
            foreach ( Trait trait in repetitiveTraits )
            {
                try
                {
                    // The setting key is the trait name plus a fixed suffix. A trait named
                    // "Moisture", for example, is stored under "Moisture__Spatial__RepId".
                    await _storageAccess.Storage.SaveSetting($"{trait.Name}__Spatial__RepId", repetitiveId.ToString()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failure is logged and skipped, so one trait's setting error neither stops
                    // the others nor aborts enabling.
                    Logger.LogError(ex, "Failed to save repetitive trait setting for {TraitName}", trait.Name);
                }
            }
        }

        private async Task SetupCollection()
        {
            IPlotCollector? plotCollector = _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface;

            // Without an active collector there is nothing to set up. A collector that is not
            // scripted has no script runner.
            if ( plotCollector is null )
            {
                return;
            }

            // The cast yields a runner only for collectors that implement IScriptedDevice.
            IDeviceScriptRunner? runner = ( plotCollector as IScriptedDevice )?.ScriptRunner;

            // A collector that claims script support must have a runner holding a CollectionSetup
            // script. Otherwise enabling stops here, before the collector is set up.
            if ( plotCollector.SupportsScripts &&
                 ( runner is null || !runner.HasDeviceScript( DeviceScriptType.CollectionSetup ) ) )
            {
                throw new HarvestException(Resource.HarvestEnableViewModel_RunCollectionSetupScript_The_GrainGage_s_does_not_have_a_setup_script_);
            }

            await plotCollector.SetupForCollect().ConfigureAwait( continueOnCapturedContext: false );

            // plot collector setup may worked on the services, only setup those that haven't
            foreach ( ICollectionAware collectionAware in _pluginAccessor.Plugins.CollectionAwareServices
                         .EnabledServiceInterfaces )
            {
                // When AttachedDevices is null, every enabled collection-aware service gets its
                // own setup call.
                if ( plotCollector.AttachedDevices is null ||
                     !plotCollector.AttachedDevices.Contains( collectionAware ) )
                {
                    await collectionAware.SetupForCollect().ConfigureAwait( continueOnCapturedContext: false );
                }
            }
        }

        /// <summary>
        /// Records the executed navigation, the current template name and either the note-taking
        /// collection order or the harvest collection mode in one map-storage transaction.
        /// Afterwards it records the current map in system storage.
        /// </summary>
        private async Task StoreHarvestSetup()
        {
            // Serialization may return null, and the executed navigation record is built with
            // whatever it returns, stamped with the current local time.
            string? navigationJson = _payload.NavigationData.Serialize();
            ExecutedNavigationData executedNavigationData = new ExecutedNavigationData(
                _payload.NavigationServiceProvider.Name, _payload.NavigationOrder, DateTime.Now, navigationJson );

            await _storageAccess.Storage.DoInTransaction( async _ =>
            {
                await _storageAccess.Storage.AddOrUpdateExecutedNavigations( executedNavigationData ).ConfigureAwait( false );
                // The name comes from the template provider. In EnableHarvest this runs after
                // LoadTemplate has called SetActiveTemplate.
                await _storageAccess.Storage.SetCurrentTemplateName( _templateProvider.Template.Name ).ConfigureAwait( false );

                // The branch follows the plugin navigation order. Any other value throws inside
                // the transaction lambda and propagates out of the DoInTransaction call.
                switch ( _pluginAccessor.Plugins.NavigationServices.NavigationOrder )
                {
                    case NavigationOrder.NoteTaking:
                    {
                        await _storageAccess.Storage.SaveSetting(ReservedSettings.CollectionOrder, _payload.NoteTakingCollectionOrder.ToString()).ConfigureAwait(false);
                        break;
                    }

                    case NavigationOrder.Harvest:
                    {
                        await _storageAccess.Storage.SetCurrentCollectionMode( _payload.CollectionMode ).ConfigureAwait( false );
                        break;
                    }
                    default:
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                }
            } ).ConfigureAwait( false );

            // This call is outside the transaction. The sub-map identifier is passed as null when
            // the map context has no sub-map.
            await _systemStorage.SetCurrentMap(_storageAccess.MapContext.Identifier, _storageAccess.MapContext.SubMapContext?.Identifier).ConfigureAwait(false);
        }
    }
}
