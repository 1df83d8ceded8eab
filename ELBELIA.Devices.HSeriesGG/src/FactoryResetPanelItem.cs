/*
 * Adds a leaf entry to the settings panel that resets an H2GrainGage to its factory settings. Its
 * view is a description page with a button bound to QueryFactoryResetCommand, which posts a
 * warning. Only when the user confirms does PerformFactoryReset run. It shows a progress message
 * while the gauge resets, then disables the gauge if it did not come back operational. The entry
 * is visible only while the gauge is enabled.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.VCG;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG
{
    public partial class FactoryResetPanelItem : SettingPanelItem
    {

        #region constructor
        public FactoryResetPanelItem(H2GrainGage h2, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
            : base(viewFactory, viewModelLocator, loggerFactory)
        {
            H2 = h2 ?? throw new ArgumentNullException(nameof(h2));
        }
        #endregion constructor


        #region public properties
        public override string DisplayName => Resource.FactoryReset;
        public override string Name => Resource.FactoryReset;
        public H2GrainGage H2 { get; }
        #endregion public properties

        public override bool HasChildren => false;

        /// <summary>
        /// Re-read on each access, so visibility follows the gauge's current IsEnabled value.
        /// </summary>
        public override bool IsVisible => H2.IsEnabled;


        #region protected methods
        protected override List<ISettingPanelItem> GetChildren()
        {
            // Returning null matches HasChildren being false, which marks this entry as a leaf.
            return null;
        }

        protected override object OnCreateView()
        {
            var view = base.ViewFactory.CreateView<SettingDescriptionView>();
            if (view is SettingDescriptionView settingDescView)
            {
                settingDescView.Description = Resource.FactoryResetDescription;
                settingDescView.Title = DisplayName;
                // QueryFactoryResetCommand is generated from the RelayCommand attribute on
                // QueryFactoryReset, so this button only asks for confirmation and never resets
                // directly.
                settingDescView.Content = new System.Windows.Controls.Button { Command = QueryFactoryResetCommand, Content = DisplayName };
            }
            view.BindViewModel(this);
            return view;
        }
        #endregion protected methods


        #region private properties and methods
        private async Task PerformFactoryReset()
        {
            // With await using, the progress message stays alive until the whole block has
            // finished, including the optional Disable. It is disposed even if ResetSettings
            // throws.
            await using var msg = await ProgressMessage.ShowAsync(Resource.ResettingToFactoryDefaultsMessage);
            {
                // Task.Run starts ResetSettings on the thread pool rather than on the calling
                // thread.
                await Task.Run(async () =>
                {
                    await H2.ResetSettings();
                });

                // After the reset, a gauge that is not in NodeState.Operational is disabled by
                // passing true to Disable.
                if (H2.NodeState != NodeState.Operational)
                {
                    await H2.Disable(true);
                }
            }
        }



        [RelayCommand]
        private void QueryFactoryReset()
        {
            // The reset runs only when the user picks the reset action; Cancel does nothing.
            UserNotificationPost.SendWarning(Resource.InitiateFactoryResetMessage, DisplayName,
                NotificationAction.ForAction(PerformFactoryReset, Resource.FactoryReset),
                NotificationAction.NoOp(Resource.Cancel_Button_Text));
        }
        #endregion
    }
}
