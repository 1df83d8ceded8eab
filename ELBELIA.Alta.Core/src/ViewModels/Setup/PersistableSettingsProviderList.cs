using ELBELIA.Alta.Setup;
using Messages = ELBELIA.Alta.Properties.Resource;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <summary>
    /// Base for tree nodes whose dirty and invalid state is derived from the set of children that
    /// have reported themselves dirty or invalid, and which saves or undoes by delegating to its
    /// children.
    /// </summary>
    public abstract class PersistableSettingsProviderList : PersistableSettingsProviderItem, IPersistableSetupList
    {
        /// <summary>
        /// Replaced wholesale through ImmutableInterlocked, so readers always see a complete list
        /// and concurrent adds or removes do not lose entries.
        /// </summary>
        private ImmutableList<IPersistableSetupItem> _dirtyChildren = ImmutableList<IPersistableSetupItem>.Empty;

        private ImmutableList<IPersistableSetupItem> _invalidChildren = ImmutableList<IPersistableSetupItem>.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistableSettingsProviderList" /> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="builder">The builder.</param>
        /// <param name="loggerFactory"></param>
        protected PersistableSettingsProviderList(IPersistableSetupList parent, ISettingsBuilder builder, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
            : base(parent, builder, loggerFactory)
        {
        }

        protected abstract override List<ISettingPanelItem> GetChildren();

        public sealed override bool HasChildren => true;

        /// <summary>
        /// With HasChildren sealed to true, this is true only once the children have been loaded;
        /// an unloaded branch has nothing to save or undo, so Save and Undo do nothing for it.
        /// </summary>
        protected virtual bool ActionRequired
        {
            get
            {
                if (HasChildren)
                {
                    if (ChildrenLoaded)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Adds the dirty child.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <exception cref="System.InvalidOperationException">Child must be marked dirty before adding as a DirtyChild</exception>
        public void AddDirtyChild(IPersistableSetupItem child)
        {
            // Throws if children are not loaded yet or the child is not one of this node's loaded
            // children, before any state changes.
            ValidateChild(child);

            // A duplicate report returns early, so the parent is not notified again and no change
            // event is raised.
            if (_dirtyChildren.Contains(child))
            {
                return;
            }

            // Callers must set the child's own dirty state before reporting it upward.
            if (!child.IsDirty)
            {
                throw new System.InvalidOperationException("Child must be marked dirty before adding as a DirtyChild");
            }

            // The child is recorded only after its IsDirty flag is checked, so a child that throws
            // here is not listed and does not keep this node dirty.
            ImmutableInterlocked.Update(ref _dirtyChildren, list => list.Add(child));

            // ReSharper disable once PossibleNullReferenceException
            Parent?.AddDirtyChild(this);
            // Raised after the parent has been told, so the whole chain up to the root is already
            // dirty when listeners react.
            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// Adds the invalid child.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <exception cref="System.InvalidOperationException">Child must be marked invalid before adding as an InvalidChild</exception>
        public void AddInvalidChild(IPersistableSetupItem child)
        {
            ValidateChild(child);

            if (_invalidChildren.Contains(child))
            {
                return;
            }

            if (!child.IsInvalid)
            {
                throw new System.InvalidOperationException("Child must be marked invalid before adding as an InvalidChild");
            }

            // As with dirty children, the child is recorded only after its IsInvalid flag is
            // checked, so a rejected call does not leave it in the list.
            ImmutableInterlocked.Update(ref _invalidChildren, list => list.Add(child));

            // ReSharper disable once PossibleNullReferenceException
            Parent?.AddInvalidChild(this);
            OnPropertyChanged(nameof(IsInvalid));
        }

        /// <summary>
        /// Removes the invalid child.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <exception cref="System.InvalidOperationException">Child must be marked as not invalid before removing it as an invalid child</exception>
        public void RemoveInvalidChild(IPersistableSetupItem child)
        {
            // Checked before removal, so a child that is still invalid stays in the list when this
            // throws.
            if (child.IsInvalid)
            {
                throw new System.InvalidOperationException("Child must be marked as not invalid before removing it as an invalid child");
            }

#pragma warning disable IDE0059
            // ReSharper disable once JoinDeclarationAndInitializer
            bool removed = false;
#pragma warning restore IDE0059

            // The update delegate may run more than once under contention; removed ends up
            // reflecting the attempt whose result was stored.
            ImmutableInterlocked.Update(ref _invalidChildren, list =>
            {
                if (list.Contains(child))
                {
                    removed = true;

                    return list.Remove(child);
                }

                // ReSharper disable once RedundantIfElseBlock
                return list;
            });

            if (removed)
            {
                OnPropertyChanged(nameof(IsInvalid));

                // The parent is told only when the last invalid child leaves, so a node with other
                // invalid children stays listed at its parent.
                if (!IsInvalid && Parent is not null)
                {
                    Parent.RemoveInvalidChild(this);
                }
            }
        }

        /// <summary>
        /// Removes the dirty child.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <exception cref="System.InvalidOperationException">Child must be marked as not dirty before removing it as an dirty child</exception>
        public void RemoveDirtyChild(IPersistableSetupItem child)
        {
            if (child.IsDirty)
            {
                throw new System.InvalidOperationException("Child must be marked as not dirty before removing it as an dirty child");
            }

#pragma warning disable IDE0059
            // ReSharper disable once JoinDeclarationAndInitializer
            bool removed = false;
#pragma warning restore IDE0059

            ImmutableInterlocked.Update(ref _dirtyChildren, list =>
            {
                if (list.Contains(child))
                {
                    removed = true;

                    return list.Remove(child);
                }

                // ReSharper disable once RedundantIfElseBlock
                return list;
            });

            if (removed)
            {
                OnPropertyChanged(nameof(IsDirty));

                // Propagates upward only once no dirty children remain, mirroring
                // RemoveInvalidChild.
                if (!IsDirty && Parent is not null)
                {
                    Parent.RemoveDirtyChild(this);
                }
            }
        }

        public override bool IsInvalid => _invalidChildren.Count > 0;

        public override async Task Save()
        {
            if (ActionRequired)
            {
                await OnSave().ConfigureAwait(false);
            }
        }

        public override void Undo()
        {
            if (ActionRequired)
            {
                OnUndo();
            }
        }

        public override bool IsDirty => _dirtyChildren.Count > 0;

        protected virtual async Task OnSave()
        {
            if (HasChildren)
            {
                foreach (ISettingPanelItem item in Children)
                {
                    if (item is IPersistableSetupItem persistableSetupItem)
                    {
                        await persistableSetupItem.Save().ConfigureAwait(false);
                    }
                }
            }
            else
            {
                Logger.LogDebug("No action default action performed on OnSave for {SettingsPanelItem}", DisplayName);
            }
        }

        protected virtual void OnUndo()
        {
            if (HasChildren)
            {
                foreach (ISettingPanelItem item in Children)
                {
                    if (item is IPersistableSetupItem persistableSetupItem)
                    {
                        persistableSetupItem.Undo();
                    }
                }
            }
            else
            {
                Logger.LogDebug("No action default action performed on OnUndo for {SettingsPanelItem}", DisplayName);
            }
        }

        /// <summary>
        /// Validates the child.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        protected virtual void ValidateChild(IPersistableSetupItem child)
        {
            bool isAnExpectedValue;
            if (HasChildren)
            {
                if (!ChildrenLoaded)
                {
                    throw new System.InvalidOperationException(string.Format(Messages._0__cannot_be_a_child_of__1__because__1__has_not_loaded_any_children, child, DisplayName));
                }

                // The child must both name this node as its parent and appear among the loaded
                // persistable children.
                isAnExpectedValue = Equals(child.Parent, this) && Children.OfType<IPersistableSetupItem>().Contains(child);
            }
            else
            {
                // Unreachable while HasChildren is sealed true; in that case a node may only
                // register itself.
                isAnExpectedValue = ReferenceEquals(child, this);
            }

            if (!isAnExpectedValue)
            {
                throw new System.InvalidOperationException(string.Format("{0} is not a child of {1}", child, DisplayName));
            }
        }
    }
}
