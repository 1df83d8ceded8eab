/*
 * Defines two public enums for the WPF layer: ButtonVisibility, a four-value setting for buttons
 * with bound commands, and ButtonIcons, a long-based Flags set of icon names. ButtonIcons has
 * three numeric bands: icon numbers 1 to 75, the single-bit Custom values 128 to 4096, and
 * implicitly numbered names counting up from About at 8192. Because the numbered band stays below
 * 128, a numbered icon can be OR-ed with Custom bits and read back from the low seven bits.
 */
using System;
using System.Windows;

namespace DorneBex.Wpf
{
    #region Enum

    /// <summary>
    /// The visibility flag for the the Buttons with
    /// commands bound to it
    /// </summary>
    public enum ButtonVisibility
    {
        /// <summary>
        /// Default is 0, so it is the value a ButtonVisibility field or array element holds before
        /// anything is assigned.
        /// </summary>
        Default = 0,
        Always = 1,
        HasCommand = 2,
        HasCommandAndCanExecute = 3
    }

    /// <summary>
    /// A list of images available to the display object
    /// </summary>
    [Flags]
    public enum ButtonIcons : long
    {
        /// <summary>
        /// None is 0, the default of an unassigned ButtonIcons value; the icons below run
        /// consecutively from 1 to 75 as plain counts, not bit positions.
        /// </summary>
        None = 0,
        OK = 1,
        Question = 2,
        Delete = 3,
        Plug = 4,
        Import = 5,
        Export = 6,
        Internet = 7,
        Phone = 8,
        Success = 9,
        Failure = 10,
        Folder = 11,
        Warning = 12,
        Wrench = 13,
        Next = 14,
        CompanyLogo = 15,
        Diagnostics = 16,
        Save = 17,
        Undo = 18,
        Copy = 19,
        Edit = 20,
        New = 21,
        Add = 22,
        Harvest3D = 23,
        NoteTaking3D = 24,
        Resume = 25,
        Busy = 26,
        Weight = 27,
        TestWeight = 28,
        Moisture = 29,
        Health = 30,
        LevelDetect = 31,
        Actuator = 32,
        Map = 33,
        Graph = 34,
        SpreadSheet = 35,
        GraphInfo = 36,
        TenKey = 37,
        DateTime = 38,
        Compass = 39,
        Lock = 40,
        Magnify = 41,
        Refresh = 42,
        ZoomIn = 43,
        ZoomOut = 44,
        Timer = 45,
        Home = 46,
        Cycle = 47,
        Back = 48,
        Quad = 49,
        Pencil = 50,
        Satellite3D = 51,
        Diagnostics3D = 52,
        Printer3D = 53,
        Setup3D = 54,
        Satellite = 55,
        Printer = 56,
        Harvest = 57,
        Maps3D = 58,
        Barcode = 59,
        LineGraph = 60,
        Eye = 61,
        Placemark = 62,
        Trait = 63,
        Unplugged = 64,
        Terminal = 65,
        Cloud = 66,
        Forest = 67,
        Settings = 68,
        Gear = 69,
        Bluetooth = 70,
        Info = 71,
        Sun = 72,
        Road = 73,
        Pedestrian = 74,
        Check = 75,
        /// <summary>
        /// Custom1 through Custom6 are the single bits 2^7 through 2^12, and 75 is below 128, so
        /// Check | Custom1 = 75 + 128 = 203, and 203 &amp; 127 gives back 75.
        /// </summary>
        Custom1 = 128,
        Custom2 = 256,
        Custom3 = 512,
        Custom4 = 1024,
        Custom5 = 2048,
        Custom6 = 4096,
        /// <summary>
        /// Icons named by ButtonIconConverter and other callers beyond the numbered set. They start
        /// above the Custom bits, so neither the numbered icons nor the Custom values change.
        /// </summary>
        About = 8192,
        /// <summary>
        /// Each name from here on is the previous value plus one: Accept is 8193 and ActuatorIcon
        /// 8194, through Zoom at 8266. The offset from About never reaches 128, so none of these
        /// sets a Custom bit; inserting a name here shifts every later value.
        /// </summary>
        Accept,
        ActuatorIcon,
        AddUser,
        ApplicationMenu,
        BackToTop,
        Battery,
        BatteryCharging,
        Camera,
        Cancel,
        Clear,
        ClearFilter,
        Close,
        CycleCount,
        Done,
        DownArrow,
        Draggable,
        Email,
        Filter,
        FirstPage,
        Forward,
        Gamertag,
        GeneralCancel,
        Help,
        Insert,
        Key,
        LastPage,
        Logo,
        Mail,
        Mark,
        Menu,
        Monitor,
        MoreHorizontal,
        MoreVertical,
        NewTrait,
        NoIcon,
        NotAssigned,
        Note,
        Open,
        Pause,
        Play,
        Plus,
        PlusCircle,
        Policy,
        Print,
        ProcessingActivity,
        ProgressFifth,
        ProgressFirst,
        ProgressFourth,
        ProgressSecond,
        ProgressSixth,
        ProgressThird,
        Remove,
        Restart,
        SaveAll,
        SaveAs,
        Scale,
        Scan,
        Search,
        Sort,
        SortAZ,
        SortRevert,
        SortZA,
        Start,
        Stop,
        Trash,
        TrialLogo,
        Unlock,
        UpArrow,
        User,
        UserInput,
        Users,
        View,
        Web,
        Zoom,
    }

    #endregion
}
