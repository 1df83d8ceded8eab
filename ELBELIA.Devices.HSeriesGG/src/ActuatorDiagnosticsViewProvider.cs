/*
 * Supplies the actuator page of the diagnostics views. It reports a fixed display name, icon and
 * sort order to its DiagnosticViewProvider base. On CreateView it builds an ActuatorControlsView
 * through the view factory and binds it to a new ActuatorControlsViewModel fed with the plot
 * collector, the actuator set and the logger factory. The view model locator is passed only to the
 * base class.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HSeriesGG.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG
{
    public class ActuatorDiagnosticsViewProvider : DiagnosticViewProvider
    {
        private readonly IEnumerable<IActuator> _actuators;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IPlotCollector _plotCollector;
        private readonly IViewFactory _viewFactory;

        public ActuatorDiagnosticsViewProvider(
            IPlotCollector plotCollector,
            IEnumerable<IActuator> actuators,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            // Null arguments fail here, even though the same view factory and logger factory were
            // already handed to the base constructor.
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
            _actuators = actuators ?? throw new ArgumentNullException(nameof(actuators));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public override string DisplayName => Resource.DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators;

        public override ButtonIcons Icon => ButtonIcons.ActuatorIcon;

        public override bool IsAdvancedEnabled { get; set; }

        public override int SortOrder => 9;

        protected override IView CreateView()
        {
            var view = _viewFactory.CreateView<ActuatorControlsView>();
            // Each call builds a new view model. Its constructor hooks collector and actuator
            // events, and only its Dispose releases them.
            var viewModel = new ActuatorControlsViewModel(_plotCollector, _actuators, _loggerFactory);
            view.BindViewModel(viewModel);
            return view;
        }
    }
}
