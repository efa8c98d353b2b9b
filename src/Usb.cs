using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UsbPortScout
{
    // One USB host controller, as Device Manager lists it.
    internal class Controller
    {
        public string Name, Location, InstanceId;
        public int ProblemCode;
        public string Error;      // why its ports could not be read, else null
        public string Path;       // what the reader opens it by

        // "Intel(R) USB 3.10 eXtensible Host Controller - 1.20 (Microsoft)" reads as "Intel USB 3.10 xHCI".
        public string ShortName
        {
            get
            {
                var s = Regex.Replace(Name, @"\((R|TM)\)", "", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, "extensible host controller", "xHCI", RegexOptions.IgnoreCase);
                int dash = s.IndexOf(" - ", StringComparison.Ordinal);
                if (dash > 0) s = s.Substring(0, dash);
                return Regex.Replace(s, @"\s+", " ").Trim();
            }
        }

        // The chipset's own controllers sit on PCI bus 0; a Thunderbolt or other add-on chip hangs
        // behind a PCIe bridge, on another bus.
        public bool OnAddon { get { return Location != null && Location.StartsWith("PCI bus ", StringComparison.Ordinal) && !Location.StartsWith("PCI bus 0,", StringComparison.Ordinal); } }
    }

    // One port number of a controller's root hub, as Windows reports it.
    internal class UsbPort
    {
        public string Id;             // the controller's instance id and the port number: stable across restarts
        public int Port;
        public bool Usb3;             // the SuperSpeed side of a hole; false for its USB 2 side
        public bool TypeC, HaveConnectorInfo, UserConnectable;
        public int CompanionPort;     // the port number of its twin on the same controller, else 0
        public ConnStatus Status;
        public UsbDevice Device;      // null when nothing is attached

        public string ProtoText { get { return Usb3 ? "USB 3 side (SS)" : "USB 2 side (HS)"; } }
    }

    // A device that Windows sees on a port, or on a hub.
    internal class UsbDevice
    {
        public ushort Vid, Pid, BcdUsb;
        public byte DeviceClass;
        public string Product, WindowsName, Serial, InstanceId;
        public int SpeedCode = -1;    // 0 low, 1 full, 2 high, 3 SuperSpeed, 4 SuperSpeed+; -1 unknown
        public bool SuperSpeedCapable, IsHub;
        public int ProblemCode;
        public List<UsbDevice> Children = new List<UsbDevice>();

        public string BestName
        {
            get
            {
                if (!string.IsNullOrEmpty(Product)) return Product;
                if (!string.IsNullOrEmpty(WindowsName)) return WindowsName;
                return Vid != 0 ? string.Format("USB device {0:X4}:{1:X4}", Vid, Pid) : "Unknown device";
            }
        }

        private static readonly string[] Speeds = { "1.5 Mbps", "12 Mbps", "480 Mbps", "5 Gbps", "10 Gbps or more" };
        private static readonly string[] SpeedNames = { "USB 1 Low Speed", "USB 1 Full Speed", "USB 2 High Speed", "USB 3 SuperSpeed", "USB 3 SuperSpeed+" };

        public string ShortSpeed { get { return SpeedCode >= 0 && SpeedCode < Speeds.Length ? Speeds[SpeedCode] : ""; } }
        public string SpeedText { get { return ShortSpeed.Length > 0 ? SpeedNames[SpeedCode] + " (" + ShortSpeed + ")" : "unknown"; } }

        // A USB 3 device that only got a USB 2 (or slower) link.
        public bool FellBackFromUsb3 { get { return SuperSpeedCapable && SpeedCode >= 0 && SpeedCode < 3; } }
    }

    // A USB device that Device Manager flags with a problem code.
    internal class ProblemDevice
    {
        public int Code;
        public string Name, InstanceId;
    }

    // One hole on the case: a USB 3 port's SuperSpeed and USB 2 sides, which Windows lists as two
    // port numbers that name each other as companions, or a USB 2 port alone.
    internal class PhysicalPort
    {
        public readonly Controller Ctrl;
        public readonly List<UsbPort> Members;

        public PhysicalPort(Controller ctrl, List<UsbPort> members) { Ctrl = ctrl; Members = members; }

        public string Key { get { return Members[0].Id; } }
        public bool Usb3 { get { return Members.Any(m => m.Usb3); } }
        public bool TypeC { get { return Members.Any(m => m.TypeC); } }
        public bool OnAddon { get { return Ctrl.OnAddon; } }
        // Without connector information Windows can't tell, so the port may be a hole.
        public bool Connectable { get { return Members.Any(m => !m.HaveConnectorInfo || m.UserConnectable); } }

        public string PortNumbersText
        {
            get { return string.Join(" + ", Members.Select(m => m.Port + (Members.Count > 1 ? (m.Usb3 ? " SS" : " HS") : ""))); }
        }

        public string KindText
        {
            get { return (TypeC ? "USB-C" : "USB-A/other") + ", " + (Usb3 ? "USB 3" : "USB 2 only") + (OnAddon ? ", on an add-on controller" : ""); }
        }

        public UsbPort Active { get { return Members.FirstOrDefault(m => m.Status != ConnStatus.NoDevice); } }
        public ConnStatus Status { get { return Active == null ? ConnStatus.NoDevice : Active.Status; } }
        public UsbDevice Device { get { return Active == null ? null : Active.Device; } }

        public Health Health
        {
            get
            {
                if (Active == null) return Health.Empty;
                switch (Status)
                {
                    case ConnStatus.Enumerating:
                    case ConnStatus.Reset:
                        return Health.Busy;
                    case ConnStatus.Connected:
                        var d = Device;
                        return d != null && (d.ProblemCode != 0 || d.FellBackFromUsb3 && Usb3) ? Health.Warn : Health.Ok;
                    default:
                        return Health.Error;
                }
            }
        }

        // Changes whenever what sits on the hole changes; "empty" when nothing does.
        public string StateSignature
        {
            get
            {
                if (Active == null) return "empty";
                var d = Device;
                return Active.Port + "|" + Status + (d == null ? "" : string.Format("|{0:X4}:{1:X4}|{2}|{3}|{4}", d.Vid, d.Pid, d.Serial, d.SpeedCode, d.ProblemCode));
            }
        }
    }

    // Everything Windows' USB stack reports at one moment.
    internal class ScanResult
    {
        public DateTime Time;
        public List<Controller> Controllers = new List<Controller>();
        public List<PhysicalPort> Physical = new List<PhysicalPort>();
        public List<ProblemDevice> Problems = new List<ProblemDevice>();

        public static ScanResult Scan()
        {
            var r = new ScanResult { Time = DateTime.Now };
            foreach (var c in UsbStack.Controllers())
            {
                r.Controllers.Add(c);
                List<UsbPort> ports;
                // One controller that can't be read must not hide the others.
                try { ports = UsbStack.Ports(c); }
                catch (Exception ex) { c.Error = ex.Message; continue; }
                r.Physical.AddRange(Merge(c, ports));
            }
            r.Problems = UsbStack.Problems();
            return r;
        }

        // Twins name each other as CompanionPort; each pair becomes one hole, listed by its lowest number.
        private static List<PhysicalPort> Merge(Controller c, List<UsbPort> ports)
        {
            var holes = new List<PhysicalPort>();
            var taken = new HashSet<int>();
            foreach (var p in ports.OrderBy(x => x.Port))
            {
                if (!taken.Add(p.Port)) continue;
                var members = new List<UsbPort> { p };
                var twin = ports.FirstOrDefault(t => t != p && !taken.Contains(t.Port)
                    && (p.CompanionPort != 0 && t.Port == p.CompanionPort || t.CompanionPort == p.Port));
                if (twin != null) { members.Add(twin); taken.Add(twin.Port); }
                holes.Add(new PhysicalPort(c, members));
            }
            return holes;
        }
    }
}
