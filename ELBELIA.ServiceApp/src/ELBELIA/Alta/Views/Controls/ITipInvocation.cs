/*
 * Declares a COM interface, bound by its GUID, whose Toggle call takes a window handle.
 */
using System.Runtime.InteropServices;

namespace ELBELIA.Alta.Views.Controls
{
    [ComImport]
    [Guid("37C994E7-432B-4834-A2F7-DCE1F13B834B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITipInvocation
    {
        void Toggle(nint hwnd);
    }
}
