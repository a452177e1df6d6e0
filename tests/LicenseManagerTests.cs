using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VideoTemplateComposer.Tests
{
    public class LicenseManagerTests : IDisposable
    {
        private readonly StandIn server = new StandIn();

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void RefusedSerialIsShownAndTheFormOpensAgain()
        {
            bool activated = true;
            Assert.Equal(new[] { "软件激活", "激活失败", "软件激活" },
                StandIn.Answer(() => activated = LicenseManager.EnsureActivated("http://127.0.0.1:1/activate"), " abc-123 ", DialogResult.OK, DialogResult.Cancel));
            Assert.False(activated);
            // The logged request shows the serial trimmed and upper-cased, and the machine code as
            // 32 upper-case hex digits.
            Assert.Matches("^POST /activate serial=ABC-123 machine=[0-9A-F]{32}$", Assert.Single(server.Requests));
            Assert.False(File.Exists(StandIn.LicenseFile));
        }

        [Fact]
        public void EmptySerialUnreachableServerAndForgedLicenceLeadBackToTheForm()
        {
            string[] refused = { "软件激活", "激活失败", "软件激活" };
            // A blank serial fails before any request is sent.
            Assert.Equal(refused, StandIn.Answer(() => LicenseManager.EnsureActivated(""), "  ", DialogResult.OK, DialogResult.Cancel));
            Assert.Empty(server.Requests);

            // With nothing listening on port 1, the activation call fails and the failure dialog
            // follows.
            File.WriteAllText(StandIn.ActivationSetting, "http://127.0.0.1:1/activate");
            Assert.Equal(refused, StandIn.Answer(() => LicenseManager.EnsureActivated(""), "ABC-123", DialogResult.OK, DialogResult.Cancel));

            // GetMachineCode is private, so reflection fetches it to make the forged payload match
            // this machine.
            string machine = (string)typeof(LicenseManager).GetMethod("GetMachineCode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("ABC-123|" + machine + "|2099-01-01 00:00:00"));
            Directory.CreateDirectory(Path.GetDirectoryName(StandIn.LicenseFile));
            File.WriteAllLines(StandIn.LicenseFile, new[] { "JaldazoVideoMaterialComposer", "v1", new string('0', 64), payload });
            // Serial, machine and expiry all match, yet only the form opens, so the licence file
            // is rejected.
            Assert.Equal(new[] { "软件激活" }, StandIn.Answer(() => LicenseManager.EnsureActivated(""), DialogResult.Cancel));
        }
    }
}
