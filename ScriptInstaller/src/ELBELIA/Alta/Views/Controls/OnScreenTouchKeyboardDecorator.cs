using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using AsyncAwaitBestPractices;

using DorneBex.Wpf;

using Windows.Devices.Input;
using Windows.UI.ViewManagement;

namespace ELBELIA.Alta.Views.Controls;

/// <inheritdoc />
/// <summary>
/// Provides functionality to show and hide the on-screen (touch) keyboard.
/// </summary>
/// <remarks>
/// <para>
/// Keyboard invocation goes through the touch keyboard service, with the
/// InputPane APIs kept as a fallback.
/// </para>
/// <para>
/// Key insight: This decorator lives in the XAML tree ABOVE the focused editable control,
/// so it never receives PreviewKeyDown events when the editable control has focus
/// (since keyboard events route to the focused element and bubble UP the tree).
/// Instead, we use PreviewTouchDown to intercept touch clicks before they reach the
/// child element. When the user taps an editable control that already has focus,
/// this results in showing the keyboard automatically (tap intercept).
/// </para>
/// </remarks>
internal class OnScreenTouchKeyboardDecorator : Decorator
{
    #region Private Fields

    /// <summary>
    /// Static, so the occlusion data is shared by all decorator instances and the last keyboard
    /// event from any of them wins.
    /// </summary>
    private static Rect _occludedRect;
    private static bool _startingKeyboardProcess;

    /// <summary>
    /// True if a <see cref="PasswordBox"/> is focused but its 
    /// touch keyboard was hidden before its process is closed.
    /// </summary>
    private bool _autoReshowPasswordKeyboard;
    private double _currentShift;
    private InputPane? _inputPane;
    private TouchKeyboardService? _keyboardService;
    private IInputElement? _lastForceHide;
    private IInputElement? _lastKeyboardFocus;
    /// <summary>
    /// Cached after the first query; null means not yet counted.
    /// </summary>
    private int? _mesa2KeyboardCount;
    private Window? _occludedWindow;
    private DateTime _physicalKeyboardConfirmed;
    private bool? _physicalKeyboardPresent;
    private bool _physicalKeyboardPresentLogged;
    private UIViewSettings? _uiViewSettings;

    #endregion

    #region Win32 API Declarations

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);
    private const int SM_CONVERTIBLESLATEMODE = 8195;

    #endregion

    #region Protected Properties

    /// <summary>
    /// Gets a value indicating whether a touch keyboard is likely needed based
    /// on recent activity and current state. Used for MESA devices with physical
    /// keyboards to avoid displaying touch keyboard when not needed.
    /// </summary>
    protected bool IsTouchKeyboardLikelyNeeded
    {
        get
        {
            // If keyboard is currently showing, definitely still needed
            if (KeyboardShowing && LastTouchEvent != DateTime.MinValue)
            {
                return true;
            }

            // Check if there was recent touch activity (within last 2 minutes)
            var timeSinceLastTouch = DateTime.Now - LastTouchEvent;
            // When there has been no touch at all, LastTouchEvent is MinValue, the elapsed time is
            // huge, and this branch is skipped, giving false.
            if (timeSinceLastTouch.TotalMinutes < 2)
            {
                // Also check if physical keyboard detection is still recent and valid
                // If confirmed > 1 minute ago, consider touch keyboard needed
                var timeSinceConfirmation = DateTime.Now - _physicalKeyboardConfirmed;
                // _physicalKeyboardConfirmed starts at its default value, so if typing has never
                // been confirmed the elapsed time is large and recent touch alone makes the
                // keyboard needed.
                if (timeSinceConfirmation.TotalMinutes > 1)
                {
                    return true;
                }
            }

            // Otherwise, physical keyboard appears to be in active use
            return false;
        }
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets a value indicating whether the touch keyboard is currently showing.
    /// </summary>
    public bool KeyboardShowing { get; private set; }

    /// <summary>
    /// Gets the timestamp of the most recent touch input event detected.
    /// Used to distinguish between physical keyboard input and touch input.
    /// </summary>
    public static DateTime LastTouchEvent { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Gets a value indicating whether a physical keyboard is
    /// attached to the device.
    /// </summary>
    public bool PhysicalKeyboardPresent
    {
        get
        {
            // Cache result after initial detection
            if (_physicalKeyboardPresent == false)
            {
                return false;
            }

            // Try standard Windows API first
            try
            {
                // KeyboardPresent is reported as an integer, so any value of 1 or more counts as
                // present.
                bool present = new KeyboardCapabilities().KeyboardPresent >= 1;
                if (!present)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                AttachedLogging.LogTrace(this, e, "KeyboardCapabilities check failed");
                // Fallback: if no keyboards detected, treat as touch-only
                if (MesaDeviceDetector.GetPhysicalKeyboardCount() == 0)
                {
                    _physicalKeyboardPresent = false;
                    return false;
                }
            }

            // If running on MESA 2 device, verify actual keyboard count
            if (MesaDeviceDetector.IsMesa2)
            {
                // The keyboard count is queried once and cached; later calls reuse it, even if
                // keyboards are attached or removed.
                _mesa2KeyboardCount ??= MesaDeviceDetector.GetPhysicalKeyboardCount();
                
                // Standard keyboard count for MESA 2 (with mouse+keyboard unit)
                if (_mesa2KeyboardCount <= 3)
                {
                    return false;
                }

                // This check sits inside the IsMesa2 branch because IsMesa3 is only set while
                // IsMesa2 is being evaluated. Four reported keyboards are treated here as no
                // physical keyboard.
                if (MesaDeviceDetector.IsMesa3 && _mesa2KeyboardCount == 4)
                {
                    AttachedLogging.LogTrace(this, "Mesa 3 presents 4 keyboards - TODO: determine if physical keyboard should be considered present");
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the touch keyboard should be displayed automatically.
    /// This checks for tablet mode (UIViewSettings), system metrics, and PhysicalKeyboardPresent.
    /// </summary>
    /// <returns>
    /// <c>true</c> if device is in tablet mode or no physical keyboard is detected;
    /// otherwise <c>false</c>.
    /// </returns>
    /// <remarks>
    /// Mode detection prefers the managed Windows.UI.ViewManagement projection
    /// (UIViewSettingsInterop), falling back to the Win32
    /// SM_CONVERTIBLESLATEMODE system metric if needed.
    /// </remarks>
    private bool ShouldDisplayTouchKeyboard
    {
        get
        {
            // Prefer managed UIViewSettings interop
            if (_uiViewSettings != null && _uiViewSettings.UserInteractionMode == UserInteractionMode.Touch)
            {
                AttachedLogging.LogTrace(this, "UIViewSettings indicates touch mode");
                return true;
            }

            // Fallback: check SM_CONVERTIBLESLATEMODE
            if (TryGetTabletModeFromSystemMetric() == true)
            {
                AttachedLogging.LogTrace(this, "System metrics indicates tablet mode");
                return true;
            }

            // Physical keyboard check - only show if keyboard is actually needed
            var hasPhysicalKeyboard = PhysicalKeyboardPresent;
            // With a physical keyboard present, the keyboard is still shown if recent touch
            // suggests it is needed.
            var shouldDisplay = !hasPhysicalKeyboard || IsTouchKeyboardLikelyNeeded;
            
            AttachedLogging.LogTrace(this, 
                "Physical keyboard check: Present={Present}, LikelyNeeded={Needed}, Should Display={Display}", 
                hasPhysicalKeyboard, IsTouchKeyboardLikelyNeeded, shouldDisplay);
            
            return shouldDisplay;
        }
    }

    #endregion
    #region Protected Methods

    protected override Size ArrangeOverride(Size finalSize)
    {
        var child = Child;

        if (child is not null)
        {
            // The previous _currentShift feeds into the calculation, so each arrange builds on the
            // last one instead of starting from zero.
            _currentShift = CalculateContentShift();

            // If virtual keyboard information is unavailable, make the available size
            // larger by the current shift to make up for display zoom on scree docking
            if (Math.Abs(_occludedRect.Height) < double.Epsilon)
            {
                finalSize = new Size(finalSize.Width, finalSize.Height + Math.Abs(_currentShift));
            }

            // The shift is applied as the child's top offset, so a negative value moves content up
            // behind the keyboard.
            child.Arrange(new Rect(new Point(0, _currentShift), finalSize));
        }

        return finalSize;
    }

    /// <summary>
    /// Calcuates the current amount of shift needed to keep the active 
    /// part of the UI visible when the current amount of <see cref="_occludedRect"/> 
    /// is occluded by the onscreen keyboard.
    /// </summary>
    /// <returns>The vertical offset to apply to the child content.</returns>
    private double CalculateContentShift()
    {
        // If no occluded window is set, there's no keyboard to shift for
        if (_occludedWindow is null)
        {
            return 0;
        }

        if (KeyboardShowing && Keyboard.FocusedElement is FrameworkElement focusedElement && IsAncestorOf(focusedElement))
        {
            // Get transform for current window to use for translation
            GeneralTransform? windowTransform = focusedElement.TransformToVisual(_occludedWindow);
            // Window-relative coordinates are needed here because the keyboard top is measured
            // against the occluded window's height, not against this decorator.
            var windowLocation = windowTransform.Transform(new Point(0, 0));

            // Get transform for this decorator to use for translation
            GeneralTransform? transform = focusedElement.TransformToVisual(this);
            var location = transform.Transform(new Point(0, 0));

            // Check if element is still not part of the part of
            // the UI currently visible above the on screen keyboard
            if (location.Y < 0)
            {
                // The element lies above the visible area of this decorator,
                // so shift the content down by the missing amount.
                return _currentShift - location.Y;
            }

            // Get the element's bottom edge position
            var elementTop = windowLocation.Y;
            var elementBottom = elementTop + focusedElement.RenderSize.Height;

            // Get keyboard position
            var keyboardTop = GetKeyboardTopPosition();

            // Check if element is occluded by keyboard
            if (!IsElementOccludedByKeyboard(elementBottom, keyboardTop))
            {
                return _currentShift;
            }

            // Calculate required shift relative to current position
            var requiredShift = (keyboardTop - elementBottom) + _currentShift;


            // Additional constraints
            var maximumShift = _currentShift - location.Y;

            // The shift is capped by the element's offset from this decorator's top, so content
            // never moves further up than would bring the element to the top edge. For example,
            // requiredShift -300 with location.Y 120 gives -120.
            var newShift = Math.Abs(requiredShift) > Math.Abs(maximumShift) ? maximumShift : requiredShift;


            AttachedLogging.LogTrace(this,
                "Shift calculation: Element={Element} Bottom={Bottom} KeyboardTop={KeyboardTop} NewShift={NewShift}",
                focusedElement, elementBottom, keyboardTop, newShift);

            return newShift;
        }

        return 0;
    }

    /// <summary>
    /// Gets the keyboard's top position, accounting for title bar height
    /// </summary>
    private double GetKeyboardTopPosition()
    {
        var titleBarHeight = GetTitleBarHeight();

        if (_occludedRect.Height > 0)
        {
            // Have valid occlusion data, subtract title bar height from Y position
            return _occludedWindow!.ActualHeight - _occludedRect.Height - titleBarHeight;
        }

        // No occlusion data available, use estimation based on orientation
        var isLandscape = _occludedWindow!.ActualWidth > _occludedWindow.ActualHeight;
        // Estimated keyboard top when no occlusion data exists: 40% of the height in landscape and
        // 60% in portrait. For example, an 800-high landscape window gives 320.
        var estimatedKeyboardTop = isLandscape
            ? _occludedWindow.ActualHeight * 0.4
            : _occludedWindow.ActualHeight * 0.6;

        return estimatedKeyboardTop - titleBarHeight;
    }

    /// <summary>
    /// Checks if an element is occluded by the keyboard
    /// </summary>
    private bool IsElementOccludedByKeyboard(double elementBottom, double keyboardTop)
    {
        // Element is occluded if its bottom edge is below the keyboard's top edge
        return elementBottom > keyboardTop;
    }

    /// <summary>
    /// Gets the height of the window's title bar (0 if no MaterialWindow)
    /// </summary>
    private double GetTitleBarHeight()
    {
        var window = Window.GetWindow(this);
        if (window is MaterialWindow materialWindow)
        {
            return materialWindow.TitleBarHeight;
        }
        return 0;
    }

    /// <summary>
    /// Initializes the cached UIViewSettings for the current window.
    /// Called during keyboard decorator initialization (ParentWindowLoaded).
    /// </summary>
    private void InitializeUIViewSettings()
    {
        try
        {
            var window = Window.GetWindow(this);
            if (window == null)
            {
                AttachedLogging.LogWarning(this, "Window not found during UIViewSettings initialization");
                return;
            }

            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == 0)
            {
                AttachedLogging.LogWarning(this, "HWND is null during UIViewSettings initialization");
                return;
            }

            _uiViewSettings = UIViewSettingsInterop.GetForWindow(hwnd);
            if (_uiViewSettings == null)
            {
                AttachedLogging.LogWarning(this, "UIViewSettingsInterop.GetForWindow() returned null");
            }
        }
        catch (Exception ex)
        {
            AttachedLogging.LogWarning(this, ex, "Failed to initialize UIViewSettings cache");
        }
    }

    /// <summary>
    /// Attempts to determine if device is in tablet mode via SM_CONVERTIBLESLATEMODE.
    /// </summary>
    /// <returns>
    /// <c>true</c> if tablet mode detected, <c>false</c> if in keyboard mode, 
    /// or <c>null</c> if metric query failed.
    /// </returns>
    private bool? TryGetTabletModeFromSystemMetric()
    {
        try
        {
            var convertibleState = GetSystemMetrics(SM_CONVERTIBLESLATEMODE);
            // For this metric, 0 means slate (tablet) mode and any other value means laptop mode.
            var isTabletMode = convertibleState == 0; // 0 = Slate (tablet), non-zero = keyboard mode
            AttachedLogging.LogTrace(this, "Tablet mode detection: {TabletMode}", isTabletMode);
            return isTabletMode;
        }
        catch (Exception e)
        {
            AttachedLogging.LogTrace(this, e, "SM_CONVERTIBLESLATEMODE check failed, falling through");
        }

        // null means unknown, and the caller treats it like not tablet mode.
        return null;
    }

    protected override void OnPreviewTouchDown(TouchEventArgs e)
    {
        base.OnPreviewTouchDown(e);

        // Record that touch input is being used
        if (LastTouchEvent == DateTime.MinValue)
        {
            AttachedLogging.LogTrace(this, "Touch input detected");
        }
        // Every touch-down refreshes the timestamp, and IsTouchKeyboardLikelyNeeded relies on it.
        LastTouchEvent = DateTime.Now;

        // Try to get the element that was tapped
        var tappedElement = TryGetTappedElement(e);
        
        // Check if we should show keyboard for this tap
        CheckAndHandleTapToShowKeyboard(tappedElement);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // If keyboard is not showing and we detect physical keyboard input,
        // clear the touch timestamp to indicate physical keyboard is being used.
        // Give a 2-second grace period after the last touch event to ensure touch is truly stopped.
        if (!KeyboardShowing && LastTouchEvent != DateTime.MinValue)
        {
            var timeSinceTouch = DateTime.Now - LastTouchEvent;
            if (timeSinceTouch.TotalSeconds > 2)
            {
                AttachedLogging.LogTrace(this, "Physical keyboard input detected");
                // Resetting to MinValue makes IsTouchKeyboardLikelyNeeded return false until the
                // next touch.
                LastTouchEvent = DateTime.MinValue;
                
                // Confirm physical keyboard is present when we actually see input
                // Otherwise detection errs on the side of touch keyboard display.
                if (PhysicalKeyboardPresent)
                {
                    _physicalKeyboardConfirmed = DateTime.Now;
                }
            }
        }
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        // The window may not be known yet when the decorator is initialized. In that case no
        // handlers are attached and the decorator does nothing for that window.
        var childWindow = Window.GetWindow(this);
        if (childWindow == null)
        {
            return;
        }

        childWindow.Loaded += ParentWindowLoaded;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Shows the on-screen (touch) keyboard.
    /// If the keyboard service fails to show, falls back to starting the TabTip process manually.
    /// </summary>
    public void ShowTouchKeyboard()
    {
        if (!TryShowKeyboard())
        {
            AttachedLogging.LogWarning(this, "Failed to show touch keyboard, manually starting keyboard process");
            // The launch is fired without awaiting, and SafeFireAndForget keeps any exception from
            // going unobserved.
            StartTouchKeyboardProcess().SafeFireAndForget();
        }
    }

    /// <summary>
    /// Hides the on-screen (touch) keyboard.
    /// </summary>
    public void HideTouchKeyboard()
    {
        // The service is preferred, and InputPane is used only when the service was never created.
        if (_keyboardService != null)
        {
            _keyboardService.Hide();
        }
        else if (_inputPane != null)
        {
            // Fallback for compatibility
            _inputPane.TryHide();
        }
    }

    /// <summary>
    /// Attempts to show the touch keyboard via the keyboard service, with fallback to InputPane.
    /// Ensures window is active and focused element has keyboard focus before attempting to show.
    /// </summary>
    /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
    private bool TryShowKeyboard()
    {
        var window = Window.GetWindow(this);
        if (window == null)
        {
            AttachedLogging.LogWarning(this, "TryShowKeyboard: Window is null, cannot show keyboard");
            return false;
        }

        // Prerequisite: Window must be active to show keyboard
        if (!window.IsActive)
        {
            AttachedLogging.LogTrace(this, "Window is not active, activating before keyboard show");
            window.Activate();
        }

        // Prerequisite: Focused element must have keyboard focus (FocusedElement property doesn't guarantee this)
        if (Keyboard.FocusedElement is UIElement focusedUIElement && !focusedUIElement.IsKeyboardFocusWithin)
        {
            AttachedLogging.LogTrace(this, "Focused element lost keyboard focus, reestablishing");
            focusedUIElement.Focus();
        }

        // Primary path: Try TouchKeyboardService
        if (_keyboardService != null)
        {
            AttachedLogging.LogTrace(this, "Attempting keyboard show via ITipInvocation");
            return _keyboardService.Show();
        }

        // Fallback: Try InputPane
        AttachedLogging.LogWarning(this, "TouchKeyboardService not initialized, falling back to InputPane");
        var hWnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        var currentInputPane = InputPaneInterop.GetForWindow(hWnd);
        if (currentInputPane == null)
        {
            AttachedLogging.LogWarning(this, "Failed to get InputPane for window: {WindowTitle}", window.Title);
            return false;
        }

        // The pane is fetched again on each fallback show and replaces the cached one if it
        // differs.
        if (_inputPane != currentInputPane)
        {
            AttachedLogging.LogTrace(this, "Reinitialized InputPane (fallback mode)");
            _inputPane = currentInputPane;
        }

        AttachedLogging.LogTrace(this, "Attempting InputPane.TryShow() (fallback)");
        var result = _inputPane.TryShow();
        AttachedLogging.LogTrace(this, "InputPane.TryShow() returned: {ShowResult}", result);
        if (!result)
        {
            AttachedLogging.LogWarning(this, "InputPane.TryShow() failed - keyboard show was rejected by Windows");
        }

        return result;
    }

    /// <summary>
    /// Starts the TabTip (touch keyboard) process if not already running.
    /// This is retained as a fallback for edge cases.
    /// </summary>
    /// <returns>Task resolving to true if process started or was already starting.</returns>
    private static async Task<bool> StartTouchKeyboardProcess()
    {
        // A static flag stops overlapping launches from multiple decorators while a start is in
        // progress. It is cleared from the worker thread once Process.Start returns.
        if (_startingKeyboardProcess)
        {
            Trace.WriteLine("Touch keyboard process is already starting");
            return true;
        }

        // If a process matching this name is found, the keyboard is not started again and false is
        // returned.
        var keyboardProcess = Process.GetProcessesByName("TabTip.exe").FirstOrDefault();
        if (keyboardProcess is null)
        {
            Trace.WriteLine("Starting keyboard process");
            _startingKeyboardProcess = true;
            bool result = await Task.Run(() =>
            {
                // Process.Start runs on a worker thread so the UI thread is not blocked while the
                // process launches.
                keyboardProcess = Process.Start(@"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe");
                Trace.WriteLine($"Touch keyboard process started. Exited: {keyboardProcess?.HasExited}");
                _startingKeyboardProcess = false;
                return true;
            });
            return result;
        }
        else
        {
            Trace.WriteLine("Failed to show keyboard, but process is running");
            return false;
        }
    }

    #endregion

    #region Event Handlers
    private void ParentWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        try
        {
            AttachedLogging.LogTrace(this, "Initializing touch keyboard decorator");

            // Initialize UIViewSettings cache for tablet mode detection
            InitializeUIViewSettings();

            // Get window handle for ITipInvocation service
            var hWnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // With no window handle the service is skipped, and show and hide rely on InputPane.
            if (hWnd != IntPtr.Zero)
            {
                _keyboardService = new TouchKeyboardService(hWnd);
                AttachedLogging.LogTrace(this, "TouchKeyboardService initialized with HWND");
            }
            else
            {
                AttachedLogging.LogWarning(this, "HWND is null, TouchKeyboardService not initialized - will fall back to InputPane");
            }

            TouchKeyboardEventManager.AddHandlers(window, HandleTouchKeyboardShowing, HandleTouchKeyboardHiding);
            Keyboard.AddGotKeyboardFocusHandler(window, HandleKeyboardFocus);
            Keyboard.AddLostKeyboardFocusHandler(window, HandleKeyboardLostFocus);
            _inputPane = InputPaneInterop.GetForWindow(hWnd);

            AttachedLogging.LogTrace(this, "Touch keyboard decorator initialization complete");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
            AttachedLogging.LogError(this, ex, "Failed to initialize touch keyboard decorator");
        }


        // Initialization complete
        window.Loaded -= ParentWindowLoaded;
    }

    private void HandleKeyboardLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!KeyboardShowing)
        {
            return;
        }

        // If no explicit new focus (focus going outside app/control), hide
        // Otherwise hide if new focus is not a supported input (like AppBar buttons)
        if (!InputElementHelper.IsSupportedTouchKeyboardInputItem(e.NewFocus ?? Keyboard.FocusedElement))
        {
            AttachedLogging.LogTrace(this, "Hiding keyboard after lost focus of {OldFocus}. New focus: {NewFocus}",
                e.OldFocus, e.NewFocus);
            HideTouchKeyboard();
            // Marking the event handled stops it from continuing to route once the hide has been
            // requested.
            e.Handled = true;
        }
    }

    private void HandleKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Reduce multiple flashes of arrange, when keyboard has been force hidden.
        var sameOfficialNewFocus = _lastKeyboardFocus == e.NewFocus;
        _lastKeyboardFocus = e.NewFocus;
        // The sender is the window the handler was registered on, so the shift calculation is
        // measured against it.
        _occludedWindow = sender as Window;

        // Prevent starting virtual keyboard if focus wasn't received by keyboard
        if (!InputElementHelper.IsSupportedTouchKeyboardInputItem(e.NewFocus))
        {
            if (KeyboardShowing && !sameOfficialNewFocus)
            {
                AttachedLogging.LogTrace(this, "Auto hiding touch keyboard because {NewFocus} does not need it", e.NewFocus);
                HideTouchKeyboard();
            }

            return;
        }

        // While the keyboard is visible, moving between editable fields only recomputes the shift,
        // without showing the keyboard again.
        if (KeyboardShowing)
        {
            AttachedLogging.LogTrace(this, "Keyboard showing, invalidating arrange for {NewFocus}", e.NewFocus);
            InvalidateArrange();
            return;
        }

        // Make sure device is actually in need of the keyboard
        if (!ShouldDisplayTouchKeyboard || !IsTouchKeyboardLikelyNeeded)
        {
            // The presence message is logged only once per decorator instance.
            if (!_physicalKeyboardPresentLogged && PhysicalKeyboardPresent)
            {
                AttachedLogging.LogTrace(this, "Physical keyboard present: Mesa2={Mesa2} Mesa3={Mesa3}", MesaDeviceDetector.IsMesa2, MesaDeviceDetector.IsMesa3);
                _physicalKeyboardPresentLogged = true;
            }

            return;
        }

        AttachedLogging.LogTrace(this, "Showing keyboard for {NewFocus}", e.NewFocus);
        ShowTouchKeyboard();
    }

    /// <summary>
    /// Tries to extract the target element from a PreviewTouchDown event.
    /// </summary>
    /// <param name="e">The TouchEventArgs from a PreviewTouchDown event.</param>
    /// <returns>The target IInputElement, or null if it cannot be determined.</returns>
    private IInputElement? TryGetTappedElement(TouchEventArgs e)
    {
        try
        {
            return e.OriginalSource as IInputElement;
        }
        catch (Exception ex)
        {
            AttachedLogging.LogWarning(this, ex, "Failed to extract tapped element");
            return null;
        }
    }

    /// <summary>
    /// Checks if a tap should trigger keyboard display and shows it.
    /// This is the core of the tap-to-show mechanism for already-focused controls.
    /// </summary>
    /// <param name="tappedElement">The element that was tapped, or null if unknown.</param>
    private void CheckAndHandleTapToShowKeyboard(IInputElement? tappedElement)
    {
        if (tappedElement == null)
        {
            return;
        }

        // Find the editable control from the tapped element
        var editableControl = InputElementHelper.FindEditableAncestor(tappedElement);
        if (editableControl == null)
        {
            return;
        }

        // Require focus move completed, not just intent
        if (editableControl != Keyboard.FocusedElement)
        {
            return;
        }

        // Check if this is a re-tap of the element whose keyboard was force-hidden within the last second
        var isReselectionOverride = editableControl == _lastForceHide &&
                                    _lastForceHideTime.IsRunning && 
                                    _lastForceHideTime.ElapsedMilliseconds < 1000; // within 1 second

        // Nothing to do if keyboard is already showing
        if (KeyboardShowing)
        {
            return;
        }

        // Fail fast if the touch keyboard should not be displayed
        if (!ShouldDisplayTouchKeyboard)
        {
            return;
        }

        if (isReselectionOverride)
        {
            AttachedLogging.LogTrace(this, "Tap-to-show keyboard (reselection override) for {EditableControl}", editableControl);
        }
        else
        {
            AttachedLogging.LogTrace(this, "Tap-to-show keyboard triggered for {EditableControl} (tapped: {TappedElement})",
                editableControl, tappedElement);
        }

        // DIAGNOSTIC: Log state immediately before ShowTouchKeyboard
        AttachedLogging.LogTrace(this, "Pre-show state: FocusedElement={FocusedElement}, KeyboardShowing={KeyboardShowing}, EditableControlFocused={EditableControlFocused}",
            Keyboard.FocusedElement?.GetType().Name ?? "null",
            KeyboardShowing,
            editableControl == Keyboard.FocusedElement);

        ShowTouchKeyboard();

        // DIAGNOSTIC: Check state after 600ms to see if keyboard events actually fired
        // Using Task.Delay instead of DispatcherTimer for more reliable scheduling during message processing
        Task.Delay(600).ContinueWith(_ =>
        {
            Dispatcher.Invoke(() =>
            {
                AttachedLogging.LogTrace(this, "Post-show check (600ms): KeyboardShowing={KeyboardShowing}, FocusedElement={FocusedElement}",
                    KeyboardShowing,
                    Keyboard.FocusedElement?.GetType().Name ?? "null");
            });
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }
    /// <summary>
    /// Occurs when the visibility of a supported input element on screen has changed.
    /// </summary>
    public event EventHandler<KeyboardShowingChangedEventArgs>? KeyboardShowingChanged;

    private void HandleTouchKeyboardShowing(Window? occludedWindow, Rect occludedRect)
    {
        AttachedLogging.LogTrace(this, "Keyboard showing event received");
        AttachedLogging.LogTrace(this, "Showing details: FocusedElement={FocusedElement}, OccludedRect={OccludedRect}, CurrentShift={CurrentShift}",
            Keyboard.FocusedElement?.GetType().Name ?? "null",
            occludedRect,
            _currentShift);
        
        // Notify service that keyboard is now showing
        _keyboardService?.UpdateState(isVisible: true);
        
        // Set this before InvalidateArrange to force arrange on same focused element
        KeyboardShowing = true;
        var eventArgs = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, true);
        KeyboardShowingChanged?.Invoke(this, eventArgs);
        // A subscriber that sets Handled stops the default behaviour, so the occlusion data is not
        // stored and no re-layout happens.
        if (eventArgs.Handled)
        {
            return;
        }

        // Unneeded keyboard? Hide it if not already hidden...
        if (!InputElementHelper.IsSupportedTouchKeyboardInputItem(Keyboard.FocusedElement) && Math.Abs(_currentShift) < double.Epsilon)
        {
            // Reduce multiple flashs of arrange, bail if keyboard hide already queued
            var keyboardBeingForceHidden = _lastForceHide != Keyboard.FocusedElement ||
                _lastForceHideTime.ElapsedMilliseconds < 800 &&
                Keyboard.FocusedElement == Application.Current.MainWindow;
                
            if (keyboardBeingForceHidden)
            {
                AttachedLogging.LogTrace(this, "Force-hiding keyboard: focused element doesn't need it");
                _lastForceHide = Keyboard.FocusedElement;
                _lastForceHideTime.Restart();
                HideTouchKeyboard();
                return;
            }

            AttachedLogging.LogTrace(this, "Keyboard already force-hidden for this element");
            return;
        }

        // Clearing this lets a later unneeded show for the same element be force-hidden again.
        _lastForceHide = null;

        _occludedRect = occludedRect;
        _occludedWindow = occludedWindow;

        InvalidateArrange();
    }

    private void HandleTouchKeyboardHiding(Window? occludedWindow, Rect occludedRect)
    {
        AttachedLogging.LogTrace(this, "Keyboard hiding event triggered");
        AttachedLogging.LogTrace(this, "Current state: FocusedElement={FocusedElement}, CurrentShift={CurrentShift}, OccludedRect={OccludedRect}",
            Keyboard.FocusedElement?.GetType().Name ?? "null",
            _currentShift,
            occludedRect);

        try
        {
            // The stack trace is only used to log which calls led to the hide. Any failure while
            // building it is ignored.
            var stackTrace = new StackTrace(true);
            var frames = stackTrace.GetFrames();
            if (frames != null && frames.Length > 1)
            {
                var callChain = string.Join(" -> ",
                    frames.Skip(1).Take(3).Select(f => $"{f.GetMethod()?.DeclaringType?.Name}.{f.GetMethod()?.Name}"));
                AttachedLogging.LogTrace(this, "Hiding triggered by call chain: {CallChain}", callChain);
            }
        }

        catch { /* Ignore stack trace errors */ }

        // Notify service that keyboard is now hiding
        _keyboardService?.UpdateState(isVisible: false);
        
        // Set this before InvalidateArrange to force arrange on same focused element
        KeyboardShowing = false;
        var eventArgs = new KeyboardShowingChangedEventArgs(occludedRect, _currentShift, false);
        KeyboardShowingChanged?.Invoke(this, eventArgs);
        if (eventArgs.Handled)
        {
            return;
        }

        _occludedRect = occludedRect;
        _occludedWindow = occludedWindow;

        InvalidateArrange();

        // EMBER-430: if focused element is a PasswordBox, the keyboard closed before its process was closed 
        // which causes keyboard to not display. Simulate a password box getting focus again.
        if (Keyboard.FocusedElement is PasswordBox)
        {
            if (!_autoReshowPasswordKeyboard)
            {
                AttachedLogging.LogTrace(this, "Auto-reshowing keyboard for PasswordBox (EMBER-430)");
                ShowTouchKeyboard();
                _autoReshowPasswordKeyboard = true;
                return;
            }

            _autoReshowPasswordKeyboard = false;
            return;
        }

        // Any hide that does not involve a PasswordBox resets the re-show toggle.
        _autoReshowPasswordKeyboard = false;
    }
    #endregion

    #region Nested Classes

    private static class MesaDeviceDetector
    {
        private static bool? _isMesa2Cached;
        private static bool? _isMesa3Cached;

        public static bool IsMesa2
        {
            get
            {
                // Detection runs at most once per process; the result and the IsMesa3 flag are
                // cached in static fields.
                if (_isMesa2Cached is null)
                {
                    _isMesa2Cached = CheckIfMesaDevice();
                    if (_isMesa2Cached.Value)
                    {
                        Trace.WriteLine("Running on a MESA device");
                    }
                }

                return _isMesa2Cached.Value;
            }
        }

        /// <summary>
        /// This reads only the cache, so it stays false until IsMesa2 has been evaluated at least
        /// once.
        /// </summary>
        public static bool IsMesa3 => _isMesa3Cached ?? false;

        /// <summary>
        /// Gets the number of physical keyboards attached to the system.
        /// </summary>
        /// <returns>The count of attached keyboards.</returns>
        public static int GetPhysicalKeyboardCount()
        {
            Trace.WriteLine("Fetching keyboard count");
            var keyboardCount = 0;

            try
            {
                var keyboardSearcher = new System.Management.ManagementObjectSearcher("Select Name from Win32_Keyboard");

                foreach (var managementBaseObject in keyboardSearcher.Get())
                {
                    var attachedKeyboardName = managementBaseObject.GetPropertyValue("Name") as string;
                    // Entries with blank names are not counted.
                    if (!string.IsNullOrWhiteSpace(attachedKeyboardName))
                    {
                        Trace.WriteLine("Attached keyboard name: " + attachedKeyboardName);
                        keyboardCount++;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"{e}");
                // A failed query reports one keyboard rather than zero, so callers that test for
                // zero do not conclude the device is touch-only.
                return 1;
            }

            return keyboardCount;

        }

        /// <summary>
        /// Checks if the application is currently running on a MESA device.
        /// </summary>
        /// <returns><c>true</c> if running on a MESA device; otherwise, <c>false</c>.</returns>
        private static bool CheckIfMesaDevice()
        {
            try
            {
                // Attempt to read OS type from registry
                try
                {
                    var localWinSoft = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64);

                    using var juniperKey = localWinSoft.OpenSubKey(@"SOFTWARE\DorneBex");
                    var osType = juniperKey?.GetValue("OSType") as string;

                    var osTypeLowerCase = osType?.ToLower();
                    if (osTypeLowerCase?.Contains("mesa") == true)
                    {
                        // An OS type containing "pro" is excluded even though it also contains
                        // "mesa".
                        if (osTypeLowerCase.Contains("pro"))
                        {
                            return false;
                        }

                        if (osTypeLowerCase.Contains("3"))
                        {
                            _isMesa3Cached = true;
                        }

                        return true;
                    }
                    else if (juniperKey != null)
                    {
                        Trace.WriteLine("OSTYPE: " + osTypeLowerCase + " Key: " + juniperKey.Name);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"{e}");
                }

                // Once the OS-type path fails to match, the flag is cleared so the later checks
                // alone decide it.
                _isMesa3Cached = null;

                // Query hardware BIOS info
                using var hardwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                var productName = hardwareKey?.GetValue("SystemProductName") as string;
                #region Check MESA 3 specific
                // A product name match returns before the MS3 check, so _isMesa3Cached stays unset
                // on that path.
                if (productName?.ToLower().Contains("mesa") == true)
                {
                    return true;
                }
                Trace.WriteLine("ProductName: " + productName);

                // Check for "MS3" in the product name
                if (productName?.Contains(" MS3 ") == true)
                {
                    _isMesa3Cached = true;
                    return true;
                }
                #endregion
                #region Check MESA 2 specific 
                productName = hardwareKey?.GetValue("SystemFamily") as string;

                if (productName?.ToLower().Contains("mesa") == true)
                {
                    return true;
                }
                Trace.WriteLine("Family: " + productName);
                #endregion
                return false;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"{e}");
            }

            return false;
        }
    }

    private static class InputElementHelper
    {
        /// <summary>
        /// Walks the visual tree from a given element to find the nearest editable ancestor.
        /// Returns the editable control (TextBox, PasswordBox, etc.) if found, otherwise returns null.
        /// </summary>
        /// <param name="element">The element to search from (typically Keyboard.FocusedElement).</param>
        /// <returns>The nearest editable input element, or null if none found.</returns>
        public static IInputElement? FindEditableAncestor(IInputElement? element)
        {
            if (element == null)
            {
                return null;
            }

            // Check if the element itself is editable
            if (IsEditableElement(element))
            {
                return element;
            }

            // Walk up the visual tree to find an editable ancestor
            var current = element as DependencyObject;
            if (current == null)
            {
                return null;
            }

            var depth = 0;
            const int MAX_DEPTH = 10; // Prevent infinite loops on corrupted trees

            // The walk stops after ten parents, so an editable control nested deeper above the
            // tapped element is not found.
            while (current != null && depth < MAX_DEPTH)
            {
                // Try to get parent from visual tree first (covers most cases)
                if (current is Visual visual)
                {
                    current = VisualTreeHelper.GetParent(visual);
                }
                else
                {
                    // For non-visual elements, fall back to LogicalTreeHelper
                    current = LogicalTreeHelper.GetParent(current);
                }

                depth++;

                if (current is IInputElement inputElement && IsEditableElement(inputElement))
                {
                    return inputElement;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether an element is an editable input control.
        /// </summary>
        /// <param name="element">The element to check.</param>
        /// <returns>True if the element is a text input control that can receive keyboard input.</returns>
        public static bool IsEditableElement(IInputElement? element)
        {
            if (element == null)
            {
                return false;
            }

            // Read-only text boxes and non-editable combo boxes are excluded because typing into
            // them does nothing.
            return element switch
            {
                System.Windows.Controls.Primitives.TextBoxBase textBox => !textBox.IsReadOnly,
                PasswordBox => true,
                System.Windows.Controls.ComboBox comboBox => comboBox.IsEditable,
                _ => false
            };
        }

        /// <summary>
        /// Determines whether an element is an input element that shows the touch keyboard when receiving focus
        /// </summary>
        /// <param name="inputElement">The element to test.</param>
        /// <returns>
        /// <c>True</c> if input should be supported; otherwise <c>false</c>.
        /// </returns>
        public static bool IsSupportedTouchKeyboardInputItem(IInputElement? inputElement)
        {
            if (inputElement == null)
            {
                return false;
            }

            if (!inputElement.Focusable)
            {
                return false;
            }

            if (!inputElement.IsEnabled)
            {
                return false;
            }

            // This requires keyboard focus to be within the element, so an element that has not
            // yet received focus is rejected even if it is editable.
            if (!inputElement.IsKeyboardFocusWithin)
            {
                return false;
            }

            return IsEditableElement(inputElement);
        }
    }
    #endregion

    /// <summary>
    /// Stopwatch for tracking last usage of force hide to remove
    /// duplication of force hiding keyboard (both in focus & events).
    /// </summary>
    private readonly Stopwatch _lastForceHideTime = new();
}
