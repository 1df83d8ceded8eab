/*
 * Edits the note-taking order and the observer count for a NoteTakingSetupMessage. The defaults
 * are one observer and plot first. OnAppeared copies earlier values from the message when its
 * observer count is positive. The Cancel and SelectOk commands write their result onto the message
 * while hiding it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Messaging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.HarvestSetup
{
    [Injectable(InjectAs.Transient)]
    public sealed partial class NoteTakingSetupViewModel : ScreenViewModel<NoteTakingSetupMessage>
    {
        /// <summary>
        /// PlotFirstSelected and TraitFirstSelected share this one backing field, so the two flags
        /// always report opposite values.
        /// </summary>
        private NoteTakingCollectionOrder _noteTakingCollectionOrder;

        /// <summary>
        /// Changing the count re-evaluates SelectOk, which is enabled only while the count is above
        /// zero.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SelectOkCommand))]
        private int _observerCount;

        public NoteTakingSetupViewModel()
        {
            ObserverCount = 1;
            PlotFirstSelected = true;
        }

        public NoteTakingCollectionOrder CollectionOrder => _noteTakingCollectionOrder;

        public bool PlotFirstSelected
        {
            get => _noteTakingCollectionOrder == NoteTakingCollectionOrder.PlotFirst;
            set
            {
                // Setting false selects the other order, and the sibling flag's change is raised
                // only when the field actually changed.
                if (SetProperty(ref _noteTakingCollectionOrder, value ? NoteTakingCollectionOrder.PlotFirst : NoteTakingCollectionOrder.TraitFirst))
                {
                    OnPropertyChanged(nameof(TraitFirstSelected));
                }
            }
        }

        public bool TraitFirstSelected
        {
            get => _noteTakingCollectionOrder == NoteTakingCollectionOrder.TraitFirst;
            set
            {
                if (SetProperty(ref _noteTakingCollectionOrder, value ? NoteTakingCollectionOrder.TraitFirst : NoteTakingCollectionOrder.PlotFirst))
                {
                    OnPropertyChanged(nameof(PlotFirstSelected));
                }
            }
        }

        public override Task OnAppeared(NoteTakingSetupMessage message)
        {
            if (message.Observers > 0)
            {
                ObserverCount = message.Observers;
                // The field is written directly rather than through a setter, so both flags raise
                // changing before it and changed after it.
                OnPropertyChanging(nameof(TraitFirstSelected));
                OnPropertyChanging(nameof(PlotFirstSelected));
                _noteTakingCollectionOrder = message.NoteTakingCollectionOrder;
                OnPropertyChanged(nameof(TraitFirstSelected));
                OnPropertyChanged(nameof(PlotFirstSelected));
            }

            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task Cancel() => Message.TryHide(m => m.Canceled = true);

        /// <summary>
        /// A count of zero or less disables OK; for example, a count of 0 disables it and a count
        /// of 3 enables it.
        /// </summary>
        private bool CanSelectOk() => (ObserverCount > 0);

        [RelayCommand(CanExecute = nameof(CanSelectOk))]
        private Task SelectOk() => Message.TryHide(m =>
                                                   {
                                                       m.NoteTakingCollectionOrder = _noteTakingCollectionOrder;
                                                       m.Observers = ObserverCount;
                                                   });
    }
}
