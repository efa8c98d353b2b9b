/*
 * Walks the TestWizard form through a full pass: it feeds scans as the app would, presses buttons
 * by their text, and checks what the wizard writes into the PortMap. The lit list records each
 * slot id the wizard passes to its highlight callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UsbPortScout.Tests
{
    public class WizardTests : Fixture
    {
        /// <summary>
        /// Buttons are matched by text prefix, so a label may carry more words after the given
        /// ones.
        /// </summary>
        private static void Click(Form f, string text) { f.Controls.OfType<Button>().First(b => b.Text.StartsWith(text)).PerformClick(); }

        [Fact]
        public void TestingEveryPortAssignsEachHoleAndRecordsItsVerdict()
        {
            var map = new PortMap();
            var lit = new List<string>();
            using (var wizard = new TestWizard(map, new ToolTip(), id => lit.Add(id), () => { }))
            {
                wizard.Show();
                wizard.OnScan(Scan());
                Click(wizard, "Test every port");
                // Testing starts with the first slot in the picture's order.
                Assert.Equal("F_A1", lit.Last());

                wizard.OnScan(Scan("device 13 vid=0781 pid=5581 product=\"Ultra\" speed=3 superspeed"));
                // A new device on the hole's USB 3 port at speed 3 both assigns the hole and
                // records a pass.
                Assert.Equal("PASS", map.State("F_A1").Test);
                Assert.Equal("PCH#1", map.State("F_A1").Key);

                // the drive stays in the first hole, which doesn't count as new; a USB 3 device at USB 2 speed warns
                Click(wizard, "Next");
                var stillIn = "device 13 vid=0781 pid=5581 product=\"Ultra\" speed=3 superspeed";
                wizard.OnScan(Scan(stillIn, "device 2 vid=0781 pid=5581 product=\"Ultra\" speed=2 superspeed"));
                Assert.Equal("WARN", map.State("F_A2").Test);
                Assert.Equal("PCH#2", map.State("F_A2").Key);

                // a failed start is only believed once it has stayed for three scans
                Click(wizard, "Next");
                for (int i = 0; i < 2; i++) wizard.OnScan(Scan("device 3 status=FailedEnumeration"));
                Assert.Null(map.State("R_A1").Test);
                wizard.OnScan(Scan("device 3 status=FailedEnumeration"));
                Assert.Equal("FAIL", map.State("R_A1").Test);

                Click(wizard, "Next");
                // With no device seen, this answer records DEAD for the current slot and moves on,
                // so the next answer applies to R_TB1.
                Click(wizard, "Nothing happens");
                Assert.Equal("DEAD", map.State("R_A2").Test);
                Click(wizard, "Not on this PC");
                Assert.True(map.State("R_TB1").Hidden);
            }
        }
    }
}
