/*
 * Holds the setting view models of one device property group, builds one view per setting and
 * tracks which settings are dirty or invalid. The views and view models are created together the
 * first time SettingViews is read. Until then, Save and Undo do nothing and ValidateChild rejects
 * every non-null child. Each setting view model gets this object as its parent and reports changes
 * through the Add and Remove methods. Those methods pass the state up to Parent only when the
 * group's own list goes from empty to non-empty or back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup
{
    public sealed class SettingPropertyGroupViewModel : ViewModelBase, IPersistableSetupList
    {
        private readonly IApplicationSettingsProvider? _applicationSettings;
        private readonly ISettingsBuilder _builder;
        private readonly DevicePropertyGroup<IDeviceSetting> _group;
        /// <summary>
        /// Immutable lists replaced atomically through ImmutableInterlocked; IsDirty and IsInvalid
        /// are true exactly when the matching list is non-empty.
        /// </summary>
        private ImmutableList<IPersistableSetupItem> _dirtySettings = ImmutableList<IPersistableSetupItem>.Empty;
        private ImmutableList<IPersistableSetupItem> _invalidSettings = ImmutableList<IPersistableSetupItem>.Empty;
        private IList<IView>? _settingViews;
        private IList<IDeviceSettingViewModel>? _viewModels;

        public SettingPropertyGroupViewModel(DevicePropertyGroup<IDeviceSetting> propertyGroup, IPersistableSetupList listItem, ISettingsBuilder builder, IApplicationSettingsProvider? applicationSettings)
        {
            _group = propertyGroup ?? throw new ArgumentNullException(nameof(propertyGroup));
            Parent = listItem;
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _applicationSettings = applicationSettings;
        }

        /// <inheritdoc />
        public IList<IView> SettingViews => _settingViews ??= CreateSubViews();

        /// <inheritdoc />
        public IPersistableSetupList Parent { get; }

        /// <summary>
        /// Explicit implementation that exposes the parent as a panel item, or null when the parent
        /// is not one.
        /// </summary>
        ISettingPanelItem? IParentedSettingPanelItem.Parent => Parent as ISettingPanelItem;

        /// <inheritdoc />
        public bool IsDirty => _dirtySettings.Count > 0;

        /// <inheritdoc />
        public bool IsInvalid => _invalidSettings.Count > 0;

        /// <inheritdoc />
        public void AddDirtyChild(IPersistableSetupItem child)
        {
            ValidateChild(child);

            // A child already listed is ignored, so a repeated report neither duplicates it nor
            // notifies Parent again.
            if (_dirtySettings.Contains(child))
            {
                return;
            }

            ImmutableInterlocked.Update(ref _dirtySettings, list => list.Add(child));
            OnPropertyChanged(nameof(IsDirty));

            // Parent is told only on the transition to one entry. With two settings made dirty,
            // the first add gives count 1 and notifies Parent; the second gives count 2 and does
            // not.
            if (IsDirty && _dirtySettings.Count is 1)
            {
                Parent.AddDirtyChild(this);
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _viewModels?.ForEach(vm => vm.Dispose());
        }

        public void AddInvalidChild(IPersistableSetupItem child)
        {
            ValidateChild(child);

            if (_invalidSettings.Contains(child))
            {
                return;
            }

            ImmutableInterlocked.Update(ref _invalidSettings, list => list.Add(child));
            OnPropertyChanged(nameof(IsInvalid));

            if (IsInvalid && _invalidSettings.Count is 1)
            {
                Parent.AddInvalidChild(this);
            }
        }

        /// <inheritdoc />
        public void RemoveDirtyChild(IPersistableSetupItem child)
        {
            ImmutableInterlocked.Update(ref _dirtySettings, list => list.Remove(child));
            OnPropertyChanged(nameof(IsDirty));

            // Parent hears of the removal only once the list is empty. Removing one of two dirty
            // settings leaves count 1 and makes no call; removing the last gives 0 and calls
            // Parent.
            if (!IsDirty)
            {
                Parent.RemoveDirtyChild(this);
            }
        }

        public void RemoveInvalidChild(IPersistableSetupItem child)
        {
            ImmutableInterlocked.Update(ref _invalidSettings, list => list.Remove(child));
            OnPropertyChanged(nameof(IsInvalid));

            if (!IsInvalid)
            {
                Parent.RemoveInvalidChild(this);
            }
        }

        /// <inheritdoc />
        public async Task Save()
        {
            // Null means SettingViews was never read, so no setting view models exist to save.
            if (_viewModels is null)
            {
                return;
            }

            await _viewModels.ForEachAsync(async child =>
            {
                await child.Save();
            });
        }

        /// <inheritdoc />
        public void Undo()
        {
            _viewModels?.ForEach(child => child.Undo());
        }

        private IList<IView> CreateSubViews()
        {
            var views = new List<IView>();
            _viewModels = new List<IDeviceSettingViewModel>();

            foreach (var setting in _group.Properties)
            {
                // Advanced settings are shown only when developer mode returns true; a null
                // provider or a false result skips them, and skipped settings get no view model,
                // so Save and Undo never reach them.
                if (setting.Advanced && _applicationSettings?.GetDeveloperModeEnabled() is not true)
                {
                    continue;
                }
                var view = _builder.ViewFactory.CreateView<Views.Setup.SettingView>();
                var viewModel = _builder.CreateSettingViewModel(setting, this);
                view.BindViewModel(viewModel);
                views.Add(view);
                _viewModels.Add(viewModel);
            }

            return views;
        }

        private void ValidateChild(IPersistableSetupItem? child)
        {
            if (child is null)
            {
                return;
            }

            // A child is accepted only after the sub-views exist and only if its Parent equals
            // this instance; otherwise the message names the group.
            if (_viewModels is null || child.Parent is null || !Equals(child.Parent))
            {
                throw new InvalidOperationException($"{child} is not a valid child of {_group.GroupName}");
            }
        }
    }
}
