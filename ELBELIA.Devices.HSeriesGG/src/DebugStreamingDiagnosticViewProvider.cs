/*
 * Supplies the Debug diagnostic page, shown with the Policy icon at sort position 10. Each
 * CreateView call builds a fresh DebugStreamingDiagnosticViewModel around the one
 * Tpdo4KernelCommand given to the constructor. It binds that view model to a new
 * DebugStreamingDiagnosticView and records it, so that Dispose can dispose every view model this
 * provider created.
 */
using DorneBex.Mvvm;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.HSeriesGG.Views;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;


namespace ELBELIA.Devices.HSeriesGG
{
    public class DebugStreamingDiagnosticViewProvider : DiagnosticViewProvider
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly Tpdo4KernelCommand _module;
        private readonly IViewFactory _viewFactory;
        /// <summary>
        /// Holds each view model made by CreateView; entries are never removed, so each is disposed
        /// only when the provider itself is disposed.
        /// </summary>
        private readonly List<DebugStreamingDiagnosticViewModel> _viewModels = new List<DebugStreamingDiagnosticViewModel>();

        public DebugStreamingDiagnosticViewProvider(
            Tpdo4KernelCommand module,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
        {
            _module = module;
            _loggerFactory = loggerFactory;
            _viewFactory = viewFactory;
        }

        public override string DisplayName
        {
            get { return Resource.Debug; }
        }

        public override ButtonIcons Icon
        {
            get { return ButtonIcons.Policy; }
        }

        /// <summary>
        /// A plain settable flag; nothing in this class reads it.
        /// </summary>
        public override bool IsAdvancedEnabled { get; set; }

        public override int SortOrder
        {
            get { return 10; }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (var vm in _viewModels)
            {
                vm.Dispose();
            }
        }

        protected override IView CreateView()
        {
            // Every view model receives the same _module instance, so several open views work
            // against one command object.
            var vm = new DebugStreamingDiagnosticViewModel(_module, _loggerFactory.CreateLogger<DebugStreamingDiagnosticViewModel>());
            _viewModels.Add(vm);
            var view = _viewFactory.CreateView<DebugStreamingDiagnosticView>();
            view.BindViewModel(vm);
            return view;
        }
    }
}
