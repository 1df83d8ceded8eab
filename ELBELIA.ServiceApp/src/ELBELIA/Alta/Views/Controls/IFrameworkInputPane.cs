using System.Runtime.InteropServices;
using Windows.Foundation;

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
        int Advise(nint pWindow, uint @event, out uint adviseCookie);
        [PreserveSig]
        int Unadvise(uint adviseCookie);

        [PreserveSig]
        int AdviseWithHresult(nint pWindow, uint @event, out uint adviseCookie);
        [PreserveSig]
        int UnadviseWithHresult(uint adviseCookie);

        /// <summary>
        /// The rectangle comes back in the Rect type from Windows.Foundation, not the WPF one.
        /// </summary>
        [PreserveSig]
        int GetLocation(out Rect prcInputPane);
    }
}
