using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VideoTemplateComposer.Tests
{
    public class UpdateManagerTests : IDisposable
    {
        private readonly StandIn server = new StandIn();
        /// <summary>
        /// The fixed folder where the update download and scripts are expected.
        /// </summary>
        private readonly string updateDir = Path.Combine(Path.GetTempPath(), "JaldazoVideoMaterialComposerUpdate");

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void NewerVersionAsksAndYesDownloadsThePackageForTheUpdaterScripts()
        {
            byte[] package = { 0x50, 0x4B, 0x05, 0x06, 0, 0, 0, 0, 0xFF, 0x80 };
            File.WriteAllBytes(Path.Combine(server.Folder, "package.zip"), package);
            server.Publish("1.1.0", "package.zip");
            // Clears leftovers so that the check after No really shows that nothing was written.
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);

            bool updated = true;
            // The port-1 argument is ignored in favour of update_url.txt, so the dialog still
            // appears.
            Assert.Equal(new[] { "发现新版本" }, StandIn.Answer(() => updated = UpdateManager.CheckAndPrompt("http://127.0.0.1:1/update.json", "1.0.0"), DialogResult.No));
            Assert.False(updated);
            Assert.False(Directory.Exists(updateDir));

            Assert.Equal("发现新版本", StandIn.Answer(() => UpdateManager.CheckAndPrompt("http://127.0.0.1:1/update.json", "1.0.0"), DialogResult.Yes)[0]);
            string zip = Path.Combine(updateDir, "update.zip");
            // The package must arrive byte for byte.
            Assert.Equal(package, File.ReadAllBytes(zip));
            string updater = File.ReadAllText(Path.Combine(updateDir, "update.ps1"));
            // The PowerShell script holds the zip path, the app folder without its trailing
            // separator and the executable name, each in single quotes.
            Assert.Contains("'" + zip + "'", updater);
            Assert.Contains("'" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "'", updater);
            Assert.Contains("'" + Path.GetFileName(Application.ExecutablePath) + "'", updater);
            // The batch file runs the PowerShell script with -File and the script's quoted path.
            Assert.Contains("-File \"" + Path.Combine(updateDir, "update.ps1") + "\"", File.ReadAllText(Path.Combine(updateDir, "update.bat")));
        }

        [Theory]
        [InlineData("1.10.0", "package.zip", "1.9.0", true)]
        [InlineData("1.9.0", "package.zip", "1.10.0", false)]
        [InlineData("1.9.0", "package.zip", "1.9.0", false)]
        [InlineData("2.0.0", null, "1.9.0", false)]
        public void AsksOnlyForANewerVersionWithAPackage(string version, string package, string current, bool asks)
        {
            server.Publish(version, package);
            // The number of dialogs shows whether a prompt appeared; the empty URL argument leaves
            // the setting file in charge.
            Assert.Equal(asks ? 1 : 0, StandIn.Answer(() => UpdateManager.CheckAndPrompt("", current), DialogResult.No).Count);
        }

        [Fact]
        public void UnreachableHostAsksNothing()
        {
            // Pointing the setting at an unused port makes the check fail quietly.
            File.WriteAllText(StandIn.UpdateSetting, "http://127.0.0.1:1/update.json");
            bool updated = true;
            Assert.Empty(StandIn.Answer(() => updated = UpdateManager.CheckAndPrompt("", "1.0.0"), DialogResult.Yes));
            Assert.False(updated);
        }
    }
}
