// STAND-IN for Windows' USB stack, built where Windows is not (see README). It has the members of
// src/UsbStack.cs, which asks the real stack through SetupAPI, the hub IOCTLs and CfgMgr32; this one
// reads a plain-text bus file instead, again at every scan, so that editing the file plugs, unplugs
// and breaks devices. The file's path is the USBPORTSCOUT_BUS setting, else stubs/bus.txt; the format
// is described at the top of stubs/bus.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UsbPortScout
{
    internal static class UsbStack
    {
        public static string BusFile { get { return Environment.GetEnvironmentVariable("USBPORTSCOUT_BUS") ?? Path.Combine("stubs", "bus.txt"); } }

        // A line's first word, then its words and name=value pairs (a value with spaces is quoted).
        private class Line
        {
            public string Kind, First;
            public HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string this[string name] { get { string v; return Values.TryGetValue(name, out v) ? v : null; } }
            public int Int(string name, int radix = 10) { var v = this[name]; return v == null ? 0 : Convert.ToInt32(v, radix); }
        }

        private static List<Line> Read()
        {
            var lines = new List<Line>();
            foreach (var raw in File.ReadAllLines(BusFile))
            {
                var text = raw.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                var words = Regex.Matches(text, "(\\w+)=\"([^\"]*)\"|(\\w+)=(\\S+)|(\\S+)").Cast<Match>().ToList();
                var l = new Line { Kind = words[0].Value.ToLowerInvariant() };
                foreach (var w in words.Skip(1))
                {
                    if (w.Groups[1].Success) l.Values[w.Groups[1].Value] = w.Groups[2].Value;
                    else if (w.Groups[3].Success) l.Values[w.Groups[3].Value] = w.Groups[4].Value;
                    else { l.Flags.Add(w.Value); if (l.First == null) l.First = w.Value; }
                }
                lines.Add(l);
            }
            return lines;
        }

        // The lines of each controller: its own line, then its ports and devices up to the next one.
        private static List<List<Line>> Blocks()
        {
            var blocks = new List<List<Line>>();
            foreach (var l in Read())
            {
                if (l.Kind == "controller") blocks.Add(new List<Line>());
                if (blocks.Count > 0 && l.Kind != "problem") blocks[blocks.Count - 1].Add(l);
            }
            return blocks;
        }

        public static List<Controller> Controllers()
        {
            return Blocks().Select((b, i) => new Controller
            {
                Name = b[0]["name"] ?? "USB host controller", Location = b[0]["location"],
                InstanceId = b[0]["id"] ?? b[0]["name"], ProblemCode = b[0].Int("problem"), Path = i.ToString(CultureInfo.InvariantCulture),
            }).ToList();
        }

        public static List<UsbPort> Ports(Controller c)
        {
            var blocks = Blocks();
            int i = int.Parse(c.Path, CultureInfo.InvariantCulture);
            // the bus file was edited since the controller list was read
            if (i >= blocks.Count) throw new IOException("The controller is gone.");
            var block = blocks[i];
            if (block[0].Flags.Contains("unreadable")) throw new IOException("Windows refused to open the controller's root hub.");
            var devices = block.Where(l => l.Kind == "device").ToList();
            return block.Where(l => l.Kind == "port").Select(l =>
            {
                var dev = devices.FirstOrDefault(d => d.First == l.First);
                return new UsbPort
                {
                    Id = c.InstanceId + "#" + l.First, Port = int.Parse(l.First, CultureInfo.InvariantCulture),
                    Usb3 = l.Flags.Contains("usb3"), TypeC = l.Flags.Contains("typec"), HaveConnectorInfo = true,
                    UserConnectable = !l.Flags.Contains("internal"), CompanionPort = l.Int("companion"),
                    Status = dev == null ? ConnStatus.NoDevice : Status(dev),
                    Device = dev == null ? null : Device(dev, devices),
                };
            }).ToList();
        }

        private static ConnStatus Status(Line d)
        {
            return d["status"] == null ? ConnStatus.Connected : (ConnStatus)Enum.Parse(typeof(ConnStatus), d["status"], true);
        }

        // A device on a hub is written "device 2.3": port 3 of the hub on port 2.
        private static UsbDevice Device(Line d, List<Line> all)
        {
            var dev = new UsbDevice
            {
                Vid = (ushort)d.Int("vid", 16), Pid = (ushort)d.Int("pid", 16), BcdUsb = (ushort)d.Int("bcd", 16),
                DeviceClass = (byte)d.Int("class", 16), Product = d["product"], WindowsName = d["name"], Serial = d["serial"],
                SpeedCode = d["speed"] == null ? -1 : d.Int("speed"), SuperSpeedCapable = d.Flags.Contains("superspeed"),
                ProblemCode = d.Int("problem"), IsHub = d.Flags.Contains("hub") || d.Int("class", 16) == 9,
            };
            if (dev.Vid != 0)
                dev.InstanceId = d["id"] ?? string.Format("USB\\VID_{0:X4}&PID_{1:X4}\\{2}", dev.Vid, dev.Pid, dev.Serial ?? "5&0&" + d.First);
            if (dev.IsHub)
                dev.Children = all.Where(x => x.First.StartsWith(d.First + ".") && x.First.IndexOf('.', d.First.Length + 1) < 0)
                    .Select(x => Device(x, all)).ToList();
            return dev;
        }

        public static List<ProblemDevice> Problems()
        {
            return Read().Where(l => l.Kind == "problem")
                .Select(l => new ProblemDevice { Code = l.Int("code"), Name = l["name"], InstanceId = l["id"] }).ToList();
        }
    }
}
