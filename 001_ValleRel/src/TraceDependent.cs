namespace ValleRel
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The dependents' side of TracePrecedent: lists the cells whose formulas use the active cell
    /// directly, in the same window, with the same navigation; drilling into a row lists that
    /// cell's dependents.
    /// </summary>
    public static class TraceDependent
    {
        public static void Run(Excel.Application app)
        {
            // ActiveCell is null when no workbook or worksheet window is active, for example when
            // a chart sheet is in front.
            Excel.Range activeCell = app.ActiveCell;
            if (activeCell == null)
            {
                MessageBox.Show("No cell is selected.",
                    "Trace Dependents",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // DirectDependents only sees formulas on the active cell's own sheet, and it throws
            // when it finds none.
            Excel.Range dependents;
            try
            {
                dependents = activeCell.DirectDependents;
            }
            catch (COMException)
            {
                MessageBox.Show("The selected cell has no dependents on this sheet.",
                    "Trace Dependents",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The window shows the traced cell as "A1=..." at the top. A constant has no '=' of
            // its own, so one is put in front, and the box reads "A1=1200".
            string formula = Convert.ToString(activeCell.Formula);
            if (!formula.StartsWith("="))
                formula = "=" + formula;

            // One row per dependent cell, so each can be stepped to on its own. A dependent is not
            // part of the traced cell's formula, so its span sits at the end of that formula with
            // no length: the box never highlights anything for it.
            var rows = new List<TracePrecedent.PrecedentInfo>();
            AddRows(dependents, formula, rows);

            // The form is shown modeless, like the precedents window, and the spreadsheet stays
            // usable while it is open. A drilled-into cell with no dependents gets no rows.
            var frm = new TracePrecedent.PrecedentsForm(formula, rows, activeCell)
            {
                Text = "Trace Dependents",
                ListLevel = (a, f, cell, list) => { try { AddRows(cell.DirectDependents, f, list); } catch (COMException) { } }
            };
            frm.Show();
        }

        private static void AddRows(Excel.Range dependents, string formula, List<TracePrecedent.PrecedentInfo> rows)
        {
            foreach (Excel.Range area in dependents.Areas)
            {
                foreach (Excel.Range cell in area.Cells)
                {
                    rows.Add(new TracePrecedent.PrecedentInfo(cell,
                        cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                        formula.Length, 0));
                }
                Marshal.ReleaseComObject(area);
            }
        }
    }
}
