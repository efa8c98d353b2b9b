/*
 * Checks how a board picture is built, detected from BIOS identity strings and remembered. It
 * covers the catalog's slot list and labels, detection from any of three strings with a generic
 * fallback, an exact name winning over a contained one, and a saved choice surviving a reload.
 */
using System.Linq;
using Xunit;

namespace UsbPortScout.Tests
{
    public class PictureTests : Fixture
    {
        [Fact]
        public void CatalogSkuGivesTheSlotsAndLabelsThatLayoutBuilds()
        {
            var m = Catalog.BuildAll().First(x => x.Id == "nuc8i5beh");
            // The slot ids are compared as an ordered sequence, so catalog order counts here:
            // front, rear, then internal headers.
            Assert.Equal(new[] { "F_A1", "F_A2", "R_A1", "R_A2", "R_TB1", "I_H1", "I_H2" }, m.Slots.Select(s => s.Id));
            Assert.Equal("Rear USB-A #2 (rightmost seen from behind)", m.Get("R_A2").Name);
            Assert.Equal("Rear TB/USB-C", m.Get("R_TB1").Short);
        }

        [Fact]
        public void BiosIdentityPicksItsModelAndAnUnknownOneTheGenericPicture()
        {
            // Detect takes three strings, and a known name in any one of them is enough; some
            // checks compare only Family ids, which pins the family rather than the exact model.
            Assert.Equal("nuc8i5beh", Models.Detect("NUC8i5BEH", "", "").Id);
            Assert.Equal("nuc8i5beh", Models.Detect("", "BOXNUC8I5BEH", "").Id);
            Assert.Equal("nuc7bn", Models.Detect("", "", "NUC7i5BNB").Family.Id);
            Assert.Equal("legion5-16irx9", Models.Detect("83DG", "", "").Family.Id);
            // Strings that match no model return the very Generic instance, which is itself one of
            // All.
            Assert.Same(Models.Generic, Models.Detect("OptiPlex 7090", "0A2B", "0K6CP7"));
            Assert.Contains(Models.Generic, Models.All);
        }

        [Fact]
        public void AnExactNameWinsOverOneFoundInsideIt()
        {
            // "NUC7i3BNHX1" holds "NUC7i3BNH", listed first; the i3 revision has USB-C where others have Thunderbolt.
            var m = Models.Detect("NUC7i3BNHX1", "", "");
            Assert.Equal("nuc7i3bnhx1", m.Id);
            Assert.Contains(m.Slots, s => s.Id == "R_C1");
        }

        [Fact]
        public void ASavedChoiceWinsOverDetectionAfterARestart()
        {
            var chosen = Models.All.First(m => m.Id == "nuc6i7kyk");
            Models.Choose(chosen);
            // Current is overwritten before Load, so the choice must come back from what Choose
            // saved in the data folder rather than from memory.
            Models.Current = Models.Generic;
            Models.Load();
            Assert.Same(chosen, Models.Current);
        }
    }
}
