/*
 * Wraps one device property group as a setup panel item and relays dirty and invalid state between
 * that group's view model and the parent list. The view comes from the base class's lazy View
 * property, which calls OnCreateView, and _viewModel only exists after that. Before then, IsDirty
 * and IsInvalid are false, Save completes at once and Undo does nothing. The view model reports
 * its changes by calling back into this item, which raises property notifications and passes
 * itself on to Parent.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup
{
    public sealed class SettingPropertyGroup : PersistableSettingsProviderItem, IPersistableSetupList
    {
        private readonly DevicePropertyGroup<IDeviceSetting> _group;
        /// <summary>
        /// Set only in OnCreateView, through the builder with this item as the parent; null until
        /// the view has been requested.
        /// </summary>
        private IPersistableSetupItem? _viewModel;

        public SettingPropertyGroup(DevicePropertyGroup<IDeviceSetting> propertyGroup, IPersistableSetupList parent, ISettingsBuilder builder, ILoggerFactory loggerFactory) : base(parent, builder, loggerFactory)
        {
            _group = propertyGroup;
        }

        /// <inheritdoc />
        public override string DisplayName => _group.GroupDisplayName ?? _group.GroupName;

        /// <inheritdoc />
        public override string Name => _group.GroupName;

        /// <inheritdoc />
        public override int? Order => _group.SortOrder;

        /// <inheritdoc />
        public override bool IsDirty => _viewModel?.IsDirty ?? false;

        /// <inheritdoc />
        public override bool IsInvalid => _viewModel?.IsInvalid ?? false;

        /// <inheritdoc />
        public override Task Save()
        {
            if (_viewModel is null)
            {
                return Task.CompletedTask;
            }

            return _viewModel.Save();
        }

        /// <inheritdoc />
        public override void Undo()
        {
            _viewModel?.Undo();
        }

        /// <inheritdoc />
        public void AddDirtyChild(IPersistableSetupItem child)
        {
            ValidateChild(child);
            OnPropertyChanged(nameof(IsDirty));
            // Forwarded only while the view model still reports dirty, so a notification that
            // leaves it clean is not passed up.
            if (IsDirty)
            {
                Parent?.AddDirtyChild(this);
            }
        }

        public void AddInvalidChild(IPersistableSetupItem child)
        {
            ValidateChild(child);
            OnPropertyChanged(nameof(IsInvalid));
            if (Parent is not null && IsInvalid)
            {
                Parent.AddInvalidChild(this);
            }
        }

        /// <inheritdoc />
        public void RemoveDirtyChild(IPersistableSetupItem child)
        {
            // Unlike the add path, the removal goes to Parent without checking IsDirty;
            // SettingPropertyGroupViewModel only calls this once its own dirty list is empty.
            OnPropertyChanged(nameof(IsDirty));
            Parent?.RemoveDirtyChild(this);
        }

        public void RemoveInvalidChild(IPersistableSetupItem child)
        {
            OnPropertyChanged(nameof(IsInvalid));
            Parent?.RemoveInvalidChild(this);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _viewModel?.Dispose();
        }

        /// <inheritdoc />
        protected override object OnCreateView()
        {
            var view = ViewFactory.CreateView<SettingPropertyGroupView>();
            _viewModel = Builder.CreateSettingPropertyGroupViewModel(_group, this);
            view.BindViewModel(_viewModel);

            return view;
        }

        /// <summary>
        /// Rejects a child that names a different parent, and any call made before OnCreateView has
        /// created the view model; a child with no parent passes the first check.
        /// </summary>
        private void ValidateChild(IPersistableSetupItem child)
        {
            if (child.Parent is not null && !child.Parent.Equals(this))
            {
                throw new InvalidOperationException();
            }

            if (_viewModel is null)
            {
                throw new InvalidOperationException();
            }
        }
    }
}
