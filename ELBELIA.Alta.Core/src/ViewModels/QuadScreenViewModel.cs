/*
 * Drives a four-pane screen in which each quadrant shows one quad view taken from the enabled
 * provider plugins. OnAppearing gathers and sorts those views, and OnAppeared restores the saved
 * layout through LoadQuadSetup and the SetQuadN methods. The SelectedQuadN setters instead queue
 * requests on a data channel, whose handler calls SetQuadContent later. Single-instance views are
 * cached in _controlDictionary and moved out of any other quadrant, and at most two quadrants keep
 * the "Map" view. Any change to the layout properties feeds a throttled stream that saves the
 * layout to settings, keyed by the current navigation order.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Views;
using DorneBex.Core;
using DorneBex.Core.Serialization;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using System.IO;
using ToastNotification = DorneBex.Mvvm.Notification.ToastNotification;

namespace ELBELIA.Alta.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public sealed partial class QuadScreenViewModel : ScreenViewModel<QuadScreenMessage>, Plugins.IQuadViewHost<QuadViewViewModel>, IScreenChangeMessageDefaultProvider
    {
        /// <summary>
        /// Quad views collected in OnAppearing, exposed as AvailableQuadViews and searched by name
        /// or equality whenever a quadrant's mode is chosen.
        /// </summary>
        private readonly ObservableCollection<QuadViewViewModel> _availableQuadViews = new ObservableCollection<QuadViewViewModel>();
        private readonly IAsyncDispatcher _dispatcher;
        private readonly IViewModelLocator _locator;
        private readonly Plugins.IPluginAccessor _pluginAccessor;
        private readonly ISettings _settings;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Holds views only for single-instance quad views, so moving such a view to another
        /// quadrant reuses the one instance instead of creating a new one.
        /// </summary>
        private readonly ConcurrentDictionary<QuadViewViewModel, IView> _controlDictionary
            = new ConcurrentDictionary<QuadViewViewModel, IView>();
        /// <summary>
        /// Carries requests from the SelectedQuadN setters; the handler given in the constructor
        /// runs SetQuadContent for each request after the setter has returned.
        /// </summary>
        private readonly DataChannel<QuadViewRequest> _quadViewRequestChannel;

        private readonly IViewFactory _viewFactory;
        private IView _quad1Content;

        /// <summary>
        /// The attributes generate the Quad1Height property and the Quad1HeightObservable stream
        /// merged in SetupQuadStateObservables; the same holds for each attributed field below.
        /// </summary>
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad1Height;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad1Width;
        private IView _quad2Content;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad2Height;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad2Width;
        private IView _quad3Content;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad3Height;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad3Width;
        private IView _quad4Content;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad4Height;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quad4Width;
        /// <summary>
        /// The outer row and column sizes are saved and restored together with the per-quadrant
        /// sizes.
        /// </summary>
        [ReactiveProperty, ObservableProperty]
        private GridLength _quadBottomHeight;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quadLeftWidth;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quadRightWidth;
        [ReactiveProperty, ObservableProperty]
        private GridLength _quadTopHeight;
        /// <summary>
        /// The SetQuadN methods write these fields directly so that no second request is queued on
        /// the channel.
        /// </summary>
        private QuadViewViewModel _selectedQuad1;

        private QuadViewViewModel _selectedQuad2;

        private QuadViewViewModel _selectedQuad3;

        private QuadViewViewModel _selectedQuad4;

        /// <summary>
        /// Flipped by the "ToggleQuadSidebarVisibility" notification and restored from
        /// QuadSetup.SidebarVisible.
        /// </summary>
        [ReactiveProperty, ObservableProperty]
        private bool _showSidebars;

        /// <summary>
        /// Indexed 0 to 3 by quadrant, it records which quad view each quadrant shows. SetQuadView
        /// writes it before creating the view, so the Map count and RemoveExisting already see the
        /// new assignment.
        /// </summary>
        private readonly QuadViewViewModel[] _modeToQuadrant = new QuadViewViewModel[4];

        /// <summary>
        /// One star unit, so every row and column shares space equally until a layout is loaded.
        /// </summary>
        private static readonly GridLength DefaultGridSize = new GridLength(1, GridUnitType.Star);

        public QuadScreenViewModel(IViewFactory viewFactory,
            IViewModelLocator locator,
            Plugins.IPluginAccessor pluginAccessor,
            ISettings settings,
            IAsyncDispatcher dispatcher,
            ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            // All dependencies except the logger factory are required, and a null one fails
            // construction at once.
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _locator = locator ?? throw new ArgumentNullException(nameof(locator));
            _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _loggerFactory = loggerFactory;

            // Equal star sizes keep the grid usable during the time between construction and
            // RestoreQuadState.
            Quad1Height = DefaultGridSize;
            Quad1Width = DefaultGridSize;
            Quad2Height = DefaultGridSize;
            Quad2Width = DefaultGridSize;
            Quad3Height = DefaultGridSize;
            Quad3Width = DefaultGridSize;
            Quad4Height = DefaultGridSize;
            Quad4Width = DefaultGridSize;
            QuadLeftWidth = DefaultGridSize;
            QuadTopHeight = DefaultGridSize;
            QuadRightWidth = DefaultGridSize;
            QuadBottomHeight = DefaultGridSize;

            // The registration is removed in Dispose; until then, every NotificationMessage is
            // passed to HandleNotifications.
            WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage>(this, HandleNotifications);
            // The handler ignores its second argument and takes the quadrant index from the
            // request itself.
            _quadViewRequestChannel = DataChannel.CreateUnbounded<QuadViewRequest>((r, _) => SetQuadContent(r.ViewModel, r.Index));
        }

        [ReactiveProperty]
        public QuadViewViewModel SelectedQuad1
        {
            get => _selectedQuad1;
            set
            {
                // SetProperty returns true only when the value changes, so assigning the current
                // view again queues nothing.
                if (SetProperty(ref _selectedQuad1, value))
                    QueueQuadRequest(value, 0);
            }
        }

        [ReactiveProperty]
        public QuadViewViewModel SelectedQuad2
        {
            get => _selectedQuad2;
            set
            {
                if (SetProperty(ref _selectedQuad2, value))
                    QueueQuadRequest(value, 1);
            }
        }

        [ReactiveProperty]
        public QuadViewViewModel SelectedQuad3
        {
            get => _selectedQuad3;
            set
            {
                if (SetProperty(ref _selectedQuad3, value))
                    QueueQuadRequest(value, 2);
            }
        }

        [ReactiveProperty]
        public QuadViewViewModel SelectedQuad4
        {
            get => _selectedQuad4;
            set
            {
                if (SetProperty(ref _selectedQuad4, value))
                    QueueQuadRequest(value, 3);
            }
        }

        /// <summary>
        ///     Gets the view bound to the first quadrant.
        /// </summary>
        [ReactiveProperty]
        public IView Quad1Content
        {
            get => _quad1Content;
            private set => SetProperty(ref _quad1Content, value);
        }

        /// <summary>
        ///     Gets the view bound to the second quadrant.
        /// </summary>
        [ReactiveProperty]
        public IView Quad2Content
        {
            get => _quad2Content;
            private set => SetProperty(ref _quad2Content, value);
        }

        /// <summary>
        ///     Gets the view bound to the third quadrant.
        /// </summary>
        [ReactiveProperty]
        public IView Quad3Content
        {
            get => _quad3Content;
            private set => SetProperty(ref _quad3Content, value);
        }

        /// <summary>
        ///     Gets the view bound to the fourth quadrant.
        /// </summary>
        [ReactiveProperty]
        public IView Quad4Content
        {
            get => _quad4Content;
            private set => SetProperty(ref _quad4Content, value);
        }

        /// <summary>
        /// Returns the view models as the plugin interface, so callers can pick one for the public
        /// SetQuadContent overload.
        /// </summary>
        public IEnumerable<Plugins.IQuadView> AvailableQuadViews => _availableQuadViews;

        /// <summary>
        ///     Sets the view to display in the specified quadrant.
        /// </summary>
        /// <param name="name">The name of the view.</param>
        /// <param name="quadIndex">Valid values are 0 through 3 inclusive.</param>
        public async Task<bool> SetQuadContent(string name, int quadIndex)
        {
            if (_availableQuadViews is null)
                return false;

            // string.Equals is ordinal and case-sensitive, so "map" does not match "Map".
            var quadView = _availableQuadViews.FirstOrDefault(view => view.Name.Equals(name));

            if (quadView is not null && quadView.Name.Equals(name))
            {
                // quadView is typed QuadViewViewModel, so this call resolves to the private
                // overload that does the work, not back to this method.
                await SetQuadContent(quadView, quadIndex);
                return true;
            }

            // When no view has that name, nothing changes and false is returned.
            return quadView is not null;
        }


        /// <summary>
        ///     Sets the view to display in the specified quadrant.
        /// </summary>
        /// <param name="quadView">The quad view to be set.</param>
        /// <param name="quadIndex">Valid values are 0 through 3 inclusive.</param>
        public async Task<bool> SetQuadContent(Plugins.IQuadView quadView, int quadIndex)
        {
            if (_availableQuadViews is null)
                return false;

            // The match relies on how QuadViewViewModel defines Equals against a plugin IQuadView.
            var matchedQuadView = _availableQuadViews.FirstOrDefault(v => v.Equals(quadView));

            if (matchedQuadView is not null && matchedQuadView.Equals(quadView))
            {
                // The matched view model, not the caller's argument, is placed, so the instance
                // stored in the quadrant always comes from the available list.
                await SetQuadContent(matchedQuadView, quadIndex);
                return true;
            }

            return matchedQuadView is not null;
        }


        public IScreenChangeMessage ?CreateScreenMessage()
        {
            // Captures the current navigation order and the active plot collector interface;
            // OnAppearing later uses the message's HarvestConfiguration to filter quad views.
            return new QuadScreenMessage(new Plugins.HarvestConfiguration(_pluginAccessor.Plugins.NavigationServices.NavigationOrder,
                _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface));
        }

        /// <summary>
        /// Raised by RestoreQuadState once a restored layout has been applied.
        /// </summary>
        public event EventHandler ?QuadSizingUpdated;

        public override async Task OnAppearing(QuadScreenMessage message)
        {
            await base.OnAppearing(message);

            // With no enabled providers, no quad views are added, but the save observables are
            // still set up.
            var quadViewProviders = _pluginAccessor.Plugins.QuadViewProviderServices.EnabledServiceInterfaces;
            if (quadViewProviders is not null)
            {
                // Providers are awaited in turn. Each one's views are kept only if they support
                // the incoming harvest configuration, and each kept view is wrapped in a new
                // QuadViewViewModel.
                var availableQuadViews = await quadViewProviders.ToAsyncEnumerable()
                    .SelectManyAwait(async provider =>
                    {
                        var quadViews = await provider.GetQuadViews();
                        return quadViews.Where(quadView => quadView.SupportsConfiguration(message.HarvestConfiguration))
                            .ToAsyncEnumerable()
                            .Select(quadView => new QuadViewViewModel(quadView));
                    }).ToListAsync();

                // Two views with sort orders compare by Order, so 2 comes before 5. An ordered
                // view with Order 0 or less comes before an unordered one. An unordered view comes
                // before one ordered at int.MaxValue. Other mixed or unordered pairs fall back to
                // an ordinal name comparison, so Order 7 against an unordered view is ordered by
                // name.
                availableQuadViews.Sort((quad1, quad2) =>
                {
                    var order1 = quad1.QuadView as Plugins.ISortOrder;
                    var order2 = quad2.QuadView as Plugins.ISortOrder;

                    return order1 switch
                    {
                        not null when order2 is not null => order1.Order.CompareTo(order2.Order),
                        { Order: <= 0 } => -1,
                        _ when order2 is { Order: <= 0 } => 1,
                        _ when order2?.Order is int.MaxValue => -1,
                        _ => string.Compare(quad1.Name, quad2.Name, StringComparison.Ordinal)
                    };
                });



                // The bound collection is changed through the dispatcher rather than on whatever
                // thread the provider awaits resumed on.
                await _dispatcher.InvokeAsync(() =>
                {
                    _availableQuadViews.AddRange(availableQuadViews);
                    return Task.CompletedTask;
                });
            }

            // The observables exist before OnAppeared restores the layout, so the restore itself
            // counts as a change and the layout is saved again two seconds later.
            SetupQuadStateObservables();
        }

        public override async Task OnAppeared(QuadScreenMessage message)
        {
            await base.OnAppeared(message);
            // Name lookups during the restore depend on OnAppearing having already filled the
            // available views.
            await RestoreQuadState();
        }

        /// <summary>
        ///     Sets the view to display in Quad 1 and notifies that <see cref="SelectedQuad1" /> has been changed.
        /// </summary>
        /// <remarks>
        ///     <paramref name="view" /> is not bound directly as <see cref="SelectedQuad1" /> so that it can return after the
        ///     content is set.
        ///     Avoiding binding the content in its initial state prevents users from saving quad layouts with unset contents.
        /// </remarks>
        /// <param name="view">The view to set.</param>
        public async Task SetQuad1(QuadViewViewModel view)
        {
            // Reselecting the current view does nothing, which also stops RemoveExisting from
            // clearing a quadrant that already holds the view.
            if (SelectedQuad1 == view)
                return;

            // The content is awaited first. The backing field is then written directly, bypassing
            // the setter so that the channel does not repeat the work, and the change is announced
            // by hand.
            await SetQuadContent(view, 0);
            _selectedQuad1 = view;
            OnPropertyChanged(nameof(SelectedQuad1));
        }


        /// <summary>
        ///     Sets the view to display in Quad 2 and notifies that <see cref="SelectedQuad2" /> has been changed.
        /// </summary>
        /// <remarks>
        ///     <paramref name="view" /> is not bound directly as <see cref="SelectedQuad2" /> so that it can return after the
        ///     content is set.
        ///     Avoiding binding the content in its initial state prevents users from saving quad layouts with unset contents.
        /// </remarks>
        /// <param name="view">The view to set.</param>
        public async Task SetQuad2(QuadViewViewModel view)
        {
            // Same steps as SetQuad1, for quadrant index 1.
            if (SelectedQuad2 == view)
                return;

            await SetQuadContent(view, 1);
            _selectedQuad2 = view;
            OnPropertyChanged(nameof(SelectedQuad2));
        }

        /// <summary>
        ///     Sets the view to display in Quad 3 and notifies that <see cref="SelectedQuad3" /> has been changed.
        /// </summary>
        /// <remarks>
        ///     <paramref name="view" /> is not bound directly as <see cref="SelectedQuad3" /> so that it can return after the
        ///     content is set.
        ///     Avoiding binding the content in its initial state prevents users from saving quad layouts with unset contents.
        /// </remarks>
        /// <param name="view">The view to set.</param>
        public async Task SetQuad3(QuadViewViewModel view)
        {
            // Same steps as SetQuad1, for quadrant index 2.
            if (SelectedQuad3 == view)
                return;

            await SetQuadContent(view, 2);
            _selectedQuad3 = view;
            OnPropertyChanged(nameof(SelectedQuad3));
        }
        /// <summary>
        ///     Sets the view to display in Quad 4 and notifies that <see cref="SelectedQuad4" /> has been changed.
        /// </summary>
        /// <remarks>
        ///     <paramref name="view" /> is not bound directly as <see cref="SelectedQuad4" /> so that it can return after the
        ///     content is set.
        ///     Avoiding binding the content in its initial state prevents users from saving quad layouts with unset contents.
        /// </remarks>
        /// <param name="view">The view to set.</param>
        public async Task SetQuad4(QuadViewViewModel view)
        {
            // Same steps as SetQuad1, for quadrant index 3.
            if (SelectedQuad4 == view)
                return;

            await SetQuadContent(view, 3);
            _selectedQuad4 = view;
            OnPropertyChanged(nameof(SelectedQuad4));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Only the managed path below releases the messenger registration, the channel, the
            // view cache and the view models.
            if (!disposing)
                return;

            // Unregistering first stops sidebar toggles from arriving while the rest is torn down.
            WeakReferenceMessenger.Default.Unregister<NotificationMessage>(this);
            _quadViewRequestChannel.Dispose();
            _controlDictionary.Clear();
            _availableQuadViews.ForEach(quadView => quadView.Dispose());
        }

        private Plugins.QuadSetup GetDefaultQuadSetup()
        {
            // Only the NoteTaking and Harvest orders have a layout, and any other order throws.
            // Lengths not set here keep QuadSetup's own defaults and pass through
            // GridLengthHelper.GetGridLength like saved values do.
            return _pluginAccessor.Plugins.NavigationServices.NavigationOrder switch
            {
                Navigation.NavigationOrder.NoteTaking => new Plugins.QuadSetup
                {
                    Quad1Mode = "Map",
                    Quad2Mode = "List",
                    Quad3Mode = "Map",
                    Quad4Mode = "Notes",
                    QuadLeftWidth = "*",
                    QuadRightWidth = "*",
                    Quad1Height = "*",
                    Quad2Height = "*",
                    Quad3Height = "*",
                    Quad4Height = "*",
                    SidebarVisible = true,
                },
                Navigation.NavigationOrder.Harvest => new Plugins.QuadSetup
                {
                    Quad1Mode = "Graph",
                    Quad2Mode = "List",
                    Quad3Mode = "GraphInfo",
                    Quad4Mode = "Map",
                    QuadLeftWidth = "*",
                    QuadRightWidth = "*",
                    Quad1Height = "*",
                    Quad2Height = "*",
                    Quad3Height = "*",
                    Quad4Height = "*",
                    SidebarVisible = false,
                },
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private async Task<IView?> GetOrCreateView(QuadViewViewModel value)
        {
            // A null quad view yields a null view, which leaves its quadrant empty.
            if (value is null)
                return null;

            // A hit occurs only for single-instance views, because only those are ever stored.
            if (_controlDictionary.TryGetValue(value, out var view) && view is not null)
                return view;

            // Non-single-instance views get a fresh view on every placement.
            view = await value.CreateView(_viewFactory, _locator, _loggerFactory);

            if (value?.IsSingleInstance ?? false)
            {
                //If it is a single instance, update the dictionary to hold a reference to this view
                _controlDictionary.AddOrUpdate(
                    value,
                    _ => view,
                    (_, _) => view
                );
            }

            return view;
        }

        private QuadViewViewModel? GetQuadProvider(string providerName)
        {
            // Returns null when no view has that name, including when the name is null, so
            // LoadQuadSetup can fall back to the default mode.
            return _availableQuadViews.FirstOrDefault(provider => provider.Name.Equals(providerName));
        }

        private void HandleNotifications(object recipient, NotificationMessage message)
        {
            // Any other notification assigns the current value again, which the generated setter
            // treats as no change.
            ShowSidebars = message.Notification switch
            {
                "ToggleQuadSidebarVisibility" => !ShowSidebars,
                _ => ShowSidebars
            };
        }

        private async Task LoadQuadSetup(Plugins.QuadSetup quadSetup, bool isDefault)
        {
            var quadViewProviders = _pluginAccessor.Plugins.QuadViewProviderServices.EnabledServiceInterfaces;
            // Providers can inspect or adjust the setup before it is applied; isDefault tells them
            // whether it is a fallback rather than a saved layout.
            quadViewProviders?.ForEach(provider => provider.OnPreviewLoadQuadSetup(quadSetup, isDefault));
            // Each saved mode that names no available view falls back to the default for the
            // current navigation order. For example, a saved Harvest Quad2Mode with no matching
            // view becomes "List".
            var defaults = GetDefaultQuadSetup();

            // The quadrants are filled in order and awaited one by one, because moving
            // single-instance views and limiting Map views both depend on what the earlier
            // quadrants already hold.
            await SetQuad1(GetQuadProvider(quadSetup.Quad1Mode) ?? GetQuadProvider(defaults.Quad1Mode));
            await SetQuad2(GetQuadProvider(quadSetup.Quad2Mode) ?? GetQuadProvider(defaults.Quad2Mode));
            await SetQuad3(GetQuadProvider(quadSetup.Quad3Mode) ?? GetQuadProvider(defaults.Quad3Mode));
            await SetQuad4(GetQuadProvider(quadSetup.Quad4Mode) ?? GetQuadProvider(defaults.Quad4Mode));

            // Sizes always come from the given setup, even when a mode fell back to its default.
            QuadLeftWidth = GridLengthHelper.GetGridLength(quadSetup.QuadLeftWidth);
            QuadRightWidth = GridLengthHelper.GetGridLength(quadSetup.QuadRightWidth);
            Quad1Height = GridLengthHelper.GetGridLength(quadSetup.Quad1Height);
            Quad2Height = GridLengthHelper.GetGridLength(quadSetup.Quad2Height);
            Quad3Height = GridLengthHelper.GetGridLength(quadSetup.Quad3Height);
            Quad4Height = GridLengthHelper.GetGridLength(quadSetup.Quad4Height);
            QuadTopHeight = GridLengthHelper.GetGridLength(quadSetup.QuadTopHeight);
            QuadBottomHeight = GridLengthHelper.GetGridLength(quadSetup.QuadBottomHeight);
            Quad1Width = GridLengthHelper.GetGridLength(quadSetup.Quad1Width);
            Quad2Width = GridLengthHelper.GetGridLength(quadSetup.Quad2Width);
            Quad3Width = GridLengthHelper.GetGridLength(quadSetup.Quad3Width);
            Quad4Width = GridLengthHelper.GetGridLength(quadSetup.Quad4Width);

            ShowSidebars = quadSetup.SidebarVisible;
        }

        private void QueueQuadRequest(QuadViewViewModel viewModel, int index)
        {
            // Returns at once; the quadrant changes later, when the channel handler processes the
            // request.
            _quadViewRequestChannel.TryWrite(new QuadViewRequest(viewModel, index));
        }

        private void RaiseQuadSizingUpdated()
        {
            QuadSizingUpdated?.Invoke(this, EventArgs.Empty);
        }

        private Task RemoveExisting(QuadViewViewModel mode)
        {
            // Each pair is made nullable so that FirstOrDefault yields null when no quadrant
            // matches, which becomes -1. A plain tuple would default to index 0 and wrongly clear
            // the first quadrant.
            return RemoveExisting(_modeToQuadrant
                .Select((modeToQuad, index) => ((QuadViewViewModel ModeToQuad, int Index)?)(modeToQuad, index))
                .FirstOrDefault(pair => pair?.ModeToQuad == mode)?.Index ?? -1);
        }

        private async Task RemoveExisting(int existingIndex)
        {
            // -1 and any other value outside 0 to 3 match no case, so nothing is cleared.
            switch (existingIndex)
            {
                case 0:
                    await SetQuad1(null);
                    break;
                case 1:
                    await SetQuad2(null);
                    break;
                case 2:
                    await SetQuad3(null);
                    break;
                case 3:
                    await SetQuad4(null);
                    break;
            }

            if (existingIndex > 0)
                _modeToQuadrant[existingIndex] = null;
        }

        private async Task RestoreQuadState()
        {
            // Each navigation order keeps its own serialized layout; any other order throws.
            var quadState = _pluginAccessor.Plugins.NavigationServices.NavigationOrder switch
            {
                Navigation.NavigationOrder.NoteTaking => _settings.NoteTakingQuadSetup,
                Navigation.NavigationOrder.Harvest => _settings.HarvestQuadSetup,
                _ => throw new ArgumentOutOfRangeException()
            };
            bool isDefault = false;

            // With nothing saved, the defaults are loaded and marked as such for the providers.
            if (string.IsNullOrEmpty(quadState))
                await LoadQuadSetup(GetDefaultQuadSetup(), true);
            else
            {
                Plugins.QuadSetup quadSetup;
                try
                {
                    // The stored string is turned into UTF-8 bytes so the XML serializer can read
                    // it from a stream.
                    var serializer = new DorneBex.Core.Serialization.XmlSerializer<Plugins.QuadSetup>();
                    var encoding = new UTF8Encoding();
                    var utf8bytes = encoding.GetBytes(quadState);
                    using var writeStream = new MemoryStream(utf8bytes);
                    quadSetup = serializer.Deserialize(writeStream);
                }
                catch
                {
                    isDefault = true;
                    quadSetup = GetDefaultQuadSetup();
                }

                await LoadQuadSetup(quadSetup, isDefault);
            }

            // Listeners are told once the modes and sizes have been applied.
            RaiseQuadSizingUpdated();
        }

        private void SaveQuadState()
        {
            // Each length is coerced by GridLengthHelper and written in GridLengthConverter's text
            // form, which GetGridLength reads back on restore.
            var converter = new GridLengthConverter();
            var quadSetup = new Plugins.QuadSetup
            {
                Quad1Mode = SelectedQuad1?.Name,
                Quad2Mode = SelectedQuad2?.Name,
                Quad3Mode = SelectedQuad3?.Name,
                Quad4Mode = SelectedQuad4?.Name,

                QuadLeftWidth = converter.ConvertToString(GridLengthHelper.CoerceGridLength(QuadLeftWidth)),
                QuadRightWidth = converter.ConvertToString(GridLengthHelper.CoerceGridLength(QuadRightWidth)),
                QuadBottomHeight = converter.ConvertToString(GridLengthHelper.CoerceGridLength(QuadBottomHeight)),
                QuadTopHeight = converter.ConvertToString(GridLengthHelper.CoerceGridLength(QuadTopHeight)),

                Quad1Height = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad1Height)),
                Quad2Height = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad2Height)),
                Quad3Height = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad3Height)),
                Quad4Height = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad4Height)),

                Quad1Width = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad1Width)),
                Quad2Width = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad2Width)),
                Quad3Width = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad3Width)),
                Quad4Width = converter.ConvertToString(GridLengthHelper.CoerceGridLength(Quad4Width)),

                SidebarVisible = ShowSidebars,
            };

            // The layout is serialized to memory, and the bytes are decoded as UTF-8 into the
            // string kept in settings.
            var serializer = new DorneBex.Core.Serialization.XmlSerializer<Plugins.QuadSetup>();
            var encoding = new UTF8Encoding();
            using var writeStream = new MemoryStream();

            using var writer = new XmlTextWriter(writeStream, System.Text.Encoding.UTF8);
            serializer.Serialize(writer, quadSetup);

            var utf8bytes = writeStream.ToArray();

            string settingString = encoding.GetString(utf8bytes);

            // The navigation order picks the same settings slot that RestoreQuadState reads.
            switch (_pluginAccessor.Plugins.NavigationServices.NavigationOrder)
            {
                case Navigation.NavigationOrder.NoteTaking: 
                    _settings.NoteTakingQuadSetup = settingString;
                    break;
                case Navigation.NavigationOrder.Harvest: 
                    _settings.HarvestQuadSetup = settingString;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // Saving runs on every throttled change, so the settings persist each settled
            // adjustment.
            _settings.Save();
        }

        private async Task SetQuadContent(QuadViewViewModel?mode, int quadIndex)
        {
            // An index outside 0 to 3 is logged, and the quadrant layout stays unchanged.
            if (quadIndex is < 0 or >= 4)
            {
                Logger.LogError("Failed to set quad screen {0} because the index {1} was out of range", mode.Name, quadIndex);
                return;
            }

            // Only one view exists for a single-instance quad view, so it is cleared from any
            // quadrant already showing it before it is placed again.
            if (mode?.IsSingleInstance ?? false)
            {
                await RemoveExisting(mode);
            }

            await SetQuadView(quadIndex, mode);
        }

        private async Task SetQuadView(int quadIndex, QuadViewViewModel? provider)
        {
            // Update the desired quadrant first to allow immediate look-up from view sharing
            _modeToQuadrant[quadIndex] = provider;

            try
            {
                // A null provider gives a null view, and the quadrant is emptied.
                var view = await GetOrCreateView(provider);

                // At most two quadrants keep Map. For example, with Map in quadrants 0 and 2,
                // placing Map in 3 counts 2 other Map quadrants and clears the last one found,
                // quadrant 2.
                if (provider?.Name == "Map")
                {
                    var mapCount = 0;
                    var otherMapIndex = -1;
                    for (var i = 0; i < 4; i++)
                    {
                        if (_modeToQuadrant[i]?.Name == "Map" && i != quadIndex)
                        {
                            mapCount++;
                            otherMapIndex = i;
                        }
                    }

                    if (mapCount >= 2)
                        await RemoveExisting(otherMapIndex);
                }

                // The quadIndex range was already checked by the caller, so the default branch
                // only guards direct calls.
                switch (quadIndex)
                {
                    case 0:
                        Quad1Content = view;
                        break;
                    case 1:
                        Quad2Content = view;
                        break;
                    case 2:
                        Quad3Content = view;
                        break;
                    case 3:
                        Quad4Content = view;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The cast maps the index straight onto SpatialViewLocation, so that enum's values
                // 0 to 3 must follow the quadrant order.
                if (view?.ViewModel is IQuadScreen screen)
                {
                    await _dispatcher.InvokeAsync(() => screen.ChangeSpatialViewLocation((SpatialViewLocation)quadIndex));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                await ToastNotification.ShowError(ex.Message, $"Failed to load quad {provider.Name}");
            }
        }

        private void SetupQuadStateObservables()
        {
            // Each watched property change is reduced to Unit, so the merged stream only signals
            // that something changed.
            var observables = Observable.Merge(
                SelectedQuad1Observable.Select(_ => Unit.Default),
                SelectedQuad2Observable.Select(_ => Unit.Default),
                SelectedQuad3Observable.Select(_ => Unit.Default),
                SelectedQuad4Observable.Select(_ => Unit.Default),
                QuadLeftWidthObservable.Select(_ => Unit.Default),
                QuadRightWidthObservable.Select(_ => Unit.Default),
                Quad1HeightObservable.Select(_ => Unit.Default),
                Quad2HeightObservable.Select(_ => Unit.Default),
                Quad3HeightObservable.Select(_ => Unit.Default),
                Quad4HeightObservable.Select(_ => Unit.Default),
                ShowSidebarsObservable.Select(_ => Unit.Default),
                Quad1WidthObservable.Select(_ => Unit.Default),
                QuadTopHeightObservable.Select(_ => Unit.Default)
            );
            // Throttle saves only after two seconds without any further change, so dragging a
            // splitter produces one save instead of many.
            observables
                .Throttle(TimeSpan.FromSeconds(2), ReactiveSchedulers.ThrottleScheduler)
                .Subscribe(_ => SaveQuadState());
        }

        /// <summary>
        /// Pairs the quad view to show with its zero-based quadrant index as it travels through the
        /// channel.
        /// </summary>
        private record QuadViewRequest(QuadViewViewModel ViewModel, int Index);
    }
}
