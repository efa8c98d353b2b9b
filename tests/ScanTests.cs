/*
 * Runs ScanResult.Scan over fixture bus files and checks the model it builds. It covers USB 2 and
 * USB 3 companion ports merged into one hole keyed by controller id and port, devices and hub
 * children attached to holes, internal and add-on flags, per-hole health, per-controller read
 * errors, and problem devices. It also checks the text report that joins a scan with a resolved
 * map.
 */
using System.Linq;
using Xunit;

namespace UsbPortScout.Tests
{
    public class ScanTests : Fixture
    {
        [Fact]
        public void TwinsMergeIntoOneHoleAndAHubHandsOnItsChildren()
        {
            var r = Scan(
                "device 13 vid=0781 pid=5581 product=\"Ultra\" speed=3 superspeed",
                "device 4 hub vid=05E3 pid=0608 product=\"USB2.0 Hub\" speed=2",
                "device 4.1 vid=413C pid=2113 product=\"Keyboard\" speed=1",
                "device 4.3 vid=046D pid=0825 product=\"Webcam\" speed=2",
                "problem code=43 name=\"Unknown USB Device\" id=\"USB\\VID_0000&PID_0002\\5&1\"");
            // four USB 3 holes, two USB 2 ports, the internal one, and the Thunderbolt hole
            Assert.Equal(8, r.Physical.Count);
            var front = Hole(r, "PCH#1");
            // The hole takes its key from the USB 2 member, and its members list USB 2 port 1 and
            // then its USB 3 companion 13.
            Assert.Equal(new[] { 1, 13 }, front.Members.Select(m => m.Port));
            Assert.Equal("1 HS + 13 SS", front.PortNumbersText);
            Assert.True(front.Usb3);
            Assert.Equal("Ultra", front.Device.BestName);
            // Active is the member the device is seen on: here the SuperSpeed port 13, not port 1.
            Assert.Equal(13, front.Active.Port);
            // Dotted device numbers 4.1 and 4.3 attach as children of the hub on port 4, in listed
            // order.
            var hub = Hole(r, "PCH#4").Device;
            Assert.True(hub.IsHub);
            Assert.Equal(new[] { "Keyboard", "Webcam" }, hub.Children.Select(c => c.BestName));
            Assert.False(Hole(r, "PCH#10").Connectable);
            Assert.True(Hole(r, "TB#1").OnAddon);
            Assert.False(front.OnAddon);
            // The long driver name of the controller is cut down to this short form.
            Assert.Equal("Intel USB 3.1 xHCI", front.Ctrl.ShortName);
            Assert.Equal(43, r.Problems.Single().Code);
        }

        [Fact]
        public void AControllerThatCantBeReadIsNamedAndTheScanGoesOn()
        {
            // Controller A is marked unreadable: its error is recorded and its port yields no
            // hole, while B is still scanned and gives the only hole.
            Bus("controller name=Broken id=A unreadable", "port 1 usb2",
                "controller name=Working id=B", "port 1 usb2");
            var r = ScanResult.Scan();
            Assert.NotNull(r.Controllers[0].Error);
            Assert.Null(r.Controllers[1].Error);
            Assert.Equal("B#1", r.Physical.Single().Key);
        }

        [Fact]
        public void HealthFollowsTheStatusAndTheDevice()
        {
            var r = Scan(
                "device 13 vid=0781 pid=5581 speed=3 superspeed",
                "device 2 vid=0781 pid=5581 speed=2 superspeed",
                "device 3 status=FailedEnumeration",
                "device 4 status=Enumerating",
                "device 5 vid=1234 pid=0001 speed=2 problem=28",
                "device 6 vid=0781 pid=5581 speed=2 superspeed");
            // Port 13 holds a SuperSpeed device at speed 3, so it is Ok. Port 2 holds a SuperSpeed
            // device at speed 2 in a USB 3 hole, so it warns. Failed enumeration gives Error,
            // enumerating gives Busy, a problem code warns, and a hole with no device is Empty.
            Assert.Equal(Health.Ok, Hole(r, "PCH#1").Health);
            Assert.Equal(Health.Warn, Hole(r, "PCH#2").Health);     // a USB 3 device at USB 2 speed in a USB 3 hole
            Assert.Equal(Health.Error, Hole(r, "PCH#3").Health);
            Assert.Equal(Health.Busy, Hole(r, "PCH#4").Health);
            Assert.Equal(Health.Warn, Hole(r, "PCH#5").Health);     // a Device Manager problem
            Assert.Equal(Health.Ok, Hole(r, "PCH#6").Health);       // the same device in a USB 2 only hole
            Assert.Equal(Health.Empty, Hole(r, "PCH#10").Health);
            // An empty hole's StateSignature is the fixed text "empty".
            Assert.Equal("empty", Hole(r, "PCH#10").StateSignature);
        }

        [Fact]
        public void TheReportNamesEveryHoleItsDeviceTheControllersAndTheProblems()
        {
            var map = new PortMap();
            var r = Scan("device 13 vid=0781 pid=5581 product=\"Ultra\" speed=3 superspeed",
                "problem code=43 name=\"Unknown USB Device\" id=X");
            map.Assign("F_A1", Hole(r, "PCH#1"));
            map.SetHidden("I_H2", true);
            // The report is given the scan, the resolved placements and the map, and the hidden
            // I_H2 header is then left out of the text.
            var report = Describe.Report(r, map.Resolve(r), map);
            Assert.Contains("Front USB-A #1 (leftmost)", report);
            Assert.Contains("Working: Ultra @ 5 Gbps", report);
            Assert.DoesNotContain("USB 2.0 header 2", report);
            Assert.Contains("= Rear Thunderbolt", report);
            // A problem line carries its code, its name, a dash and Explain.Problem's text for
            // that code.
            Assert.Contains("Code 43: Unknown USB Device — " + Explain.Problem(43), report);
        }
    }
}
