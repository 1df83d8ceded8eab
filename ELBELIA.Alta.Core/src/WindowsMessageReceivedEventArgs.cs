/*
 * Wraps one window message passed to an IWindowView, with its handle, id and parameters. For
 * WM_DEVICECHANGE it also decodes the wparam event code into flags for device arrival and removal.
 */
using DorneBex.Wpf;

namespace ELBELIA.Alta;

public class WindowsMessageReceivedEventArgs
{
    public WindowsMessageReceivedEventArgs(nint windowHandle,
                                           int msg,
                                           nint wparam,
                                           nint lparam,
                                           bool handled,
                                           IWindowView sender)
    {
        WindowHandle = windowHandle;
        Msg = msg;
        Wparam = wparam;
        Lparam = lparam;
        Sender = sender;
        Handled = handled;
        // Only WM_DEVICECHANGE sets any of the three device flags; for every other message they
        // stay false.
        if (msg == Winuser.WM_DEVICECHANGE)
        {
            DeviceChange = true;
            // The wparam carries the device event code, which is compared as an int against the
            // DBT constants.
            int wp = (int)wparam;
            if (wp == Winuser.DBT_DEVICEARRIVAL)
            {
                UsbDeviceAdded = true;
            }
            else if (wp == Winuser.DBT_DEVICEREMOVECOMPLETE)
            {
                UsbDeviceRemoved = true;
            }
        }
    }
    

    public bool DeviceChange { get; }

    /// <summary>
    /// This is the only settable member, so handlers can mark the message as handled.
    /// </summary>
    public bool Handled { get; set; }
    public nint Lparam { get; }

    public int Msg { get; }

    public IWindowView Sender { get; }

    public bool UsbDeviceAdded { get; }
    public bool UsbDeviceRemoved { get; }
    public nint WindowHandle { get; }

    public nint Wparam { get; }
}
