using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Quad view implementation that only knows how to create views of the target type
    /// and view model of the specified type
    /// </summary>
    /// <typeparam name="TView">The View</typeparam>
    /// <typeparam name="TViewModel">The View model</typeparam>
    public class QuadView<TView, TViewModel> : IQuadView, IEquatable<QuadView<TView, TViewModel>>
        where TView : IView, new()
        where TViewModel : IViewModel
    {
        /// <summary>
        /// Always holds at least the primary order, followed by any extra ones.
        /// SupportsConfiguration matches against it.
        /// </summary>
        private readonly NavigationOrder[] _supportedOrders;

        /// <summary>
        /// Create a new instance of the quad view limited to a specific harvest navigation order
        /// </summary>
        /// <param name="icon">Icon that represents this view, can be null</param>
        /// <param name="name">the 'value type' name for the view</param>
        /// <param name="displayName">The display name of the view, often used by menus</param>
        /// <param name="isSingleInstance">Is there only ever going to be only one instance of this view, like a task pane view</param>
        /// <param name="supportedOrder">The order that this view supports being part of</param>
        public QuadView(ButtonIcons icon, string name, string displayName, bool isSingleInstance, NavigationOrder supportedOrder)
            : this(icon, name, displayName, isSingleInstance, supportedOrder, new[] { supportedOrder })
        { }

        /// <summary>
        /// Create a new instance of the quad view limited to a specific harvest navigation order
        /// </summary>
        /// <param name="icon">Icon that represents this view, can be null</param>
        /// <param name="name">the 'value type' name for the view</param>
        /// <param name="displayName">The display name of the view, often used by menus</param>
        /// <param name="isSingleInstance">Is there only ever going to be only one instance of this view, like a task pane view</param>
        /// <param name="supportedOrder">The order that this view supports being part of</param>
        /// <param name="supportedOrders">Other orders the view supports</param>
        public QuadView(ButtonIcons icon, string name, string displayName, bool isSingleInstance, NavigationOrder supportedOrder, params NavigationOrder[] supportedOrders)
            : this((object)icon, name, displayName, isSingleInstance, supportedOrder, supportedOrders)
        { }

        /// <summary>
        /// Create a new instance of the quad view limited to a specific harvest navigation order
        /// </summary>
        /// <param name="icon">Icon that represents this view, can be null</param>
        /// <param name="name">the 'value type' name for the view</param>
        /// <param name="displayName">The display name of the view, often used by menus</param>
        /// <param name="isSingleInstance">Is there only ever going to be only one instance of this view, like a task pane view</param>
        /// <param name="supportedOrder">The order that this view supports being part of</param>
        /// <param name="supportedOrders">Other orders the view supports</param>
        protected QuadView(object? icon, string name, string displayName, bool isSingleInstance, NavigationOrder supportedOrder, params NavigationOrder[] supportedOrders)
        {
            this.IsVisible = true;
            this.Icon = icon;
            this.IsSingleInstance = isSingleInstance;
            // Name takes part in equality and hashing, so null is rejected here and both can rely
            // on it being set.
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.DisplayName = displayName;

            // The primary order comes first. A null params array adds nothing, and duplicates are
            // kept but only affect the Contains check.
            var orders = new List<NavigationOrder> { supportedOrder };
            if (supportedOrders is not null)
            {
                orders.AddRange(supportedOrders);
            }

            this._supportedOrders = orders.ToArray();
        }

        /// <summary>
        /// Is this view a single view that should only ever have one instance? This is most often for side panles that 
        /// do not have more than one expected instance. This must have a getter that always returns the same value.
        /// </summary>
        public bool IsSingleInstance { get; } 

        /// <inheritdoc />
        public string Name { get; }

        /// <summary>
        /// Gets the icon this quad view uses, or null if it has no icon
        /// </summary>
        public object? Icon { get; protected set; }

        /// <inheritdoc />
        public string DisplayName { get; }

	    /// <summary>
        /// Create an instance of the view with the given model
        /// </summary>
        /// <param name="viewFactory">An instance of a view factory, from wich we can create new views</param>
        /// <param name="locator">An instance of a view model creator, in case it needs to make new models</param>
        /// <returns>The initialized and bound view</returns>
        public async Task<IView> CreateView(IViewFactory viewFactory, IViewModelLocator locator, ILoggerFactory loggerFactory)
        {
            IView view;

            // Only the built view is returned. Its view model is discarded here and stays
            // reachable only through the view.
            var factory = new WinViewBuilder(viewFactory, locator);
            // We ask for the view and view model using the full creator, so that it initializes them fully
            (view, _) = await factory.BuildViewWithLifecycle<TView, TViewModel>(viewContext: MirusViewContext.Harvest);

            return view;
        }

        /// <summary>
        /// Checks to see if this view supports the configuration contents
        /// </summary>
        /// <param name="harvestConfiguration">config contents to check</param>
        /// <returns>If this is supported in the config</returns>
        public virtual bool SupportsConfiguration(HarvestConfiguration harvestConfiguration)
        {
            // True when the configuration's navigation order is the primary order or any of the
            // extra ones given at construction.
            return this._supportedOrders.Contains(harvestConfiguration.NavigationOrder);
        }

        #region Implementation of IEquatable<IQuadView>

        /// <summary>
        /// Can be used to manually control the visibility of the view. Set this to false if the view should never appear on the user interface
        /// for example, a view that is specific to a custom pre-est form.
        /// </summary>
        public bool IsVisible { get; set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Uses the static object.Equals, so two nulls compare equal and a single null compares
        /// unequal, without throwing.
        /// </summary>
        public static bool operator ==(QuadView<TView, TViewModel> left, QuadView<TView, TViewModel> right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(QuadView<TView, TViewModel> left, QuadView<TView, TViewModel> right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Compares by single-instance flag, name and icon, so views of different generic types can
        /// still be equal. A null other throws here.
        /// </summary>
        public bool Equals(IQuadView other)
        {
            return this.IsSingleInstance.Equals(other.IsSingleInstance) &&
                   string.Equals(this.Name, other.Name) && Equals(this.Icon, other.Icon);
        }

        public bool Equals(QuadView<TView, TViewModel>? other)
        {
            if (other is null)
            {
                return false;
            }
            // && binds tighter than ||, so this reads as "same reference, or all three of flag,
            // name and icon match".
            return ReferenceEquals(this, other)
                   || this.IsSingleInstance.Equals(other.IsSingleInstance)
                   && string.Equals(this.Name, other.Name) 
                   && Equals(this.Icon, other.Icon);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj) => 
            !(obj is null) && 
            (ReferenceEquals(this, obj) 
                ? true
                : obj.GetType() != this.GetType() 
                    ? obj is IQuadView other && this.Equals(other) 
                    : Equals((QuadView<TView, TViewModel>)obj)
            );

        /// <summary>
        /// Hashes the same three fields equality uses, so equal views share a hash. Multiplying by
        /// 397 mixes the fields, and unchecked lets it wrap on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = this.IsSingleInstance.GetHashCode();
                hashCode = (hashCode * 397) ^ (this.Name != null ? this.Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Icon != null ? this.Icon.GetHashCode() : 0);
                return hashCode;
            }
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
