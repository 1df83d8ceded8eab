/*
 * Lets the user pick a block of ranges and plots inside a parent map and creates a submap from it.
 * OnAppeared opens the parent map project, reads its size and start position, sets the ending
 * bounds to the full parent size and validates everything. The four bound properties check against
 * one another. Each change revalidates its partner and refreshes the Ok command, which is enabled
 * only while HasErrors is false. Ok passes the bounds to MapCreate.CreateSubMap while a progress
 * message is shown. It closes the screen with the project identifier and new submap id, or with
 * false on cancellation or failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Maps
{
    [Injectable(InjectAs.Transient)]
    public partial class NewMapSubmapViewModel : ScreenViewModel<NewMapSubmapMessage>
    {
        /// <summary>
        /// Starting values are 1-based, and these minimums are the lower bounds used when
        /// validating the starting range and plot.
        /// </summary>
        public const uint StartingRangeMinimum = 1;
        public const uint StartingRangeDefault = 1;
        public const uint StartingPlotMinimum = 1;
        public const uint StartingPlotDefault = 1;

        private readonly MapCreate _mapCreate;
        private readonly IMapProjectManager _mapProjectManager;
        /// <summary>
        /// Assigned only in OnAppeared, so it is unset until the screen has appeared.
        /// </summary>
        private MapInfo _parentMapInfo;

        /// <summary>
        /// Parent map dimensions, loaded in OnAppeared, serve as the upper bounds for the ending
        /// values.
        /// </summary>
        [ObservableProperty]
        private uint _parentMapRangesDeep;

        [ObservableProperty]
        private uint _parentMapPlotsWide;

        [ObservableProperty]
        private uint _parentMapStartingRange;

        [ObservableProperty]
        private uint _parentMapStartingPlot;

        /// <summary>
        /// Valid when 1 &lt;= StartingRange &lt;= EndingRange; with EndingRange 10, a value of 12
        /// fails with a message giving the range 1 to 10.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EndingRange))]
        [NotifyDataErrorInfo]
        [GreaterThanOrEqualTo(StartingRangeMinimum, ErrorMethodName = nameof(GetComparisonError))]
        [LessThanOrEqualTo(nameof(EndingRange), ErrorMethodName = nameof(GetComparisonError))]
        private uint _startingRange;

        /// <summary>
        /// Valid when 1 &lt;= StartingPlot &lt;= EndingPlot, mirroring the range check.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EndingPlot))]
        [NotifyDataErrorInfo]
        [GreaterThanOrEqualTo(StartingPlotMinimum, ErrorMethodName = nameof(GetComparisonError))]
        [LessThanOrEqualTo(nameof(EndingPlot), ErrorMethodName = nameof(GetComparisonError))]
        private uint _startingPlot;

        /// <summary>
        /// Changing the ending range raises a change for StartingRange and revalidates it, so the
        /// start's upper-bound check is shown against the new end; the start does the same for the
        /// end, keeping both errors in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StartingRange))]
        [NotifyDataErrorInfo]
        [GreaterThanOrEqualTo(nameof(StartingRange), ErrorMethodName = nameof(GetComparisonError))]
        [LessThanOrEqualTo(nameof(ParentMapRangesDeep), ErrorMethodName = nameof(GetComparisonError))]
        private uint _endingRange;

        /// <summary>
        /// Valid when StartingPlot &lt;= EndingPlot &lt;= ParentMapPlotsWide.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StartingPlot))]
        [NotifyDataErrorInfo]
        [GreaterThanOrEqualTo(nameof(StartingPlot), ErrorMethodName = nameof(GetComparisonError))]
        [LessThanOrEqualTo(nameof(ParentMapPlotsWide), ErrorMethodName = nameof(GetComparisonError))]
        private uint _endingPlot;

        [ObservableProperty]
        [NotNull]
        private PhysicalToDisplayConverter? _physicalToDisplayConverter;

        public NewMapSubmapViewModel(MapCreate mapCreate, IMapProjectManager mapProjectManager, ILogger<NewMapSubmapViewModel> logger) : base(logger)
        {
            _mapCreate = mapCreate ?? throw new ArgumentNullException(nameof(mapCreate));
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));

            // Assigning the fields directly skips the generated setters, so no change handlers or
            // validation run before the parent size is known.
            _startingRange = StartingRangeDefault;
            _startingPlot = StartingPlotDefault;
        }

        public override async Task OnAppeared(NewMapSubmapMessage message)
        {
            // Message is read only after the base call has run.
            await base.OnAppeared(message).ConfigureAwait(true);

            Message.Header = Properties.Resource.NewSubmap + " - " + Message.NewMapName;
            Message.OkCommand = OkCommand;

            // The map access is disposed when the method returns, after the parent info has been
            // read from storage.
            using var mapAccess = await _mapProjectManager.OpenMapProject(Message.ParentMapInfo.ProjectIdentifier, SubMapIdentifier.None).ConfigureAwait(true);
            _parentMapInfo = await mapAccess.Storage.GetMapInfo();
            PhysicalToDisplayConverter = new PhysicalToDisplayConverter(_parentMapInfo, null);

            ParentMapRangesDeep = (uint)_parentMapInfo.MapSize.RangesDeep;
            // The parent's RowsWide supplies the plot width.
            ParentMapPlotsWide = (uint)_parentMapInfo.MapSize.RowsWide;
            ParentMapStartingRange = (uint)_parentMapInfo.StartPlotPosition.Range;
            ParentMapStartingPlot = (uint)_parentMapInfo.StartPlotPosition.Row;

            // By default the selection covers the whole parent map. Each assignment also fires its
            // change handler, which revalidates the matching starting value.
            EndingRange = ParentMapRangesDeep;
            EndingPlot = ParentMapPlotsWide;

            // Refreshes every property's errors so that HasErrors, and with it the Ok command,
            // reflect the loaded bounds.
            ValidateAllProperties();
        }

        /// <summary>
        /// Each message states the same bounds its attribute checks, e.g. EndingRange gets
        /// StartingRange to ParentMapRangesDeep. Any other property name throws.
        /// </summary>
        private string GetComparisonError(string propertyName) => propertyName switch
        {
            nameof(StartingRange) => string.Format(CultureInfo.CurrentCulture, Resource.Validation_0_Must_Be_Between_1_2, nameof(StartingRange), StartingRangeMinimum, EndingRange),
            nameof(StartingPlot) => string.Format(CultureInfo.CurrentCulture, Resource.Validation_0_Must_Be_Between_1_2, nameof(StartingPlot), StartingPlotMinimum, EndingPlot),
            nameof(EndingRange) => string.Format(CultureInfo.CurrentCulture, Resource.Validation_0_Must_Be_Between_1_2, nameof(EndingRange), StartingRange, ParentMapRangesDeep),
            nameof(EndingPlot) => string.Format(CultureInfo.CurrentCulture, Resource.Validation_0_Must_Be_Between_1_2, nameof(EndingPlot), StartingPlot, ParentMapPlotsWide),
            _ => throw new ArgumentOutOfRangeException(nameof(propertyName)),
        };

        private void InvalidateCommands()
        {
            OkCommand.InvalidateCanExecute();
        }

        partial void OnStartingRangeChanged(uint value)
        {
            // The attribute validates only the changed property, so the partner whose bound just
            // moved is revalidated here to keep its error current.
            ValidateProperty(EndingRange, nameof(EndingRange));
            InvalidateCommands();
        }

        partial void OnStartingPlotChanged(uint value)
        {
            ValidateProperty(EndingPlot, nameof(EndingPlot));
            InvalidateCommands();
        }

        partial void OnEndingRangeChanged(uint value)
        {
            ValidateProperty(StartingRange, nameof(StartingRange));
            InvalidateCommands();
        }

        partial void OnEndingPlotChanged(uint value)
        {
            ValidateProperty(StartingPlot, nameof(StartingPlot));
            InvalidateCommands();
        }

        /// <summary>
        /// HasErrors covers all validated properties, so any out-of-range bound disables Ok.
        /// </summary>
        private bool CanSelectOk() => !HasErrors;

        [RelayCommand(CanExecute = nameof(CanSelectOk))]
        private async Task Ok()
        {
            await using var progressMessage = await ProgressMessage.ShowAsync(Properties.Resource.NewMapSubmapViewModel_Creating_sub_map).ConfigureAwait(true);
            try
            {
                // The uint bounds are cast to int for CreateSubMap, and the screen closes with the
                // parent project identifier paired with the new submap id.
                var submapId = await _mapCreate.CreateSubMap(Message.ParentMapInfo, Message.NewMapName, Message.NewMapDescription, (int)StartingRange, (int)StartingPlot, (int)EndingRange, (int)EndingPlot).ConfigureAwait(true);
                await progressMessage.TryHide().ConfigureAwait(true);
                await Message.Close((Message.ParentMapInfo.ProjectIdentifier, submapId)).ConfigureAwait(true);
            }

            catch (OperationCanceledException)
            {
                // Cancellation hides the progress message and closes with false, without logging
                // or notifying the user.
                await progressMessage.TryHide().ConfigureAwait(true);
                await Message.Close(false).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to create submap");
                await progressMessage.TryHide().ConfigureAwait(true);
                await Message.Close(false).ConfigureAwait(true);
                // The error is reported only after the screen has closed, and the notification's
                // result is discarded.
                _ = await UserNotification.ShowError(Resource.Something_went_wrong_when_creating_the_map, Resource.Error).ConfigureAwait(true);
            }
        }
    }
}
