using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenneDex.Classes.ExcelLinking
{
    /// <summary>
    /// Shows another application's window and brings it to the foreground.
    /// </summary>
    internal static class Win32Focus
    {
        private const int SW_SHOW = 5;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void ActivateWindow(IntPtr hwnd)
        {
            // A zero handle means there is no window to activate, so the method returns without
            // calling into user32.
            if (hwnd == IntPtr.Zero) return;

            // The window is shown before it is brought forward, so a hidden window becomes visible
            // and can take focus.
            ShowWindow(hwnd, SW_SHOW);
            SetForegroundWindow(hwnd);
        }
    }

    /// <summary>
    /// Win32 TopMost toggles for a window, either directly or for the
    /// lifetime of a <see cref="Scope"/>.
    /// </summary>
    internal static class Win32TopMost
    {
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy,
            uint uFlags);

        public static void MakeTopMost(IntPtr hwnd, bool on)
        {
            // Position and size are ignored, and the window is not activated. Only its topmost
            // z-order state changes.
            SetWindowPos(hwnd,
                on ? HWND_TOPMOST : HWND_NOTOPMOST,
                0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Makes the window topmost on construction and clears the topmost state on Dispose, so it
        /// is meant to be used with a using block.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            private readonly IntPtr _hwnd;
            public Scope(IntPtr hwnd)
            {
                _hwnd = hwnd;
                MakeTopMost(_hwnd, true);
            }
            public void Dispose() => MakeTopMost(_hwnd, false);
        }
    }

    /// <summary>
    /// Tiny IWin32Window shim so a raw HWND can be passed as a dialog owner.
    /// </summary>
    internal sealed class WindowHandleWrapper : IWin32Window
    {
        public IntPtr Handle { get; }
        public WindowHandleWrapper(IntPtr handle) => Handle = handle;
    }
}
