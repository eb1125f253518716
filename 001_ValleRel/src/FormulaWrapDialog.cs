/*
 * A fixed-size modal dialog that collects a beginning and an ending string and exposes them
 * read-only once the user closes it.
 */
using System.Windows.Forms;

sealed class FormulaWrapDialog : Form
{
    readonly TextBox txtBegin, txtEnd;
    /// <summary>
    /// These read the text boxes live, so they return typed text even after Cancel; callers must
    /// check the DialogResult.
    /// </summary>
    public string BeginText => txtBegin.Text;
    public string EndText => txtEnd.Text;

    public FormulaWrapDialog()
    {
        Text = "Formula Wrap";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Width = 300; Height = 150;

        Label l1 = new Label { Left = 12, Top = 15, Width = 60, Text = "Beginning:" };
        Label l2 = new Label { Left = 12, Top = 50, Width = 60, Text = "Ending:" };
        txtBegin = new TextBox { Left = 80, Top = 12, Width = 190 };
        txtEnd = new TextBox { Left = 80, Top = 47, Width = 190 };

        // A button's DialogResult closes a ShowDialog call with that result, without a click
        // handler.
        Button ok = new Button { Text = "OK", Left = 115, Width = 75, Top = 80, DialogResult = DialogResult.OK };
        Button cancel = new Button { Text = "Cancel", Left = 195, Width = 75, Top = 80, DialogResult = DialogResult.Cancel };

        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { l1, l2, txtBegin, txtEnd, ok, cancel });
    }
}
