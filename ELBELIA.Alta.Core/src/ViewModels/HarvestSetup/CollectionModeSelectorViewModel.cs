using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Messaging;
using DorneBex.Core;
using DorneBex.Licensing;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.ViewModels.HarvestSetup
{
    /// <summary>
    /// The view model used to choose between plot and strip collection modes.
    /// </summary>
    /// <seealso cref="ViewModelBase" />
    [Injectable(InjectAs.Transient)]
    public sealed partial class CollectionModeSelectorViewModel : ViewModelBase
    {
        /// <summary>
        /// Plot mode is the default; strip mode is just its inverse, so exactly one mode is always
        /// active.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsStripMode))]
        private bool _isPlotMode = true;

        public bool IsStripMode
        {
            get => !IsPlotMode;
            // Setting strip mode writes through to IsPlotMode, which raises the notifications for
            // both properties.
            set => IsPlotMode = !value;
        }
    }
}
