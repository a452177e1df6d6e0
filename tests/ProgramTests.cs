using System.Windows.Forms;
using Xunit;

namespace VideoTemplateComposer.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainRunsTheUpdateCheckThenTheLicenceGate()
        {
            using (StandIn server = new StandIn())
            {
                // 1.0.1 must exceed the assembly version to raise the update dialog, and No lets
                // Main reach the licence gate.
                server.Publish("1.0.1", "package.zip");
                Assert.Equal(new[] { "发现新版本", "软件激活" },
                    StandIn.Answer(() => typeof(UpdateManager).Assembly.EntryPoint.Invoke(null, null), DialogResult.No, DialogResult.Cancel));
            }
        }
    }
}
