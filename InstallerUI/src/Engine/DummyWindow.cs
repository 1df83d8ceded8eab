using System;
using System.Runtime.InteropServices;

namespace InstallerUI.Engine
{
    /// <summary>
    /// Configures a dummy window to provide a handle to use as a parent of modal dialogs during internal bundle run modes.
    /// </summary>
    public class DummyWindow
    {
        /// <summary>
        /// Passed as x, y, width and height to CreateWindowEx so Windows picks the position and
        /// size; the unchecked cast keeps the 0x80000000 bit pattern as a negative int.
        /// </summary>
        public const int CS_USEDEFAULT = unchecked((int)0x80000000);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="windowHandle">Window Handle</param>
        private DummyWindow(IntPtr windowHandle)
        {
            this.WindowHandle = windowHandle;
        }

        /// <summary>
        /// HWND Handle
        /// </summary>
        public IntPtr WindowHandle { get; }

        /// <summary>
        /// Window procedure delegate kept alive for the lifetime of the registered class
        /// </summary>
        private static readonly WndProc DefWindowProcDelegate = DefWindowProc;

        /// <summary>
        /// Definition of the window
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WNDCLASSEX
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;

            [MarshalAs(UnmanagedType.U4)]
            public int style;

            /// <summary>
            /// Receives a pointer for a delegate made over DefWindowProc, so every message gets
            /// default handling.
            /// </summary>
            public IntPtr lpfnWndProc;

            public int cbClsExtra;

            public int cbWndExtra;

            public IntPtr hInstance;

            public IntPtr hIcon;

            public IntPtr hCursor;

            public IntPtr hbrBackground;

            public string lpszMenuName;

            public string lpszClassName;

            public IntPtr hIconSm;
        }

        /// <summary>
        /// Generic callback method container to react to certain events
        /// </summary>
        /// <param name="hWnd">HWND</param>
        /// <param name="msg">Window Message</param>
        /// <param name="wParam">Additional Message Information</param>
        /// <param name="lParam">Additional Message Information</param>
        /// <returns>Result</returns>
        public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Definition of a Windows API
        /// </summary>
        /// <param name="dwExStyle">Window Style</param>
        /// <param name="regResult">Class Registration</param>
        /// <param name="lpWindowName">Window Name</param>
        /// <param name="dwStyle">Window Style</param>
        /// <param name="x">X-Coordinate</param>
        /// <param name="y">Y-Coordinate</param>
        /// <param name="nWidth">Width</param>
        /// <param name="nHeight">Height</param>
        /// <param name="hWndParent">HWND Parent</param>
        /// <param name="hMenu">HWND Menu</param>
        /// <param name="hInstance">Instance</param>
        /// <param name="lpParam">Param Pointer</param>
        /// <returns>HWND Value</returns>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr CreateWindowEx(
            int dwExStyle,
            ushort regResult,
            string lpWindowName,
            uint dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        /// <summary>
        /// Definition of a Windows API
        /// </summary>
        /// <param name="hWnd">HWND</param>
        /// <param name="uMsg">Window Message</param>
        /// <param name="wParam">Additional Message Information</param>
        /// <param name="lParam">Additional Message Information</param>
        /// <returns>Result</returns>
        [DllImport("user32.dll")]
        public static extern IntPtr DefWindowProc(
            IntPtr hWnd,
            uint uMsg,
            IntPtr wParam,
            IntPtr lParam);

        /// <summary>
        /// Definition of a Windows API
        /// </summary>
        /// <param name="lpWndClass">Window Class Object</param>
        /// <returns>Result</returns>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern ushort RegisterClassEx([In] ref WNDCLASSEX lpWndClass);

        /// <summary>
        /// Generates a Dummy Window with a handle
        /// </summary>
        /// <returns>Instantiated Dummy Window</returns>
        public static DummyWindow Create()
        {
            // cbSize must equal the marshalled struct size or RegisterClassEx rejects the class;
            // the class name is fixed, so a second registration in the same process returns a zero
            // atom.
            WNDCLASSEX wcex = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf(typeof(WNDCLASSEX)),
                hInstance = Marshal.GetHINSTANCE(typeof(DummyWindow).Module),
                lpszClassName = "DummyWindow",
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate<WndProc>(DefWindowProcDelegate)
            };

            // The atom, not the class name, is handed to CreateWindowEx; a zero atom here leads to
            // a zero handle below.
            var atom = RegisterClassEx(ref wcex);

            // Style 0 and no WS_VISIBLE flag keep the window hidden; it exists only so modal
            // dialogs have an owner handle.
            var handle = CreateWindowEx(
                0,
                atom,
                "Setup Window",
                0 /* WS_OVERLAPPED */,
                CS_USEDEFAULT,
                CS_USEDEFAULT,
                CS_USEDEFAULT,
                CS_USEDEFAULT,
                IntPtr.Zero,
                IntPtr.Zero,
                wcex.hInstance,
                IntPtr.Zero);

            // The handle is not checked, so a failed creation yields a DummyWindow whose
            // WindowHandle is IntPtr.Zero.
            return new DummyWindow(handle);
        }
    }
}
