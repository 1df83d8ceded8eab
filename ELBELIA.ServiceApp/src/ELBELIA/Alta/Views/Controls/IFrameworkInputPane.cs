using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace ELBELIA.Alta.Views.Controls
{
    /// <summary>
    /// COM interface for the touch input pane. PreserveSig means the HRESULT is returned instead of
    /// thrown.
    /// </summary>
    [Guid("5752238B-24F0-495A-82F1-2FD593056796")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    interface IFrameworkInputPane
    {
        [PreserveSig]
        int Advise(nint pWindow, nint pHandler, out uint adviseCookie);
        [PreserveSig]
        int AdviseWithHWND(nint hwnd, nint pHandler, out uint adviseCookie);

        [PreserveSig]
        int Unadvise(uint adviseCookie);

        /// <summary>
        /// The rectangle comes back as the native RECT of integer edges, not the WPF Rect.
        /// </summary>
        [PreserveSig]
        int GetLocation(out RECT prcInputPane);
    }
}
