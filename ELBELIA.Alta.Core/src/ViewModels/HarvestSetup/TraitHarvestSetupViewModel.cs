/*
 * Hosts a trait selector and a trait editor for the trait harvest setup screen. It relays this
 * screen's lifecycle to the selector through one private TraitSelectorMessage, and each step runs
 * after the base handling of that step. The editor receives no lifecycle calls here.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Messaging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.ComponentModel;

namespace ELBELIA.Alta.ViewModels.HarvestSetup
{
    [Injectable(InjectAs.Transient)]
    public sealed partial class TraitHarvestSetupViewModel : ScreenViewModel<TraitHarvestSetupMessage>, IScreenChangeMessageDefaultProvider
    {
        /// <summary>
        /// One message is reused for every selector lifecycle call, so the selector sees the same
        /// instance from appearing through disappeared.
        /// </summary>
        private readonly TraitSelectorMessage _selectorMessage;

        public TraitHarvestSetupViewModel(IViewModelLocator locator)
        {
            // Falls back to the harvest setup context when the locator returns none for this view
            // model; both child view models use this context.
            var context = locator.GetViewContext(this) ?? MirusViewContext.HarvestSetup;

            TraitSelector = locator.GetViewModel<TraitSelectorViewModel>(context, true);
            TraitEditor = locator.GetViewModel<TraitEditViewModel>(context, true);

            _selectorMessage = new TraitSelectorMessage();
        }

        public TraitEditViewModel TraitEditor { get; }

        public TraitSelectorViewModel TraitSelector { get; }

        [ObservableProperty]
        private bool _showTraitEditor;

        /// <summary>
        /// Returns a new parameterless TraitHarvestSetupMessage when the interface asks for a
        /// default message.
        /// </summary>
        IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage() => new TraitHarvestSetupMessage();

        public override async Task OnAppearing(TraitHarvestSetupMessage message)
        {
            await base.OnAppearing(message);
            await TraitSelector.OnAppearing(_selectorMessage);
        }

        public override async Task OnAppeared(TraitHarvestSetupMessage message)
        {
            await base.OnAppeared(message);
            await TraitSelector.OnAppeared(_selectorMessage);
        }

        public override async Task OnDisappearing(TraitHarvestSetupMessage message, CancelEventArgs cancelEventArgs)
        {
            await base.OnDisappearing(message, cancelEventArgs);
            // When the base step cancels leaving, the selector gets no disappearing call while the
            // screen stays.
            if (cancelEventArgs.Cancel)
            {
                return;
            }

            await TraitSelector.OnDisappearing(_selectorMessage, cancelEventArgs);
        }

        public override async Task OnDisappeared(TraitHarvestSetupMessage message)
        {
            await base.OnDisappeared(message);
            await TraitSelector.OnDisappeared(_selectorMessage);
        }
    }
}
