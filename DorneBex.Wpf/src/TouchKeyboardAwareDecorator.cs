/*
 * Shifts its single child vertically so the focused editable control stays above the Windows touch
 * keyboard, and shows or hides that keyboard as focus moves. Once the parent window loads, it
 * registers touch-keyboard visibility handlers and focus handlers on it. The visibility handlers
 * record the occluded rectangle and window, set KeyboardShowing and call InvalidateArrange;
 * ArrangeOverride then asks CalculateContentShift for an offset and arranges the child at it.
 * Showing uses a COM toggle on the keyboard host, with a TabTip process launch as fallback.
 * Whether focus should show the keyboard depends on touch and key timing and on a
 * physical-keyboard check that combines keyboard capabilities, a WMI keyboard count and registry
 * device hints.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using Windows.Devices.Input;

namespace DorneBex.Wpf;

/// <summary>
/// Automatically resizes as needed when a touch keyboard toggles.
/// </summary>
public partial class TouchKeyboardAwareDecorator : Decorator
{
    public TouchKeyboardAwareDecorator()
    {
    }

    #region OccludedWindow

    /// <summary>
    /// Static, so every instance shares the last reported rectangle. A zero height here makes
    /// ArrangeOverride enlarge the arrange size instead of keeping it.
    /// </summary>
    private static Rect _occludedRect;
    /// <summary>
    /// Offset given to the child in the last arrange, where negative values move content up; it is
    /// also passed to event subscribers.
    /// </summary>
    private double _currentShift;
    /// <summary>
    /// Window the keyboard covers, set by the visibility handlers and by each focus change;
    /// CalculateContentShift measures positions and window size against it.
    /// </summary>
    private Window? _occludedWindow;

    /// <summary>
    /// Raised before the decorator reacts; a subscriber that sets Handled skips the shift, the
    /// forced hide and the password re-show for that notification.
    /// </summary>
    public event EventHandler<KeyboardShowingChangedEventArgs>? KeyboardShowingChanged;

    private void HandleTouchKeyboardShowing(Window occludedWindow, Rect occludedRect)
    {
        Trace.WriteLine($"Keyboard showing {Keyboard.FocusedElement}" +
            $" Shift: {_currentShift}");

        KeyboardShowing = true;

        var eventArgs = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, true);
        KeyboardShowingChanged?.Invoke(this, eventArgs);

        if(eventArgs.Handled)
        {
            return;
        }

        // An unexpected showing is hidden only while content is unshifted; with a shift in place
        // it is treated as expected.
        if(!IsSupportedTouchKeyboardInputItem(Keyboard.FocusedElement)
            && Math.Abs(_currentShift) < double.Epsilon)
        {
            // Unexpected keyboard showing, hide again
            // ... if the user wasn't trying to click the task bar focus the window (forcing keyboard hide) previously
            if(!ReferenceEquals(_lastForceHide, Keyboard.FocusedElement)
                || (_lastForceHideTime.ElapsedMilliseconds < 800
                    && ReferenceEquals(Keyboard.FocusedElement, Application.Current.MainWindow)))
            {
                // Reached when focus differs from the element hidden last time, or when the main
                // window is focused again within 800 ms of that hide; a later repeat on the same
                // element leaves the keyboard showing.
                Trace.WriteLine("Forcing keyboard hide because focusedelement does not need it");
                _lastForceHide = Keyboard.FocusedElement;
                _lastForceHideTime.Restart();

                ToggleKeyboard();
            }
            else
            {
                Trace.WriteLine("Keyboard was already forced hidden previously");
            }
            return;
        }
        // Clearing the marker lets the next unexpected showing be forced hidden again on any
        // element.
        _lastForceHide = null;

        _occludedRect = occludedRect;
        _occludedWindow = occludedWindow;
        // The next arrange reads the rectangle and window stored just above.
        InvalidateArrange();
    }

    /// <summary>
    /// Restarted at each forced hide and read only by the 800 ms main-window check.
    /// </summary>
    private readonly Stopwatch _lastForceHideTime = new();

    /// <summary>
    /// KeyboardShowing is already false when the re-arrange runs, so CalculateContentShift returns
    /// zero and content drops back.
    /// </summary>
    private void HandleTouchKeyboardHiding(Window occludedWindow, Rect occludedRect)
    {
        KeyboardShowing = false;

        var eventArgs = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, false);
        KeyboardShowingChanged?.Invoke(this, eventArgs);

        if(eventArgs.Handled)
        {
            return;
        }

        _occludedRect = occludedRect;
        _occludedWindow = occludedWindow;
        InvalidateArrange();

        // With a PasswordBox focused, the first hiding re-shows the keyboard and sets the flag,
        // and the next hiding only clears it, so re-shows alternate with hides; any other focus
        // clears the flag.
        if(Keyboard.FocusedElement is PasswordBox)
        {
            if(!_autoReshowPasswordKeyboard)
            {
                ShowTouchKeyboard();
                _autoReshowPasswordKeyboard = true;
            }
            else
            {
                _autoReshowPasswordKeyboard = false;
            }
        }
        else
        {
            _autoReshowPasswordKeyboard = false;
        }
    }

    #endregion OccludedWindow

    #region Overrides

    /// <summary>
    /// Example: with shift -120, final height 800 and a zero-height rectangle, the child is
    /// arranged at y = -120 with height 920, so its bottom still meets the decorator's bottom.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        if(Child is { } child)
        {
            // Stored on every arrange, so the next CalculateContentShift starts from this value.
            _currentShift = CalculateContentShift();
            if(Math.Abs(_occludedRect.Height) < double.Epsilon)
            {
                // Expand to fill content
                // This could result in the window growing off the screen if
                // the window didn't fit properly before the keyboard appeared.
                finalSize = new Size(finalSize.Width, finalSize.Height + Math.Abs(_currentShift));
            }

            child.Arrange(new Rect(new Point(0, _currentShift), finalSize));
        }
        return finalSize;
    }

    /// <summary>
    /// Returns zero unless the keyboard is showing and focus is inside this decorator. Otherwise it
    /// starts from the current shift and either pulls content down when the element's top is above
    /// the decorator, or pushes it up until the element's bottom meets the keyboard top, by no more
    /// than the element's distance from the window top.
    /// </summary>
    private double CalculateContentShift()
    {
        double currentShift = 0;

        if(KeyboardShowing
            && Keyboard.FocusedElement is FrameworkElement focusedElement
            && IsAncestorOf(focusedElement))
        {
            currentShift = _currentShift;

            // focusTop is window-relative and already includes the current shift; currentFocusTop
            // is relative to this decorator.
            var focusTransform = focusedElement.TransformToVisual(_occludedWindow);
            var focusPoint = focusTransform.Transform(new(0,0));
            var focusTop = focusPoint.Y;

            var relativeFocusTransform = focusedElement.TransformToVisual(this);
            var relativeFocusPoint = relativeFocusTransform.Transform(new(0,0));
            var currentFocusTop = relativeFocusPoint.Y;

            // Example: shift -200 with the element top at -30 gives -200 - (-30) = -170, moving
            // content down 30.
            if(currentFocusTop < 0)
            {
                // We've over shifted.  Dial back
                currentShift = _currentShift - currentFocusTop;
            }
            else
            {
                var itemBottom = focusedElement.RenderSize.Height + focusTop;

                // Uses the reported keyboard height when there is one; a zero height falls back to
                // 40% of window height in landscape and 60% in portrait.
                var keyboardTop = _occludedRect.Height > 0
                    ? _occludedWindow!.ActualHeight - _occludedRect.Height
                    : _occludedWindow!.ActualWidth > _occludedWindow.ActualHeight
                        //[landscape] docked?  in this case height is 0
                        ? _occludedWindow.ActualHeight * .4
                        //[portait] guess the half the display?
                        : _occludedWindow.ActualHeight * .6;

                if(itemBottom > keyboardTop)
                {
                    // Example: window 1000 high and keyboard 400 give keyboardTop 600; an element
                    // spanning 650 to 680 at shift 0 gives -80. Had focusTop been 50, the result
                    // would be capped at -50.
                    var desiredShift = (keyboardTop - itemBottom) + _currentShift;
                    currentShift = Math.Abs(desiredShift) > focusTop
                        //Don't shift off the top of the screen
                        ? -focusTop
                        : desiredShift;
                }
            }
        }

        return currentShift;
    }

    #endregion Overrides

    #region Mouse handling

    /// <summary>
    /// Records every touch; the log line appears only on the first touch after LastTouchEvent was
    /// reset to DateTime.MinValue.
    /// </summary>
    protected override void OnPreviewTouchDown(TouchEventArgs e)
    {
        base.OnPreviewTouchDown(e);

        if(LastTouchEvent == DateTime.MinValue)
        {
            Trace.WriteLine("Touch input detected.");
        }

        LastTouchEvent = DateTime.Now;
    }

    /// <summary>
    /// A key press while the keyboard is hidden and more than 2 seconds after a touch resets the
    /// touch time, and records a confirmation time when a physical keyboard is detected; with no
    /// recorded touch nothing happens.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if(!KeyboardShowing && LastTouchEvent != DateTime.MinValue && (DateTime.Now - LastTouchEvent).TotalSeconds > 2)
        {
            Trace.WriteLine("Physical keyboard input detected");
            LastTouchEvent = DateTime.MinValue;

            if(PhysicalKeyboardPresent)
            {
                _physicalKeyboardConfirmed = DateTime.Now;
            }
        }
    }
    #endregion Mouse handling

    #region Mouse handling hueristic

    /// <summary>
    /// Example: a touch 30 s ago with the last confirmation 90 s ago gives true; a confirmation 20
    /// s ago gives false. With LastTouchEvent at DateTime.MinValue the elapsed time is huge, so the
    /// result is false unless the keyboard is showing after a touch.
    /// </summary>
    protected bool IsTouchKeyboardLikelyNeeded
    {
        get
        {
            if(KeyboardShowing && LastTouchEvent != DateTime.MinValue)
            {
                return true;
            }

            if((DateTime.Now - LastTouchEvent).TotalMinutes < 2)
            {
                if((DateTime.Now - _physicalKeyboardConfirmed).TotalMinutes > 1)
                {
                    return true;
                }
            }

            return false;
        }
    }

    #endregion Mouse handling hueristic

    #region TouchKeyboard toggling / event listening

    /// <summary>
    /// Without a parent window at initialization nothing is wired up, so no keyboard events reach
    /// this decorator.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        var parentWindow = Window.GetWindow(this);
        if(parentWindow is null)
        {
            return;
        }
        parentWindow.Loaded += ParentWindowLoaded;
    }

    /// <summary>
    /// Unsubscribes after registering so the handlers are added only once; a registration failure
    /// is logged and the unsubscribe still runs.
    /// </summary>
    private void ParentWindowLoaded(object sender, RoutedEventArgs e)
    {
        if(sender is not Window parentWindow)
        {
            return;
        }

        try
        {
            TouchKeyboardEventManager.AddHandlers(parentWindow,
                new TouchKeyboardVisibilityHandler(HandleTouchKeyboardShowing),
                new TouchKeyboardVisibilityHandler(HandleTouchKeyboardHiding));
            Keyboard.AddGotKeyboardFocusHandler(parentWindow, HandleKeyboardFocus);
            Keyboard.AddLostKeyboardFocusHandler(parentWindow, HandleKeyboardLostFocus);
        }
        catch(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        parentWindow.Loaded -= ParentWindowLoaded;
    }

    /// <summary>
    /// Falls back to launching the keyboard process in the background only when the COM toggle
    /// throws; launch exceptions are logged.
    /// </summary>
    public void ShowTouchKeyboard()
    {
        if(!ToggleKeyboard())
        {
            Trace.WriteLine("Failed to toggle touch keyboard, manually starting keyboard process");
            StartTouchkeyboardProcess()
                .SafeFireAndForget(static ex => Trace.WriteLine("Unable to start keyboard process:" + ex.ToString()));
        }
    }

    /// <summary>
    /// Static guard that makes further calls return early while a launch is underway; it is cleared
    /// after Process.Start returns.
    /// </summary>
    private static bool _startingKeyboardProcess;

    /// <summary>
    /// Returns true when a launch is already underway or is done here, and false when a TabTip
    /// process already exists.
    /// </summary>
    private static async Task<bool> StartTouchkeyboardProcess()
    {
        if(_startingKeyboardProcess)
        {
            Trace.WriteLine("Touch keyboard process is already starting");
            return true;
        }

        var process = Process.GetProcessesByName("TabTip").FirstOrDefault();
        if(process is null)
        {
            Trace.WriteLine("Starting keyboard process");
            _startingKeyboardProcess = true;
            return await Task.Run(() =>
            {
                process = Process.Start(@"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe");
                Trace.WriteLine($"Touch keyboard process started. Exited: {process?.HasExited}");
                _startingKeyboardProcess = false;
                return true;
            });
        }

        Trace.WriteLine("Failed to show keyboard, but process is running");
        return false;
    }

    /// <summary>
    /// Toggles only while KeyboardShowing is true, so this call never shows the keyboard; returns
    /// whether a toggle was made.
    /// </summary>
    public bool HideKeyboard()
    {
        return KeyboardShowing && ToggleKeyboard();
    }

    /// <summary>
    /// Creates the host COM object, toggles with the desktop window handle and releases it; any
    /// exception is logged and returned as false, which ShowTouchKeyboard uses to choose its
    /// fallback.
    /// </summary>
    private bool ToggleKeyboard()
    {
        try
        {
            Trace.WriteLine(KeyboardShowing ? "Hiding touch keyboard" : "Showing touch keyboard");
            var tipInvocation = (ITipInvocation) new UIHostNoLaunch();
            tipInvocation.Toggle(GetDesktopWindow());
            Marshal.ReleaseComObject(tipInvocation);
            return true;
        }
        catch(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
            return false;
        }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("37c994e7-432b-4834-a2f7-dce1f13b834b")]
    interface ITipInvocation
    {
        void Toggle(IntPtr hwnd);
    }

    /// <summary>
    /// The touch keyboard host's COM class; it implements ITipInvocation.
    /// </summary>
    [ComImport, Guid("4ce576fa-83dc-4f88-951c-9d0782b4e376")]
    class UIHostNoLaunch
    {
    }

    [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
    static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// Set only by the visibility handlers; ToggleKeyboard leaves it alone, so it reflects the last
    /// notification.
    /// </summary>
    public bool KeyboardShowing { get; private set; }
    /// <summary>
    /// Static, so touch timing is shared across instances; DateTime.MinValue means no touch since
    /// physical typing was last detected.
    /// </summary>
    public static DateTime LastTouchEvent { get; private set; }
    /// <summary>
    /// Lets HandleKeyboardFocus skip hiding when the same element is focused again.
    /// </summary>
    IInputElement? _lastKeyboardFocus;
    private bool _autoReshowPasswordKeyboard;
    /// <summary>
    /// Element focused at the last forced hide, or null after an expected showing.
    /// </summary>
    IInputElement? _lastForceHide;

    /// <summary>
    /// Computed by CheckIfMesaDevice on the first read of IsMesa2 and reused afterwards.
    /// </summary>
    private static Nullable<bool> _isMesa2;
    public static bool IsMesa2
    {
        get
        {
            if(_isMesa2 is null)
            {
                _isMesa2 = CheckIfMesaDevice();
                if(_isMesa2.GetValueOrDefault())
                {
                    Trace.WriteLine("Running on a MESA");
                }
            }
            return _isMesa2.Value;
        }
    }

    /// <summary>
    /// Set by CheckIfMesaDevice, so it is only meaningful once IsMesa2 has been read.
    /// </summary>
    private static Nullable<bool> _isMesa3;

    /// <summary>
    /// Reads OSType under the DorneBex key in the 64-bit registry view first: a value containing
    /// mesa returns true unless it also contains pro, which returns false. Otherwise the BIOS
    /// product name and family decide; any outer exception returns false.
    /// </summary>
    private static bool CheckIfMesaDevice()
    {
        try
        {
            try
            {
                var hkey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = hkey.OpenSubKey(@"SOFTWARE\DorneBex");

                var osType = key?.GetValue("OSType") as string;
                var lowerOsType = osType?.ToLower();
                if(lowerOsType?.Contains("mesa") == true)
                {
                    if(lowerOsType.Contains("pro"))
                    {
                        return false;
                    }
                    if(lowerOsType.Contains("3"))
                    {
                        _isMesa3 = true;
                    }
                    return true;
                }

                if(key is not null)
                {
                    Trace.WriteLine("OSTYPE: " + lowerOsType + " Key: " + key.Name);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        
            // Reset before the BIOS checks, so from here only the MS3 product-name match sets it.
            _isMesa3 = null;

            using var keyBios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        
        
            var productName = keyBios?.GetValue("SystemProductName") as string;
            if(productName?.ToLower().Contains("mesa") == true)
            {
                return true;
            }
            Trace.WriteLine("ProductName: " + productName);
            // Case-sensitive and space-delimited, unlike the lowercase mesa checks.
            if(productName?.Contains(" MS3 ") == true)
            {
                _isMesa3 = true;
                return true;
            }

            productName = keyBios?.GetValue("SystemFamily") as string;
            if(productName?.ToLower().Contains("mesa") == true)
            {
                return true;
            }
            Trace.WriteLine("Family: " + productName);
        }
        catch(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
        return false;
    }
    #endregion TouchKeyboard toggling / event listening

    #region Keyboard event handling

    /// <summary>
    /// Queried once, only on IsMesa2 devices, and reused by later reads.
    /// </summary>
    int? _mesa2KeyboardCount;

    /// <summary>
    /// Only ever set to false, which short-circuits all later reads; true is never cached.
    /// </summary>
    private bool? _physicalKeyboardPresent;
    /// <summary>
    /// Returns false when capabilities report no keyboard, or when reading them throws and WMI
    /// finds none. On IsMesa2 devices it also returns false for three or fewer keyboards, or for
    /// exactly four when _isMesa3 is true; otherwise it returns true.
    /// </summary>
    public bool PhysicalKeyboardPresent
    {
        get
        {
            if(_physicalKeyboardPresent == false)
            {
                return false;
            }
            
            try
            {
                var presence = new KeyboardCapabilities().KeyboardPresent;
                if(presence < 1) { return false;}
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                if(GetKeyboardCount() == 0)
                {
                    _physicalKeyboardPresent = false;
                    return false;
                }
            }
            
            if(IsMesa2)
            {
                _mesa2KeyboardCount ??= GetKeyboardCount();
                if(_mesa2KeyboardCount <= 3)
                {
                    return false;
                }

                if(_isMesa3 == true && _mesa2KeyboardCount == 4)
                {
                    Trace.WriteLine("Sometimes the Mesa 3 presents 4 keyboards.  TODO: determine if we should consider a physical keyboard present in this case");
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Counts Win32_Keyboard entries with a non-blank Name; a query failure returns 1, so the
    /// caller's zero check does not rule out a keyboard.
    /// </summary>
    private static int GetKeyboardCount()
    {
        Trace.WriteLine("Fetching keyboard count");
        const string query = "Select Name from Win32_Keyboard";
        var count = 0;
        try
        {
            var searcher = new System.Management.ManagementObjectSearcher(query);
            foreach(var result in searcher.Get())
            {
                if(result.GetPropertyValue("Name") is string { } keyboardName
                    && !string.IsNullOrWhiteSpace(keyboardName))
                {
                    Trace.WriteLine("Attached keyboard name: " + keyboardName);
                    count++;
                }
            }

        }
        catch(Exception ex)
        {
            Trace.WriteLine(ex.ToString());

            return 1;
        }
        return count;
    }

    /// <summary>
    /// Falls back to the currently focused element when the new focus is null, and marks the event
    /// handled after hiding.
    /// </summary>
    private void HandleKeyboardLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if(!KeyboardShowing)
        {
            return;
        }

        if(!IsSupportedTouchKeyboardInputItem(e.NewFocus ?? Keyboard.FocusedElement))
        {
            Trace.WriteLine($"Hiding keyboard after lost focus of {e.OldFocus}.  New focus: {e.NewFocus}");
            ToggleKeyboard();
            e.Handled = true;
        }
    }

    private bool _physicalKeyboardPresentLogged;
    private DateTime _physicalKeyboardConfirmed;

    /// <summary>
    /// Example: with a physical keyboard present, not IsMesa2, a touch 10 s ago and no confirmation
    /// in the last minute, this focus shows the keyboard.
    /// </summary>
    private void HandleKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        bool sameFocus = ReferenceEquals(_lastKeyboardFocus, e.NewFocus);
        _lastKeyboardFocus = e.NewFocus;

        _occludedWindow = sender as Window;

        if(!IsSupportedTouchKeyboardInputItem(e.NewFocus))
        {
            // A repeated focus event for the same element does not hide the keyboard.
            if(KeyboardShowing && !sameFocus)
            {
                ToggleKeyboard();
            }
            return;
        }

        // if we're already shifted for the keyboard, make sure the focused element is still visible
        if(KeyboardShowing)
        {
            InvalidateArrange();
            return;
        }

        //Under appropriate circumstance manually show the keyboard
        if(PhysicalKeyboardPresent)
        {
            // Logged only on the first such focus per instance.
            if(!_physicalKeyboardPresentLogged)
            {
                Trace.WriteLine($"Physical keyboard is present: {e.KeyboardDevice}" +
                    $" Is Mesa: {IsMesa2} Is Mesa3: {_isMesa3}" +
                    $" Last touch event: {LastTouchEvent:HH:mm:ss.fff}");
                _physicalKeyboardPresentLogged = true;
            }

            //The MESA will auto show the keyboard with certain keyboards attached,
            //the MESA 3 doesn't seem to though these are hopefully covered by PhysicalKeyboardPresent above.
            if(IsMesa2 || !IsTouchKeyboardLikelyNeeded)
            {
                return;
            }
        }

        Trace.WriteLine("Manually showing the touch keyboard when " +
            $"{e.NewFocus} received focus. Last touch event: {LastTouchEvent:HH:mm:ss.fff}");
        ShowTouchKeyboard();
    }

    /// <summary>
    /// Accepts only a non-null, focusable, enabled element that holds keyboard focus and is a
    /// writable TextBoxBase, a PasswordBox or an editable ComboBox; read-only text and every other
    /// control are rejected.
    /// </summary>
    private static bool IsSupportedTouchKeyboardInputItem(IInputElement? inputElement)
    {
        if(inputElement is null)
        {
            return false;
        }

        if(!inputElement.Focusable)
        {
            return false;
        }

        if(!inputElement.IsEnabled)
        {
            return false;
        }

        if(!inputElement.IsKeyboardFocusWithin)
        {
            return false;
        }

        if(inputElement is TextBoxBase textBoxBase)
        {
            return !textBoxBase.IsReadOnly;
        }

        if(inputElement is PasswordBox)
        {
            return true;
        }

        if(inputElement is ComboBox { IsEditable: true })
        {
            return true;
        }
        return false;
    }

    #endregion Keyboard event handling
}
