/*
 * Abstract base that adapts an IDiagnosticsProvider to ICustomDiagnosticsProvider. The logger,
 * diagnostics list, enabled flag, enable and disable calls and both events all forward to the
 * wrapped provider. Subscribers therefore attach to the provider's own events. Subclasses supply
 * the display name, category views, group views and buttons, and may override the icon. The view
 * factory and view model locator are kept only for subclasses to build those views.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using DorneBex.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins
{
    public abstract class CustomDiagnosticsProvider : ICustomDiagnosticsProvider
    {
        /// <summary>
        /// All three dependencies are required; a null argument throws ArgumentNullException.
        /// </summary>
        protected CustomDiagnosticsProvider(
            IDiagnosticsProvider device, 
            IViewFactory viewFactory, 
            IViewModelLocator viewModelLocator)
        {
            Provider = device ?? throw new ArgumentNullException(nameof(device));
            ViewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            ViewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        }

        //properties
        public IDiagnosticLogger DiagnosticLogger
        {
            get => Provider.DiagnosticLogger;
            set => Provider.DiagnosticLogger = value;
        }

        public IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics => Provider.Diagnostics;

        public bool IsDiagnosticsEnabled => Provider.IsDiagnosticsEnabled;

        public abstract string DisplayName { get; }

        //events
        public event EventHandler DiagnosticsDisabled
        {
            // Handlers live on the provider, so removal works only with the same delegate passed
            // here.
            add => Provider.DiagnosticsDisabled += value;
            remove => Provider.DiagnosticsDisabled -= value;
        }

        public event EventHandler DiagnosticsEnabled
        {
            add => Provider.DiagnosticsEnabled += value;
            remove => Provider.DiagnosticsEnabled -= value;
        }

        /// <summary>
        /// Null means the category shows no icon; subclasses override to choose one per category.
        /// </summary>
        public virtual ButtonIcons? GetDiagnosticIcon(CategorizedPropertyContainer<IDeviceDiagnostic> category) => null;

        public abstract IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews();

        public abstract IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews();

        public abstract IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons();

        /// <summary>
        /// The provider's task is returned unwrapped, so its faults surface to the caller.
        /// </summary>
        public Task DisableDiagnostics() => Provider.DisableDiagnostics();

        public Task EnableDiagnostics() => Provider.EnableDiagnostics();

        protected IDiagnosticsProvider Provider { get; }
        protected IViewFactory ViewFactory { get; }
        protected IViewModelLocator ViewModelLocator { get; }

    }
}
