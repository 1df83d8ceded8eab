/*
 * Declares COM interfaces, bound by GUID and called through IUnknown, that toggle an input pane
 * for a window handle and report where it sits. Alongside them are the native rectangle that
 * reports its location and a callback type that names the window and area it covers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace ELBELIA.Alta.Views.Controls;

[ComImport]
[Guid("37C994E7-432B-4834-A2F7-DCE1F13B834B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITipInvocation
{
    void Toggle(IntPtr hwnd);
}

[ComImport]
[Guid("5752238B-24F0-495A-82F1-2FD593056796")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFrameworkInputPane
{
    /// <summary>
    /// PreserveSig returns the HRESULT as the int result instead of turning failures into
    /// exceptions, so callers must check it. The cookie from Advise or AdviseWithHWND is the value
    /// Unadvise takes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Advise([InAttribute] IntPtr pWindow, [InAttribute] IntPtr pHandler, out uint adviseCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int AdviseWithHWND([InAttribute] IntPtr hwnd, [InAttribute] IntPtr pHandler, out uint adviseCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Unadvise([InAttribute] uint adviseCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetLocation(out RECT prcInputPane);
}

/// <summary>
/// The native screen rectangle in pixels, as edges.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

internal delegate void TouchKeyboardVisibilityHandler(Window occludedWindow, Rect occludedRect);
