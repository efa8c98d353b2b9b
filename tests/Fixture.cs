using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the app's statics (the picture on show, the data folder, the bus setting).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbPortScout.Tests
{
    // Each test gets its own application-data folder, and the NUC8i5BEH picture.
    public abstract class Fixture
    {
        protected Fixture()
        {
            PortMap.Folder = Path.Combine(Path.GetTempPath(), "usbscout-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PortMap.Folder);
            Models.Current = Models.All.First(m => m.Id == "nuc8i5beh");
        }

        // Points the stand-in of Windows' USB stack at a bus file holding these lines.
        internal static void Bus(params string[] lines)
        {
            var file = Path.Combine(PortMap.Folder, "bus.txt");
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("USBPORTSCOUT_BUS", file);
        }

        // The NUC's chipset controller, these lines in it, then its Thunderbolt controller; scanned.
        internal static ScanResult Scan(params string[] lines)
        {
            Bus(new[]
            {
                "controller name=\"Intel(R) USB 3.1 eXtensible Host Controller - 1.10 (Microsoft)\" location=\"PCI bus 0, device 20, function 0\" id=PCH",
                "port 1 usb2 companion=13", "port 2 usb2 companion=14", "port 3 usb2 companion=15", "port 4 usb2 companion=16",
                "port 5 usb2", "port 6 usb2", "port 10 usb2 internal",
                "port 13 usb3 companion=1", "port 14 usb3 companion=2", "port 15 usb3 companion=3", "port 16 usb3 companion=4",
            }.Concat(lines).Concat(new[]
            {
                "controller name=\"Intel(R) USB 3.1 eXtensible Host Controller - 1.10 (Microsoft)\" location=\"PCI bus 58, device 0, function 0\" id=TB",
                "port 1 usb2 typec companion=3", "port 3 usb3 typec companion=1",
            }).ToArray());
            return ScanResult.Scan();
        }

        internal static PhysicalPort Hole(ScanResult r, string key) { return r.Physical.Single(p => p.Key == key); }
    }
}
