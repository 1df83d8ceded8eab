/*
 * Defines the data types and string keys that parts of the application exchange, several through
 * the toolkit's weak-reference messenger. Most types are plain carriers for countdown settings,
 * four-row setup, list-view columns, map import paths, plot positions and trait input validation.
 * A few derive from AsyncMessage for leaving harvest or navigating back. TitleBarMessage keeps
 * static state across sends. Notifications holds string constants, most equal to their own member
 * name; the GUID-based fields get a new value on each run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta.Messaging
{
     
    public class CountdownCycleData
    {
        public CountdownCycleData(bool countdownChecked, CountdownDisplay countdownDisplay,
            bool fixedStyleChecked, ButtonSize floatingSize, bool rightPositionChecked, ushort countdownTime)
        {
            InCountdownMode = countdownChecked;
            CountdownDisplay = countdownDisplay;
            IsFixedStyle = fixedStyleChecked;
            FloatingSize = floatingSize;
            InRightPosition = rightPositionChecked;
            CountdownTime = countdownTime;
        }

        /// <summary>
        /// Default settings are countdown mode on, countdown display, fixed style, medium floating
        /// size, not in the right position, and a countdown time of 8.
        /// </summary>
        public CountdownCycleData()
        {
            InCountdownMode = true;
            CountdownDisplay = CountdownDisplay.Countdown;
            IsFixedStyle = true;
            FloatingSize = ButtonSize.Medium;
            InRightPosition = false;
            CountdownTime = 8;
        }

        public CountdownDisplay CountdownDisplay { get; set; }
        public ushort CountdownTime { get; set; }
        public ButtonSize FloatingSize { get; set; }
        public bool InCountdownMode { get; set; }
        public bool InRightPosition { get; set; }
        public bool IsFixedStyle { get; set; }


        /// <summary>
        /// Value equality over all six settings; the exact type check means a subclass instance
        /// never equals a base instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((CountdownCycleData) obj);
        }


        protected bool Equals(CountdownCycleData other)
        {
           return CountdownDisplay == other.CountdownDisplay
                && CountdownTime == other.CountdownTime
                && FloatingSize == other.FloatingSize
                && InCountdownMode.Equals(other.InCountdownMode)
                && InRightPosition.Equals(other.InRightPosition)
                && IsFixedStyle.Equals(other.IsFixedStyle);
        }
    }

    /// <summary>
    /// Marks these strings as not meant for translation, so localization tooling leaves them alone.
    /// </summary>
    [Localizable(false)]
    public class FourRowEnable
    {
        public static readonly string EnableGeneration = "GenerateFourRow";

        /// <summary>
        /// A static readonly field initializes once per type load, so this GUID string stays fixed
        /// within one run but differs between runs.
        /// </summary>
        public static readonly string Token = Guid.NewGuid().ToString();
    }

    public class FourRowSetup
    {
        /// <summary>
        /// The storage is fixed at construction, while MapInfo can be replaced on the same instance
        /// later.
        /// </summary>
        public FourRowSetup(IMapStorage mapStorage, MapInfo mapInfo)
        {
            MapStorage = mapStorage;
            MapInfo = mapInfo;
        }

        public IMapStorage MapStorage { get; }

        public MapInfo MapInfo { get; set; }
    }

    /// <summary>
    /// Sent when stored data changed in a way the displays showing it should redraw.
    /// </summary>
    public class DisplayRefresh
    {
    }

    public class HarvestExitPendingMessage : AsyncMessage
    {
        public bool Cancel { get; set; }
    }

    public class HarvestExitingMessage : AsyncMessage
    {
    }

    /// <summary>
    /// Carries a WPF Key together with its ModifierKeys flags, which can combine several modifiers
    /// such as Control and Shift.
    /// </summary>
    public class KeyEventMessage
    {
        public KeyEventMessage(Key key, ModifierKeys modifierKeys)
        {
            Key = key;
            ModifierKeys = modifierKeys;
        }

        public Key Key { get; }
        
        public ModifierKeys ModifierKeys { get; }
    }

    public class ListViewPayload
    {
        /// <summary>
        /// The caller's dictionary and list are stored by reference, so later changes the caller
        /// makes to them show through this payload.
        /// </summary>
        public ListViewPayload(Dictionary<Trait, RepetitiveId> traitColumns, IList<Identifier> identifierColumns,
            Units displayUnits)
        {
            TraitColumns = traitColumns;
            IdentifierColumns = identifierColumns;
            DisplayUnits = displayUnits;
        }

        public IList<Identifier> IdentifierColumns { get; }

        public Units DisplayUnits { get; }

        public Dictionary<Trait, RepetitiveId> TraitColumns { get; }
    }

    public class MapData
    {
        /// <summary>
        /// Only the path is stored; nothing is read from it or checked here.
        /// </summary>
        public MapData(string csvPathAndName)
        {
            ImportFilePath = csvPathAndName;
        }

        public string ImportFilePath { get; set; }
    }

    public sealed class NavigatingBackMessage : AsyncMessage
    {
    }

    public static class Notifications
    {
        /// <summary>
        /// This is a fresh GUID string each run, so it cannot equal any fixed string key below.
        /// </summary>
        public static readonly string RangeRowDataResponse = Guid.NewGuid().ToString();

        /// <summary>
        /// Keys built with nameof equal the member name, so renaming the member changes the string;
        /// keys set to literals, such as IsTraitEdit, keep their string whatever the member is
        /// called.
        /// </summary>
        public const string CloseFloatingButton = nameof(CloseFloatingButton);

        public const string ConfirmShutdown = nameof(ConfirmShutdown);

        public const string CountdownCycleData = nameof(CountdownCycleData);

        public const string CountdownStarted = nameof(CountdownStarted);

        public const string DisconnectDevice = nameof(DisconnectDevice);

        public const string EditMoistureCurve = nameof(EditMoistureCurve);

        public const string EnterPressed = nameof(EnterPressed);

        public const string ExportFile = nameof(ExportFile);

        public const string FourRowGenerationComplete = nameof(FourRowGenerationComplete);

        public const string GraphDisplayIdResponse = nameof(GraphDisplayIdResponse);

        public const string HarvestSetupData = nameof(HarvestSetupData);

        public const string HarvestSetupSelect = nameof(HarvestSetupSelect);

        public const string HideFloatingButton = nameof(HideFloatingButton);

        public const string ImportFile = nameof(ImportFile);

        public const string InvalidateGridMap = nameof(InvalidateGridMap);

        public const string InvalidateLicense = nameof(InvalidateLicense);

        public const string IsTraitEdit = "TraitEdit";

        public const string ItemAdded = nameof(ItemAdded);

        public const string LoadListViewColumns = nameof(LoadListViewColumns);

        public const string MoistureCurveCopy = nameof(MoistureCurveCopy);

        public const string MoistureCurveResponse = nameof(MoistureCurveResponse);

        public const string OverlayEnterPressed = "OverlayEnter";

        public const string PerformCycle = nameof(PerformCycle);

        public const string RangeHasError = nameof(RangeHasError);

        public const string RangeWithoutError = nameof(RangeWithoutError);

        public const string RefreshGraphSuggested = "RefreshGraph";

        public const string RefreshLoadedPlugins = nameof(RefreshLoadedPlugins);

        public const string RefreshMoistureCurves = nameof(RefreshMoistureCurves);

        public const string Reset = "ResetHarvestSetup";

        public const string ResetLocationLightbox = "resetLocationLightBox";

        public const string ResetTraitFocus = nameof(ResetTraitFocus);

        public const string RowHasError = nameof(RowHasError);

        public const string RowWithoutError = nameof(RowWithoutError);

        public const string SelectedPlotResponse = nameof(SelectedPlotResponse);

        public const string SendTraits = "MaxTrait";

        public const string ShowFloatingButton = nameof(ShowFloatingButton);

        public const string ShowMapsList = nameof(ShowMapsList);

        public const string SlideInTraitPanel = nameof(SlideInTraitPanel);

        public const string SlideOutTraitPanel = nameof(SlideOutTraitPanel);

        public const string StartHarvest = nameof(StartHarvest);

        public const string StopNavigatingBack = "StopNavigation";

        public const string ToggleQuadSidebarVisibility = nameof(ToggleQuadSidebarVisibility);

        public const string TraitInfo = nameof(TraitInfo);

        public const string TraitInfoForCopy = nameof(TraitInfoForCopy);

        public const string TraitInputValidation = nameof(TraitInputValidation);

        public const string TraitListNotifyInHarvest = "InHarvest";

        public const string TraitRequest = "TraitsRequest";

        public const string TraitResponse = "TraitSelectedResponse";

        public const string TraitsSelected = nameof(TraitsSelected);

        public const string TraitTemplateSet = nameof(TraitTemplateSet);

        public const string TwinEnabledResponse = nameof(TwinEnabledResponse);

        public const string ZoomInButton = nameof(ZoomInButton);

        public const string ZoomOutButton = nameof(ZoomOutButton);
    }

    public class RangeRowData
    {
        /// <summary>
        /// Range and row arrive as strings here, unlike SelectedPlotPositionData, which takes them
        /// as integers.
        /// </summary>
        public RangeRowData(string range, string row, MapInfo currentMapInfo)
        {
            Range = range;
            Row = row;
            CurrentMapInfo = currentMapInfo;
        }

        public MapInfo CurrentMapInfo { get; set; }

        public string Range { get; }

        public string Row { get; }
    }

    public class SelectedPlotPositionData
    {
        public SelectedPlotPositionData(int range, int row)
        {
            Range = range;
            Row = row;
        }

        public int Range { get; }

        public int Row { get; }
    }

    public class TitleBarMessage
    {
        /// <summary>
        /// Both are shared by every instance: the last title text sent, stored without the postfix,
        /// and the postfix itself.
        /// </summary>
        private static string _lastTitle;
        private static string _titleBarPostfix;

        public TitleBarMessage(string title)
        {
            Title = title;
        }

        /// <summary>
        /// This form builds a request with RequestTitle set and no Title.
        /// </summary>
        public TitleBarMessage()
        {
            RequestTitle = true;
        }

        // The message is a request for the current title
        public bool RequestTitle { get; set; }

        public string Title { get; set; }

        // All following title will be appended by this
        public static string TitleBarPostfix
        {
            get => _titleBarPostfix;
            // Changing the postfix resends the last title at once. If no title has been set yet,
            // null concatenated with the postfix sends just the postfix; with a postfix of " *",
            // the title becomes " *".
            set
            {
                _titleBarPostfix = value;
                SetTitleBar(_lastTitle);
            }
        }

        public static TitleBarMessage SetTitleBar(string titleBarText)
        {
            // The raw text is saved without the postfix, so a later postfix change rebuilds from
            // it instead of stacking postfixes. For example, "Map" with the postfix " *" sends
            // "Map *" but stores "Map".
            var title = _titleBarPostfix != null ? titleBarText + _titleBarPostfix : titleBarText;
            _lastTitle = titleBarText;
            var message = new TitleBarMessage(title);
            // Recipients run during Send, so the returned message reflects any changes they made
            // to it.
            WeakReferenceMessenger.Default.Send(message);
            return message;
        }
    }

    /// <summary>
    /// A plain mutable carrier with no logic; every property has a public setter, so whoever holds
    /// the instance can change any field.
    /// </summary>
    public class TraitInputValidation
    {
        public string TraitName { get; set; }

        public bool MoveFocus { get; set; }

        public bool ReachedEnd { get; set; }

        public bool Handled { get; set; }

        public bool InputError { get; set; }

        public string TraitValue { get; set; }
    }
}
