/*
 * Starts the program with the update check and then the licence gate, and stops early when either
 * asks it to.
 */
using System;
using System.Windows.Forms;

namespace VideoTemplateComposer
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // ToString(3) gives a three-part version such as 1.0.1, and a true result ends Main
            // before the licence gate is reached.
            if (UpdateManager.CheckAndPrompt("http://localhost:8765/update.json", typeof(Program).Assembly.GetName().Version.ToString(3))) return;
            if (!LicenseManager.EnsureActivated("http://localhost:8765/activate")) return;
        }
    }
}
