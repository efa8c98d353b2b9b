/*
 * Tests the per-picture map from slots to scanned port keys: confirmed placements, guesses for the
 * rest, moving a port between holes, forgetting, hiding, and keeping maps separate per picture.
 * New PortMap instances are created partway through tests to show that state is read back from the
 * data folder rather than kept in the object.
 */
using System.Linq;
using Xunit;

namespace UsbPortScout.Tests
{
    public class PortMapTests : Fixture
    {
        [Fact]
        public void KeepsConfirmedPlacementsAcrossAReloadAndGuessesTheRest()
        {
            var scan = Scan();
            // The placement is assigned on one instance and resolved on another, so the
            // confirmation has to survive a reload from the data folder.
            new PortMap().Assign("F_A1", Hole(scan, "PCH#1"));

            var place = new PortMap().Resolve(Scan());
            // Resolve returns an entry for every slot of the current picture, even slots left
            // without a port.
            Assert.Equal(Models.Current.Slots.Select(s => s.Id).OrderBy(x => x), place.Keys.OrderBy(x => x));
            Assert.True(place["F_A1"].Confirmed);
            Assert.Equal("PCH#1", place["F_A1"].Port.Key);
            // the one Thunderbolt hole and the one port on the add-on controller pair up
            Assert.False(place["R_TB1"].Confirmed);
            Assert.Equal("TB#1", place["R_TB1"].Port.Key);
            // three USB-A holes and three USB 3 ports left: no telling which is which
            Assert.Null(place["R_A1"].Port);
        }

        [Fact]
        public void AssignTakesThePortFromTheHoleThatHadIt()
        {
            var scan = Scan();
            var map = new PortMap();
            map.Assign("F_A1", Hole(scan, "PCH#1"));
            // Giving the same port to a second hole clears the first hole's key, so a port is held
            // by at most one hole.
            map.Assign("F_A2", Hole(scan, "PCH#1"));
            Assert.Null(map.State("F_A1").Key);
            // The guess does not give the port back to F_A1 either.
            Assert.Null(map.Resolve(scan)["F_A1"].Port);
            Assert.Equal("PCH#1", map.Resolve(scan)["F_A2"].Port.Key);
        }

        [Fact]
        public void ForgettingOneHoleKeepsItsTestAndForgetAllKeepsHiddenHoles()
        {
            var scan = Scan();
            var map = new PortMap();
            map.Assign("F_A1", Hole(scan, "PCH#1"));
            map.RecordTest("F_A1", "PASS", "Ultra at 5 Gbps");
            // Forget clears only the placement; the fresh instance shows the recorded verdict and
            // its detail are still there.
            map.Forget("F_A1");
            var st = new PortMap().State("F_A1");
            Assert.Null(st.Key);
            Assert.Equal("PASS", st.Test);
            Assert.Equal("Ultra at 5 Gbps", st.TestDetail);

            map.Assign("F_A2", Hole(scan, "PCH#2"));
            map.SetHidden("I_H2", true);
            // ForgetAll clears keys and test results, but the hidden flag on I_H2 survives.
            map.ForgetAll();
            map = new PortMap();
            Assert.Null(map.State("F_A2").Key);
            Assert.Null(map.State("F_A1").Test);
            Assert.True(map.State("I_H2").Hidden);
        }

        [Fact]
        public void GuessesSkipHiddenHolesAndInternalPorts()
        {
            // This bus has one hole-bound USB 2 port (5) and one internal port (10), which guesses
            // must ignore.
            Bus("controller name=Chipset location=\"PCI bus 0, device 20, function 0\" id=PCH", "port 5 usb2", "port 10 usb2 internal");
            var map = new PortMap();
            // Two USB 2 header holes compete for one candidate port, so neither is guessed.
            Assert.Null(map.Resolve(ScanResult.Scan())["I_H1"].Port);
            // with one header hole hidden, one USB 2 hole is left for the one hole-bound USB 2 port
            map.SetHidden("I_H2", true);
            var place = map.Resolve(ScanResult.Scan());
            Assert.Equal("PCH#5", place["I_H1"].Port.Key);
            Assert.Null(place["I_H2"].Port);
        }

        [Fact]
        public void EachPictureKeepsItsOwnMap()
        {
            var nuc = Models.Current;
            var map = new PortMap();
            map.Assign("F_A1", Hole(Scan(), "PCH#1"));
            // Switching the current picture changes which map State reads, and switching back
            // brings the NUC entry back.
            Models.Current = Models.Generic;
            Assert.Null(map.State("F_A1").Key);
            Models.Current = nuc;
            Assert.Equal("PCH#1", map.State("F_A1").Key);
        }
    }
}
