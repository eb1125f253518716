using System;
using System.Threading.Tasks;
using RenneDex.Classes.ExcelLinking;
using Office = Microsoft.Office.Core;

namespace BrivaVio
{
    public partial class ThisAddIn
    {
        /// <summary>The licence check started at startup.</summary>
        internal Task LicenseCheck { get; private set; } = Task.CompletedTask;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // settings.json: the shared settings the PowerPoint jobs read (AlignToBorder)
            ValleRel.Settings.SettingsManager.Load();
            // The update check runs in the background; its prompt is owned by PowerPoint's window.
            CaldeTia.UpdateManager.CheckForUpdatesOnStartup(new WindowHandleWrapper(new IntPtr(Application.HWND)));
            LicenseCheck = CheckLicenseAsync();
        }

        private static async Task CheckLicenseAsync()
        {
            // A failed check leaves the add-in unlicensed.
            try { await Licensing.CheckAndActivateAsync(); }
            catch { }
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject() => new Ribbon1();

        private void InternalStartup()
        {
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }
    }
}
