using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit.Sdk;

[assembly: Tests.WindowWatch]

namespace Tests
{
    /// <summary>
    /// The backstop of every test: a window that stays open and unchanged for 30 seconds is one that no step
    /// answers (a box the test does not expect, or one opened by a step's own timer tick, which then cannot
    /// tick again). The watch closes the windows, so the test goes on, and fails the test with what they said.
    /// It looks from a thread of its own, since the test's thread is the one that waits on the window.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class WindowWatch : BeforeAfterTestAttribute
    {
        private System.Threading.Timer _timer;
        private List<Form> _last = new List<Form>();
        private DateTime _since;
        private string _failure;

        public override void Before(MethodInfo methodUnderTest)
        {
            _failure = null;
            _last = new List<Form>();
            _timer = new System.Threading.Timer(_ => Look(), null, 1000, 1000);
        }

        public override void After(MethodInfo methodUnderTest)
        {
            _timer.Dispose();
            if (_failure != null) throw new InvalidOperationException(_failure);
        }

        private void Look()
        {
            List<Form> open;
            try { open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList(); }
            catch (InvalidOperationException) { return; }   // the list changed while it was read: look again later
            if (open.Count == 0 || !open.SequenceEqual(_last)) { _last = open; _since = DateTime.Now; return; }
            if (DateTime.Now - _since < TimeSpan.FromSeconds(30)) return;
            _failure = _failure ?? "a window no step answered: " + string.Join(" | ", open.Select(Dialogs.Describe));
            _last = new List<Form>();
            foreach (Form f in open) f.BeginInvoke(new Action(f.Close));
        }
    }
}
