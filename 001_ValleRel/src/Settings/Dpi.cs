using System;
using System.Runtime.InteropServices;

namespace ValleRel.Settings
{
    /// <summary>
    /// Design-DPI counter. Every dimension in the UI code (Px(36) buttons, sized forms,
    /// padding) is authored at 96 DPI. Px() scales those values when the monitor is higher DPI.
    /// Excel taskpanes are not scaled by Windows DPI automation on a Designer WinForm,
    /// so these helpers are applied manually.
    /// </summary>
    internal static class Dpi
    {
        // Design-time DPI (the value all sizes below 96 DPI assume)
        public const float DesignDpi = 96f;

        private static int _dpi = (int)DesignDpi;
        private static bool _initialized = false;

        // ---- P/Invoke ----
        // Win10 1607+ ; use System (not per-monitor) since Excel isn't per-monitor app.
        [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
        private static extern int GetDpiForSystem();

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern int GetDpiForWindow(IntPtr hwnd);

        // ---- Public ----
        public static int Current => _dpi;

        /// <summary>
        /// Ratio to the 96 DPI design baseline: 144 DPI gives 1.5.
        /// </summary>
        public static float Scale => _dpi / DesignDpi;

        /// <summary>Scale a design-time integer (assumed 96 DPI author-time value) (px).</summary>
        public static int Px(int logicalPx)
        {
            // Before any Init or Update call, and after ResetToDesign, sizes pass through unscaled
            // even if _dpi holds another value.
            float s = _initialized ? Scale : 1f;
            // Rounded, not truncated: Px(36) at 120 DPI is 45, at 144 DPI is 54.
            return (int)Math.Round(logicalPx * s);
        }

        /// <summary>Scale a float (fonts, borders, columns).</summary>
        public static float PxF(float logicalPx)
        {
            float s = _initialized ? Scale : 1f;
            return logicalPx * s;
        }

        // ---- DPI detection ----

        /// <summary>
        /// Call this when the startup form's handle is created:
        /// Queries DPI for the monitor on which the window will be placed.
        /// </summary>
        public static void InitForWindow(IntPtr hwnd)
        {
            try
            {
                // A zero handle cannot be queried per window, so the system DPI is used instead.
                _dpi = hwnd != IntPtr.Zero
                    ? GetDpiForWindow(hwnd)
                    : GetDpiForSystemSafe();
            }
            catch
            {
                // The entry point may be missing on older Windows, which throws; the system DPI is
                // the fallback.
                _dpi = GetDpiForSystemSafe();
            }
            // Set even on the fallback paths, so Px scales from here on.
            _initialized = true;
        }

        /// <summary>
        /// Called from WndProc WM_DPICHANGED handler:
        /// Updates DPI figure when a window is moved to a different monitor.
        /// </summary>
        public static void UpdateFromWmDpiChanged(IntPtr wParam)
        {
            try
            {
                // WM_DPICHANGED carries the new X DPI in the low word of wParam; for example
                // 0x00780078 gives 120, a Scale of 1.25.
                int newDpi = unchecked((int)wParam.ToInt64() & 0xFFFF);
                // Values outside 50..1000 are treated as garbage and replaced by the system DPI,
                // the same range GetDpiForSystemSafe accepts.
                if (newDpi < 50 || newDpi > 1000)
                    newDpi = GetDpiForSystemSafe();
                _dpi = newDpi;
            }
            catch
            {
                _dpi = GetDpiForSystemSafe();
            }
            _initialized = true;
        }

        /// <summary>Reset to 96 (Useful for the developer)</summary>
        public static void ResetToDesign()
        {
            _dpi = (int)DesignDpi;
            // Clearing the flag makes Px and PxF return their input unchanged again.
            _initialized = false;
        }

        // ---- Per-Monitor V2 ThreadDpiAwarenessContext Scope ----
        // Create dialog and other forms we create ourselves
        // Respond to WM_DPICHANGED by wrapping the InitializeComponent + ShowDialog block with `using (Dpi.UsePerMonitorV2())`.
        // Even if we switch thread to PerMonitorV2, as long as it's not done under the proper context,
        // Windows filters and sends only WM_DPICHANGED_BEFOREPARENT.
        // Just applying this on child Click handlers (not the form constructor) is harmless.

        // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = (DPI_AWARENESS_CONTEXT)-4
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

        [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Temporarily sets the thread to PerMonitorV2 DPI awareness during the <c>using</c> block.
        /// Used when creating or displaying a dialog box:
        /// Ensures forms and controls within the dialog receive WM_DPICHANGED.
        /// Does nothing on environments that don't support Per-Monitor V2 (Win10 1709 and earlier).
        /// </summary>
        public static DpiScope UsePerMonitorV2() => new DpiScope(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

        public sealed class DpiScope : IDisposable
        {
            private readonly IntPtr _prev;
            private readonly bool _ok;
            internal DpiScope(IntPtr ctx)
            {
                // A zero return means the context was rejected or unsupported; then there is
                // nothing to restore on Dispose.
                try { _prev = SetThreadDpiAwarenessContext(ctx); _ok = _prev != IntPtr.Zero; }
                catch { _prev = IntPtr.Zero; _ok = false; }
            }
            public void Dispose()
            {
                // Restores the previous thread context only if the switch succeeded; dispose
                // exactly once, on the same thread.
                if (_ok) { try { SetThreadDpiAwarenessContext(_prev); } catch { } }
            }
        }

        // ---- Helper ----
        private static int GetDpiForSystemSafe()
        {
            try
            {
                int d = GetDpiForSystem();
                // Implausible results fall back to the 96 DPI design value.
                return (d >= 50 && d <= 1000) ? d : (int)DesignDpi;
            }
            catch
            {
                // Also covers systems where GetDpiForSystem is not exported.
                return (int)DesignDpi;
            }
        }
    }
}
