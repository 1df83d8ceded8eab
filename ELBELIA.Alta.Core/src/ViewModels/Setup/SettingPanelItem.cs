using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using IView = DorneBex.Mvvm.IView;

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <summary>
    /// Defines a base class for settings items in the setup view.
    /// </summary>
    public abstract partial class SettingPanelItem : ViewModelBase, ISettingPanelItem
    {
        private readonly WinViewBuilder _winViewBuilder;
        [ObservableProperty]
        [field: AllowNull, MaybeNull]
        private IReadOnlyList<IconButtonViewModel> _buttons;
        private IReadOnlyList<ISettingPanelItem>? _children;
        private bool _isVisible = true;
        private object _view;

        /// <inheritdoc />
        protected SettingPanelItem(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            ViewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            ViewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _winViewBuilder = new WinViewBuilder(viewFactory, viewModelLocator);
        }

        /// <inheritdoc />
        protected SettingPanelItem(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILogger logger) : base(logger)
        {
            ViewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            ViewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _winViewBuilder = new WinViewBuilder(viewFactory, viewModelLocator);
        }

        /// <summary>
        /// Gets if this item has children.
        /// </summary>
        public abstract bool HasChildren { get; }

        /// <summary>
        /// Gets the display name of this item.
        /// </summary>
        public abstract string DisplayName { get; }

        /// <summary>
        /// Gets the sort order of this item.
        /// </summary>
        public virtual int? Order => null;

        /// <summary>
        /// Gets the name of this item.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the subtitle for this item.
        /// </summary>
        public virtual string? SubTitle => null;

        /// <summary>
        /// Gets a value indicating whether the children of this item have been created.
        /// </summary>
        protected bool ChildrenLoaded { get; private set; }

        /// <summary>
        /// Gets the view factory . 
        /// </summary>
        protected IViewFactory ViewFactory { get; }

        /// <summary>
        /// Gets a value indicating whether the view has been loaded.
        /// </summary>
        protected bool ViewLoaded { get; private set; }

        /// <summary>
        /// Gets the view model locator . 
        /// </summary>
        protected IViewModelLocator ViewModelLocator { get; }

        /// <inheritdoc />
        [AllowNull, MaybeNull]
        public object View => _view ??= GetView();

        /// <inheritdoc />
        public IReadOnlyList<ISettingPanelItem> Children => _children ??= PopulateChildren();

        /// <inheritdoc />
        public virtual bool IsVisible
        {
            get => _isVisible;
            // Raises PropertyChanged even when the value is unchanged, unlike the generated
            // observable properties.
            protected set
            {
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Creates a generic description settings layout.
        /// </summary>
        /// <param name="description">The description text.</param>
        /// <param name="content">The description content.</param>
        /// <returns>A <see cref="IView"/> that shows the specified description and content.</returns>
        protected IView CreateGenericDescriptionView(string? description = null, object? content = null, bool canScroll = false)
        {
            var view = ViewFactory.CreateView<SetupDescriptionView>();

            var viewModel = new SetupDescriptionViewModel
            {
                Title = DisplayName,
                Description = description,
                Content = content,
                CanScroll = canScroll,
            };

            view.BindViewModel(viewModel);

            return view;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }

            // Checking ChildrenLoaded first keeps Dispose from reading Children, which would build
            // the children only to dispose them.
            if (HasChildren && ChildrenLoaded)
            {
                Children.OfType<IDisposable>().ForEach(child => child.Dispose());
                ChildrenLoaded = false;
                // Clearing the cache means a later read of Children calls GetChildren again and
                // sets ChildrenLoaded back to true.
                _children = null;
            }

            // Dropping the cached view makes the next read of View build a fresh one through
            // OnCreateView.
            _view = null!;
        }

        /// <inheritdoc />
        public virtual ValueTask OnSelected()
        {
            return ValueTask.CompletedTask;
        }

        /// <inheritdoc />
        protected virtual void OnViewLoaded(object view)
        {
            // override to do something when the view has been loaded
        }

        /// <summary>
        /// Builds the view on first access to View. Views that implement IView get their lifecycle
        /// run on a background task, so ViewLoaded and OnViewLoaded come later than the return.
        /// Other views are marked loaded at once, before this returns.
        /// </summary>
        private object GetView()
        {
            var view = OnCreateView();
            if (view is IView v)
            {
#pragma warning disable CS4014
                // Fire-and-forget so that the View getter never blocks on initialization.
                // SafeFireAndForget keeps an exception thrown by InitializeViewWithLifecycle
                // itself from going unobserved.
                Task.Run(async () =>
#pragma warning restore CS4014
                {
                    var (_, lifecycleTask) = await _winViewBuilder.InitializeViewWithLifecycle(v, v.ViewModel);
                    try
                    {
                        // Only failures of the lifecycle task are logged here; the view is still
                        // returned and used.
                        await lifecycleTask;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Setting panel item {Type} failed while initializing", GetType());
                    }
                    finally
                    {
                        // Set in finally so that a failed lifecycle still counts as loaded and
                        // OnViewLoaded still runs. Overrides may therefore see a view whose
                        // initialization threw, and they run on a pool thread.
                        ViewLoaded = true;
                        OnViewLoaded(view);
                    }
                }).SafeFireAndForget();
            }
            else
            {
                ViewLoaded = true;
                OnViewLoaded(view);
            }

            return view;
        }

        /// <summary>
        /// Marks the children as loaded and gets the child-items.
        /// </summary>
        /// <returns>The child-items.</returns>
        private List<ISettingPanelItem>? PopulateChildren()
        {
            // The flag is set before GetChildren runs, so it is already true if GetChildren throws
            // or returns null. A null result is not cached, and every read of Children calls
            // GetChildren again.
            ChildrenLoaded = true;
            return GetChildren();
        }

        /// <summary>
        /// Gets the child-items. Use <see cref="ChildrenLoaded"/> to indicate that child-items were loaded.
        /// </summary>
        /// <returns>The child-items.</returns>
        protected abstract List<ISettingPanelItem>? GetChildren();

        /// <summary>
        /// Creates the view.
        /// </summary>
        /// <returns>The new view.</returns>
        protected abstract object OnCreateView();
    }
}
