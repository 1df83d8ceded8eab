/*
 * A settings-panel node for one category of device settings. Its children are built from the
 * category's property groups, dropping empty groups and showing groups that hold only advanced
 * settings only when developer mode is enabled. Save and Undo pass to each persistable child in
 * turn, and saves are awaited one after another. The view pairs a description in the current
 * application language with content looked up by category name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Messages = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Alta.ViewModels.Setup
{
    public class SettingCategory : PersistableSettingsProviderList
    {
        private readonly IApplicationSettingsProvider _applicationSettingsProvider;

        private readonly CategorizedPropertyContainer<IDeviceSetting> _category;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingCategory"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="builder">The builder.</param>
        /// <param name="loggerFactory"></param>
        /// <exception cref="System.ArgumentNullException">category</exception>
        public SettingCategory(CategorizedPropertyContainer<IDeviceSetting> category, IPersistableSetupList parent, IApplicationSettingsProvider applicationSettingsProvider, ISettingsBuilder builder, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
            : base(parent, builder, loggerFactory)
        {
            // A null category throws at once; a null applicationSettingsProvider is allowed and is
            // later read as developer mode being off.
            _category = category ?? throw new System.ArgumentNullException(nameof(category));
            _applicationSettingsProvider = applicationSettingsProvider;
        }

        /// <value>
        /// The display name.
        /// </value>
        public override string DisplayName => _category.CategoryDisplayName ?? _category.CategoryName;

        /// <value>
        /// The name.
        /// </value>
        public override string Name => _category.CategoryName;

        /// <value>
        /// The sort order.
        /// </value>
        public override int? Order => _category.SortOrder;

        protected override List<ISettingPanelItem> GetChildren()
        {
            // Each included group becomes one item whose parent is this category, which
            // ValidateChild later requires of any child that reports dirty or invalid state.
            return _category.PropertyGroups.Where(ShouldIncludeCategory).Select(group => Builder.CreateSettingPropertyGroup(group, this)).Cast<ISettingPanelItem>().ToList();
        }

        protected override object OnCreateView()
        {
            string description = Builder.GetDescription(_category.CategoryName, AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
            object content = Builder.GetContent(_category.CategoryName);

            return CreateGenericDescriptionView(description, content, false);
        }

        protected override async Task OnSave()
        {
            // Children are saved in order, and an exception from one child's save stops the loop,
            // so later children are not saved.
            foreach (ISettingPanelItem item in Children)
            {
                if (item is IPersistableSetupItem persistableSetupItem)
                {
                    await persistableSetupItem.Save().ConfigureAwait(false);
                }
            }
        }

        protected override void OnUndo()
        {
            foreach (ISettingPanelItem item in Children)
            {
                if (item is IPersistableSetupItem persistableSetupItem)
                {
                    persistableSetupItem.Undo();
                }
            }
        }

        /// <summary>
        /// Example: a group of three properties, all Advanced, is shown only with a provider and
        /// developer mode on; adding one non-advanced property shows it always; zero properties
        /// hides it.
        /// </summary>
        private bool ShouldIncludeCategory(DevicePropertyGroup<IDeviceSetting> grp)
        {
            if (grp.Properties.Count == 0)
            {
                return false;
            }

            if (grp.Properties.Any(p => !p.Advanced))
            {
                return true;
            }

            IApplicationSettingsProvider appSettings = _applicationSettingsProvider;
            return appSettings != null && ReservedApplicationSettings.GetDeveloperModeEnabled(appSettings);
        }
    }
}
