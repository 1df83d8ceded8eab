/*
 * Keeps a WPF window's Win32 placement across runs: normal bounds, minimized and maximized
 * positions, and show state. The constructor hooks SourceInitialized, which restores a placement
 * from the JSON stored in application settings once the native handle exists, and Closing, which
 * reads the current placement and saves it as JSON. Each handler unhooks itself after its first
 * run. A nested class copies the native struct into plain properties so Json.NET can handle it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using static Windows.Win32.PInvoke;

namespace ELBELIA.ServiceApp.Views;

public class WindowPlacementHelper
{
    private readonly Window _window;

    public WindowPlacementHelper(Window window)
    {
        _window = window;

        // SourceInitialized is raised once the window's native handle has been created, which the
        // placement calls require.
        _window.Closing += WhenClosing;
        _window.SourceInitialized += WhenSourceInitialized;
    }

    /// <summary>
    /// Public so callers can also save outside Closing; a false return or any exception leaves the
    /// stored setting as it was.
    /// </summary>
    public void SaveWindowPosition()
    {
        try
        {
            // GetWindowPlacement requires length to be set to the struct size before it fills in
            // the rest.
            var placement = new WINDOWPLACEMENT { length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>() };
            if (!GetWindowPlacement(new HWND(new WindowInteropHelper(_window).Handle), ref placement))
                return;

            var serializablePlacement = SerializableWindowsPlacement.FromNative(placement);

            Properties.Settings.Default.WindowPlacement = Newtonsoft.Json.JsonConvert.SerializeObject(serializablePlacement,Newtonsoft.Json.Formatting.Indented);
            Properties.Settings.Default.Save();
        }
        catch
        {
        }
    }

    private void RestoreWindowPosition()
    {
        // With nothing stored yet, the window keeps its default position.
        if (string.IsNullOrEmpty(Properties.Settings.Default.WindowPlacement))
            return;

        try
        {
            var serializablePlacement = Newtonsoft.Json.JsonConvert.DeserializeObject<SerializableWindowsPlacement>(Properties.Settings.Default.WindowPlacement);
            var placement = serializablePlacement.ToNative();

            // Check for a valid placement
            if (placement.rcNormalPosition.Width == 0 || placement.rcNormalPosition.Height == 0)
                return;

            // length is not serialized, so it is set again before the call.
            placement.length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>();
            SetWindowPlacement(new HWND(new WindowInteropHelper(_window).Handle), in placement);
        }
        catch (Exception ex)
        {
            // Failures, including bad JSON, only log a warning and leave the window where WPF
            // placed it.
            Trace.TraceWarning("Failed to restore window position:\n" + ex.Message);
        }
    }

    private void WhenClosing(object sender, CancelEventArgs e)
    {
        SaveWindowPosition();
        // Only the first Closing event saves.
        _window.Closing -= WhenClosing;
    }

    private void WhenSourceInitialized(object sender, EventArgs e)
    {
        RestoreWindowPosition();
        _window.SourceInitialized -= WhenSourceInitialized;
    }

    /// <summary>
    /// Enum fields are stored as uint and the native point and rectangle as System.Drawing types;
    /// the assignments in both directions rely on conversions between those types and the native
    /// POINT and RECT.
    /// </summary>
    internal class SerializableWindowsPlacement
    {
        public uint Flags { get; set; }
        public uint ShowCmd { get; set; }
        public System.Drawing.Point MinPosition { get; set; }
        public System.Drawing.Point MaxPosition { get; set; }
        public System.Drawing.Rectangle NormalPosition { get; set; }

        public static SerializableWindowsPlacement FromNative(WINDOWPLACEMENT placement) => new()
        {
            Flags = (uint)placement.flags,
            ShowCmd = (uint)placement.showCmd,
            MinPosition = placement.ptMinPosition,
            MaxPosition = placement.ptMaxPosition,
            NormalPosition = placement.rcNormalPosition
        };

        public WINDOWPLACEMENT ToNative() => new()
        {
            flags = (WINDOWPLACEMENT_FLAGS)Flags,
            showCmd = (SHOW_WINDOW_CMD)ShowCmd,
            ptMinPosition = MinPosition,
            ptMaxPosition = MaxPosition,
            rcNormalPosition = NormalPosition
        };
    }
}
