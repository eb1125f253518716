/*
 * Builds the Super Find task pane once, keeps the pane and its control in static fields for later
 * calls, then shows the pane with the search box focused.
 */
namespace ValleRel
{
    internal static class SuperFind
    {
        private static Microsoft.Office.Tools.CustomTaskPane _pane;
        private static SuperFindControl _ui;

        public static void Show()
        {
            var addIn = Globals.ThisAddIn;

            if (_pane == null)
            {
                _ui = new SuperFindControl(addIn.Application);

                // Esc only hides the pane, so the same pane and control are reused next time.
                _ui.EscPressed += (s, e) =>
                {
                    if (_pane != null) _pane.Visible = false;
                };

                _pane = addIn.CustomTaskPanes.Add(_ui, "Super Find");
                _pane.Width = 500;

                // Refocuses the search box whenever the pane becomes visible again.
                _pane.VisibleChanged += (s, e) =>
                {
                    if (_pane.Visible) _ui.FocusSearchBox();
                };
            }

            _pane.Visible = true;
            _ui.FocusSearchBox();
        }
    }
}
