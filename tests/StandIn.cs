/*
 * Hosts a Python stub server as a child process, and reads its output to learn the port and log
 * each request. The setting files and XDG_CONFIG_HOME are process-wide, so the assembly attribute
 * turns off parallel tests. Each instance must be disposed to kill the server and remove what it
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoTemplateComposer.Tests
{
    // Starts stubs/server.py on a free port, points update_url.txt and activation_url.txt at it,
    // keeps the licence folder in a temp folder, and answers the dialogs that the program opens.
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The tests show that the code under test reads these files and prefers them to the URL it
        /// is passed.
        /// </summary>
        public static readonly string UpdateSetting = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_url.txt");
        public static readonly string ActivationSetting = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "activation_url.txt");
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "JaldazoVideoMaterialComposerTests");
        /// <summary>
        /// This path assumes the licence code keeps its folder under XDG_CONFIG_HOME.
        /// </summary>
        public static readonly string LicenseFile = Path.Combine(ConfigHome, "JaldazoVideoMaterialComposer", "license.dat");

        /// <summary>
        /// A random folder for each instance; the server serves update.json and packages from it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Filled from the output-reading thread, hence the lock; tests read it after the call
        /// under test returns.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        private readonly Process process;

        public StandIn()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            // Removes any licence left by an earlier test, so each test starts unactivated.
            if (Directory.Exists(ConfigHome)) Directory.Delete(ConfigHome, true);
            Directory.CreateDirectory(Folder);
            // Port 0 and the served folder are passed as arguments, and the port actually bound is
            // read back from the first output line.
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.py") + "\" 0 \"" + Folder + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (Requests) Requests.Add(e.Data); };
            // Standard error is read and dropped so that a full pipe cannot stall the server.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits at most 100 × 100 ms = 10 s; if no line arrives, Requests[0] below throws.
            for (int i = 0; i < 100 && Requests.Count == 0; i++) Thread.Sleep(100);
            Url = "http://127.0.0.1:" + Requests[0].Split(' ').Last() + "/";
            // Drops the startup line so that only request lines remain.
            Requests.Clear();
            File.WriteAllText(UpdateSetting, Url + "update.json");
            File.WriteAllText(ActivationSetting, Url + "activate");
        }

        public void Publish(string version, string package)
        {
            // A null package leaves out package_url, which the tests treat as an update that must
            // not prompt.
            string packageUrl = package == null ? "" : ", \"package_url\": \"" + Url + package + "\"";
            File.WriteAllText(Path.Combine(Folder, "update.json"), "{\"version\": \"" + version + "\"" + packageUrl + ", \"notes\": \"\\u4fee\\u590d\\u95ee\\u9898\"}");
        }

        // Runs the code while a timer answers each dialog it opens, in turn: a DialogResult closes it,
        // a string is typed as the serial and sent with 激活. Returns the titles of the dialogs.
        public static List<string> Answer(Action run, params object[] answers)
        {
            List<string> titles = new List<string>();
            // A Forms timer ticks through the message loop, so it keeps firing inside the modal
            // loop that run() enters.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    // The last visible open form is the dialog opened most recently.
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (form == null) return;
                    // Dialogs beyond the given answers get Cancel, e.g. answers (No) plus a second
                    // dialog gives No then Cancel, so no test hangs on a modal form.
                    object answer = titles.Count < answers.Length ? answers[titles.Count] : DialogResult.Cancel;
                    titles.Add(form.Text);
                    // The first TextBox on the form is taken to be the serial field.
                    if (answer is string) form.Controls.OfType<TextBox>().First().Text = (string)answer;
                    // Setting DialogResult closes the modal dialog and returns that result to its
                    // caller.
                    form.DialogResult = answer is string ? DialogResult.OK : (DialogResult)answer;
                };
                timer.Start();
                run();
            }
            return titles;
        }

        public void Dispose()
        {
            process.Kill();
            // The setting files are deleted so that no later run reads a URL for a server that is
            // gone.
            File.Delete(UpdateSetting);
            File.Delete(ActivationSetting);
            Directory.Delete(Folder, true);
        }
    }
}
