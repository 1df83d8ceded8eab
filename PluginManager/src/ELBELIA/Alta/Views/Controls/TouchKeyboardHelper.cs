/*
 * Declares COM interop types for the Windows touch keyboard. One interface subscribes a handler to
 * the input pane and reads its screen rectangle as a RECT. Another toggles the keyboard for a
 * window handle. A delegate gives the shape of a callback that receives the covered window and the
 * covered area.
 */
namespace ELBELIA.Alta.Views.Controls
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;

    [ComImport]
    [Guid("5752238B-24F0-495A-82F1-2FD593056796")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFrameworkInputPane
    {
        /// <summary>
        /// PreserveSig makes each of these methods return its HRESULT as an int instead of
        /// throwing, so callers must check for a negative value themselves.
        /// </summary>
        [PreserveSig]
        int Advise(nint pWindow, nint pHandler, out uint adviseCookie);

        [PreserveSig]
        int AdviseWithHWND(nint hwnd, nint pHandler, out uint adviseCookie);

        /// <summary>
        /// Takes the cookie that Advise or AdviseWithHWND handed out, which ends that subscription.
        /// </summary>
        [PreserveSig]
        int Unadvise(uint adviseCookie);

        [PreserveSig]
        int GetLocation(out RECT prcInputPane);
    }

    /// <summary>
    /// The native screen rectangle in pixels, as edges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        /// <summary>
        /// With sequential layout, the order of these four fields must stay left, top, right,
        /// bottom to match the native structure.
        /// </summary>
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [ComImport]
    [Guid("37C994E7-432B-4834-A2F7-DCE1F13B834B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITipInvocation
    {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT from Toggle is turned into an exception by the
        /// interop layer.
        /// </summary>
        void Toggle(nint hwnd);
    }

    internal delegate void TouchKeyboardVisibilityHandler(Window occludedWindow, Rect occludedRect);

}
