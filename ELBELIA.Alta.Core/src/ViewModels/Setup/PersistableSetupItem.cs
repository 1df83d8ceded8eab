using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <seealso cref="DorneBex.Mvvm.ViewModel" />
    /// <seealso cref="ELBELIA.Alta.Setup.IPersistableSetupItem" />
    public abstract class PersistableSetupItem : SettingPanelItem, IPersistableSetupItem
    {
        /// <summary>
        /// Concrete items supply their own dirty and invalid state; lists derive it from their
        /// children.
        /// </summary>
        public abstract bool IsDirty { get; }

        public abstract bool IsInvalid { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistableSetupItem"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="viewModelLocator">The view model locator.</param>
        /// <param name="loggerFactory"></param>
        protected PersistableSetupItem(IPersistableSetupList parent, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            Parent = parent;
        }

        public override bool HasChildren => false;

        /// <summary>
        /// Gets the parent.
        /// </summary>
        /// <value>
        /// The parent.
        /// </value>
        public IPersistableSetupList Parent { get; }

        /// <summary>
        /// Leaf items have no children, so null is returned rather than an empty list.
        /// </summary>
        protected override List<ISettingPanelItem> GetChildren()
        {
            return null;
        }

        /// <summary>
        /// The explicit interface member exposes the parent as null when it is not an
        /// ISettingPanelItem.
        /// </summary>
        ISettingPanelItem IParentedSettingPanelItem.Parent => Parent as ISettingPanelItem;

        public abstract Task Save();

        public abstract void Undo();
    }
}
