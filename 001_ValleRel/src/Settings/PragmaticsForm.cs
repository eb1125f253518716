using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValleRel.Settings
{
    /// <summary>
    /// A common base class for all forms (MsgBox/message boxes and FindReplace) in CaldeTia.
    /// Note: AutoScaleMode.Font is semantically incorrect.
    ///             Because since the system font is 9pt Segoe UI, the scaling multiplier will always be "1.00"
    ///             and will not respond to DPI changes.
    ///             DPI adaptation is handled entirely by our own logic.
    ///
    /// Handling added:
    ///   1. At OnHandleCreated time → Identify the monitor on which the Form will actually be displayed and obtain the DPI factor for that monitor.
    ///   2. Change from the WM_DPICHANGED message (when moved to another monitor) → Receive the new DPI → Re-layout
    ///   3. ApplyScaledMetrics() → Hook for form-specific fonts/sizes
    /// </summary>
    public class PragmaticsForm : Form
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public PragmaticsForm()
        {
            // AutoScaleMode.Font is semantically incorrect.
            // Because since the system font is 9pt Segoe UI, the scaling multiplier will always be "1.00"
            // and will not respond to DPI changes.
            AutoScaleMode       = AutoScaleMode.Dpi;
            // With Dpi mode, this 96 DPI baseline lets WinForms scale designer sizes by the actual
            // ratio.
            AutoScaleDimensions = new SizeF(Dpi.DesignDpi, Dpi.DesignDpi);
            Font                = new Font("Segoe UI", 9F, GraphicsUnit.Point);

            // Always displayed directly on the parent window.
            // CenterParent is automatically applied to all forms that would normally specify CenterScreen.
            StartPosition = FormStartPosition.CenterParent;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Identify the monitor on which the window will be placed (this timing is also the correct parent window to obtain).
            Dpi.InitForWindow(Handle);
            // The DWM caption attributes need a live window handle, so this cannot run in the
            // constructor.
            ApplyTitleBarStyle(Handle);

            // Apply font size immediately, taking DPI into account (before InitializeComponent finalization)
            ApplyScaledMetrics();
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_DPICHANGED = 0x02E0;

            if (m.Msg == WM_DPICHANGED)
            {
                // wParam low word = new horizontal DPI, high word = new vertical DPI
                // lParam = suggested window rectangle for the new DPI
                Dpi.UpdateFromWmDpiChanged(m.WParam);

                // lParam points to a RECT that Windows proposes for the new DPI; applying it keeps
                // the window's physical size consistent.
                RECT suggestedRect = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                SetBounds(
                    suggestedRect.Left,
                    suggestedRect.Top,
                    suggestedRect.Right  - suggestedRect.Left,
                    suggestedRect.Bottom - suggestedRect.Top);

                // Runs after Dpi is updated and the bounds are set, so derived forms size controls
                // for the new DPI.
                ApplyScaledMetrics();
            }

            // The base handler still runs after the custom handling, so default processing of the
            // message is kept.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Hook for derived forms: applies fonts and DPI-based control sizes to the specified design-time fixed width/height.
        /// The form displayed after moving DPI monitors is re-resolved each time for the new DPI.
        /// Fixed controls such as button and link sizes are scaled here as well, this can just be a font.
        /// </summary>
        protected virtual void ApplyScaledMetrics()
        {
            // Do not use Dpi.PxF() in the form font. Or the surface of the entire shapeset will break.
            Font = new Font(Font.FontFamily, 9F, Font.Style, GraphicsUnit.Point);
            // Child controls are walked after the form font is reset, so their metrics follow the
            // same pass.
            FixOwnerDrawHeights(this);
        }


        /// <summary>Recursively applies dynamic scaling metrics to all child controls (owner-drawn ListBox item heights, ListView fonts).</summary>
        private void FixOwnerDrawHeights(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is ListBox lb && lb.DrawMode != DrawMode.Normal)
                    lb.ItemHeight = Dpi.Px(36);

                // Do not use ListView.Font in Dpi.PxF() (just like the form always uses real 9pt).
                if (c is ListView lv)
                    lv.Font = new Font(lv.Font.FontFamily, 9F, lv.Font.Style);

                // Recurses into panels and other containers so nested lists are reached too.
                if (c.HasChildren)
                    FixOwnerDrawHeights(c);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        // Window border bar color in solid black & white
        private static void ApplyTitleBarStyle(IntPtr hwnd)
        {
            try
            {
                int captionColor = ColorRef(Theme.TitleBarBg);   // 35 DWMWA_CAPTION_COLOR
                int textColor    = ColorRef(Theme.TitleBarText); // 36 DWMWA_TEXT_COLOR
                // Attribute 35 sets the caption color and 36 the caption text color; older Windows
                // returns an error code, which is ignored.
                DwmSetWindowAttribute(hwnd, 35, ref captionColor, sizeof(int));
                DwmSetWindowAttribute(hwnd, 36, ref textColor,    sizeof(int));
            }
            catch { /* Silently skip if Windows 10 or older */ }
        }

        /// <summary>
        /// Builds a COLORREF with red in the low byte: white is 0x00FFFFFF and black is 0.
        /// </summary>
        private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);
    }
}
