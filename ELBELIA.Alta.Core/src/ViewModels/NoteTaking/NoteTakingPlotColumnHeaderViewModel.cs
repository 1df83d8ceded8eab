/*
 * View model for the plot column header screen. It owns an IdentifierSelectionViewModel built with
 * no navigator and drives it through each lifecycle step, keeping its plot matched to Plot.
 * ShowVisibleIds opens the note-taking settings screen for the current plot and reloads identifier
 * data after that screen hides. On disappearing, the child can cancel before this view model's
 * base step runs.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.NoteTaking
{
    [Injectable(InjectAs.Transient)]    
    public sealed partial class NoteTakingPlotColumnHeaderViewModel 
        : ScreenViewModel<NoteTakingPlotColumnHeaderMessage>,
        IScreenChangeMessageDefaultProvider
    {
        /// <summary>
        /// The source generator makes a Plot property from this field; each change calls
        /// OnPlotChanged, which passes the new plot to IdentifierSelector.
        /// </summary>
        [ObservableProperty]
        private PlotPosition _plot;
        
        public NoteTakingPlotColumnHeaderViewModel(IIdentifierContext identifierContext, 
            IMapStorageAccess storageAccess, 
            ILoggerFactory loggerFactory) 
        {
            // The child is created here and disposed only in Dispose(true).
            IdentifierSelector = new IdentifierSelectionViewModel(
                identifierContext, 
                storageAccess, 
                // No navigator is given here
                navigator: null, 
                loggerFactory);
        }
        
        public IdentifierSelectionViewModel IdentifierSelector { get; set; }

        /// <summary>
        /// Returns a message built with ViewContext.None, through the parameterless constructor.
        /// </summary>
        public IScreenChangeMessage CreateScreenMessage() => new NoteTakingPlotColumnHeaderMessage();

        #region Cleanup

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // When disposing is false, the child is not touched.
            if (!disposing)
            {
                return;
            }
            
            // Dispose of any components or child view models here
            IdentifierSelector.Dispose();
        }

        #endregion

        #region Navigation

        public override async Task OnAppearing(NoteTakingPlotColumnHeaderMessage message)
        {
            await base.OnAppearing(message);

            // Each appearing gives the child a new IdentifierSelectionMessage; the later steps
            // reuse IdentifierSelector.Message.
            await IdentifierSelector.OnAppearing(new IdentifierSelectionMessage());
        }

        public override async Task OnAppeared(NoteTakingPlotColumnHeaderMessage message)
        {
            await base.OnAppeared(message);

            await IdentifierSelector.OnAppeared(IdentifierSelector.Message);
            // Plot is sent again after the child has appeared and this call is awaited, unlike the
            // push from OnPlotChanged.
            await IdentifierSelector.ChangePlot(Plot);
        }

        public override async Task OnDisappearing(NoteTakingPlotColumnHeaderMessage message,
            CancelEventArgs cancelEventArgs)
        {
            // The child is asked first; if it cancels, the base OnDisappearing is skipped.
            await IdentifierSelector.OnDisappearing(IdentifierSelector.Message, cancelEventArgs);

            if (cancelEventArgs.Cancel)
            {
                return;
            }

            await base.OnDisappearing(message, cancelEventArgs);
        }

        public override async Task OnDisappeared(NoteTakingPlotColumnHeaderMessage message)
        {
            // The child finishes before the base step runs.
            await IdentifierSelector.OnDisappeared(IdentifierSelector.Message);
            
            await base.OnDisappeared(message);
        }

        #endregion

        [RelayCommand]
        private Task ShowVisibleIds()
        {
            var message = new NoteTakingSettingsMessage(Plot);
            // Once the settings screen hides, identifier data is fetched again, so changes made
            // there show up.
            message.AfterHidden<NoteTakingSettingsMessage>(async _ =>
            {
                await IdentifierSelector.RetrieveIdentifierData();
            });
            return message.Show();
        }
        
        partial void OnPlotChanged(PlotPosition value)
        {
            // A partial void method cannot await, so ChangePlot runs in the background and the
            // setter returns before it finishes.
            IdentifierSelector.ChangePlot(value).SafeFireAndForget();
        }
    }
}
