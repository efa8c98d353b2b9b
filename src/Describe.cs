/*
 * Builds the plain-text descriptions of USB ports. It produces hover tooltips for drawn slots and
 * for discovered port tiles, the details pane, and a copyable report. The tooltip and details
 * methods fill a StringBuilder and, once a physical port is known, pass it to AppendState for the
 * description of what is plugged in. AppendState uses Explain for the status prose and Wrap to
 * fold it into lines. Report walks the current model's slots, then the scan's controllers,
 * physical ports and problem devices, reading the placement dictionary and port map throughout.
 * Everything reads Models.Current at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UsbPortScout
{
    /// <summary>
    /// Writes the tooltips, the details pane and the copyable report.
    /// A facilities technician is not assumed to know what a USB controller is; every line
    /// has to say what is wrong and what to do about it in plain words.
    /// </summary>
    static class Describe
    {
        /// <summary>Short tooltip that appears when hovering over a port.</summary>
        public static string SlotTooltip(Slot slot, Placement pl, SlotState st)
        {
            var t = new StringBuilder();
            t.AppendLine(slot.Name.ToUpperInvariant());

            // A hidden slot returns early, so its spec, identification and last test result are
            // never shown.
            if (st != null && st.Hidden)
            {
                t.AppendLine("Hidden: you marked this port as not existing on this PC.");
                t.AppendLine("Right-click it and choose \"Show this port again\" if that was a mistake.");
                // AppendLine leaves a trailing newline, and TrimEnd removes it so the tooltip does
                // not end with a blank line.
                return t.ToString().TrimEnd();
            }

            t.AppendLine("Should be: " + slot.Spec);
            // A model with no family gives an empty string, which fails both checks below, so no
            // ordering note appears.
            var conf = Models.Current.Family?.Confidence ?? "";
            // Any confidence containing "low" in any letter case counts, for example "Low" or
            // "very low". The "medium" test is an exact, case-sensitive match.
            if (conf.IndexOf("low", StringComparison.OrdinalIgnoreCase) >= 0 || conf == "medium")
                t.AppendLine("Note: Intel's documents don't pin down the exact order of the ports on this model, so the\ndrawing's left-to-right order may be off. The port test still finds the right hole.");
            t.AppendLine();

            // A null placement is treated the same as a placement with no port: both take the
            // not-identified branch.
            var pp = pl?.Port;
            if (pp == null)
            {
                t.AppendLine("Not identified yet. Windows reports its ports by number only, and ports of the");
                t.AppendLine("same type look identical to it, so this app can't know which number is this");
                t.AppendLine("hole until you show it once.");
                t.AppendLine();
                t.AppendLine("Click \"Test & Map Ports…\", plug a device into this port when asked, and");
                t.AppendLine("it will be identified (and tested) for good.");
                // The Thunderbolt power-down note is shown only while the port is unidentified.
                if (slot.Kind == SlotKind.Thunderbolt)
                {
                    t.AppendLine();
                    t.AppendLine("Note: the Thunderbolt chip powers down when nothing is plugged in, so its");
                    t.AppendLine("USB controller can disappear from Windows until a device is connected.");
                }
            }
            else
            {
                // Confirmed separates placements made by the port test from placements inferred
                // from what Windows reports.
                t.AppendLine(pl.Confirmed ? "Identified by the port test (certain)." : "Best guess from what Windows reports (run Test & Map to be certain).");
                t.AppendLine("Windows sees it as: " + pp.Ctrl.ShortName + ", port " + pp.PortNumbersText);
                t.AppendLine();
                AppendState(t, pp);
            }

            // A non-null Test marks that a result was recorded. The time format shows month, day
            // and 12-hour clock time, with no year.
            if (st?.Test != null)
            {
                t.AppendLine();
                t.AppendLine("Last test (" + st.TestTime.ToString("MMM d, h:mm tt") + "): " + st.Test + " — " + st.TestDetail);
            }
            t.AppendLine();
            t.AppendLine("Click for full details below. Right-click to hide it if this PC doesn't have this port,");
            t.AppendLine("or to make the app forget which port it is.");
            return t.ToString().TrimEnd();
        }

        /// <summary>Plain-English description of what is attached to a physical port.</summary>
        public static void AppendState(StringBuilder sb, PhysicalPort pp)
        {
            // A null Active means nothing is attached, so the method stops before reading any
            // device data.
            var ap = pp.Active;
            if (ap == null)
            {
                sb.AppendLine("Status: EMPTY — nothing plugged in.");
                sb.AppendLine("An empty port can't be judged good or bad. Plug in a device you know works");
                sb.AppendLine("(a USB 3 flash drive is ideal) and watch this port turn green.");
                return;
            }
            sb.AppendLine("Status: " + Explain.ShortStatus(ap.Status));
            // Wrap folds the Explain text at 78 columns. A line appended after it provides the
            // final newline.
            sb.AppendLine(Wrap(Explain.Status(ap.Status)));
            var d = ap.Device;
            // With a status but no device, only the two status lines are written.
            if (d == null) return;

            // Device details appear only for Connected. Other statuses with a device show just the
            // status lines.
            if (ap.Status == ConnStatus.Connected)
            {
                sb.AppendLine();
                sb.AppendLine("Device: " + d.BestName);
                if (!string.IsNullOrEmpty(d.WindowsName) && d.WindowsName != d.BestName)
                    sb.AppendLine("Windows calls it: " + d.WindowsName);
                sb.AppendLine("Speed: " + d.SpeedText);
                // The fallback warning needs both conditions: the device dropped from USB 3, and
                // the port has a USB 3 side. A USB 2-only port never warns.
                if (d.FellBackFromUsb3 && pp.Usb3)
                {
                    sb.AppendLine();
                    sb.AppendLine("WARNING: this is a USB 3 device but it is only running at USB 2 speed.");
                    sb.AppendLine("The port's USB 3 contacts (the extra row of pins inside) may be dirty, bent or");
                    sb.AppendLine("damaged, or the cable/extension is USB 2 only. Try it straight in, no cable.");
                }
                if (d.ProblemCode != 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Device Manager problem: Code " + d.ProblemCode + " — " + Explain.Problem(d.ProblemCode));
                }
                if (d.IsHub)
                {
                    sb.AppendLine();
                    // The header counts only children with a non-zero vendor id. The list below
                    // shows the first 12 children of any kind, so the two figures can differ.
                    sb.AppendLine("This is a USB hub with " + d.Children.Count(c => c.Vid != 0) + " device(s) on it:");
                    foreach (var c in d.Children.Take(12))
                        sb.AppendLine("   • " + c.BestName + (c.ShortSpeed.Length > 0 ? " (" + c.ShortSpeed + ")" : "") + (c.ProblemCode != 0 ? " — Code " + c.ProblemCode : ""));
                }
            }
        }

        /// <summary>Full details shown when a port is clicked.</summary>
        public static string PortDetails(Slot slot, Placement pl, SlotState st, PhysicalPort pp)
        {
            var t = new StringBuilder();
            // With a null slot the header is skipped and the text begins with the device state.
            if (slot != null)
            {
                t.AppendLine(slot.Name + "  —  should be " + slot.Spec);
                t.AppendLine(pp == null ? "Not identified yet: run Test & Map Ports." : (pl != null && pl.Confirmed ? "Identified by port test." : "Placement is a best guess."));
                if (st?.Test != null)
                    t.AppendLine("Last test " + st.TestTime.ToString("g") + ": " + st.Test + " — " + st.TestDetail);
                t.AppendLine();
            }
            // Without a port, only the header is returned, or an empty string when the slot was
            // null too.
            if (pp == null) return t.ToString();

            AppendState(t, pp);

            t.AppendLine();
            t.AppendLine("— Technical —");
            t.AppendLine("Controller: " + pp.Ctrl.Name + (pp.Ctrl.Location != null ? "  (" + pp.Ctrl.Location + ")" : ""));
            // There is one line per Windows port number merged into this physical port, such as
            // its SuperSpeed and high-speed twins.
            foreach (var m in pp.Members)
            {
                t.AppendLine($"  Port {m.Port}: {m.ProtoText}, {(m.TypeC ? "Type-C" : "Type-A/other")}, " +
                    (m.HaveConnectorInfo ? (m.UserConnectable ? "user-connectable" : "internal (not user-connectable)") : "connectability unknown") +
                    $", status {m.Status}" + (m.CompanionPort != 0 ? $", twin = port {m.CompanionPort}" : ""));
            }
            var d = pp.Device;
            // A vendor id of 0 skips the identifier lines.
            if (d != null && d.Vid != 0)
            {
                // bcdUSB is split into a high byte, then two nibbles. For example, 0x0320 gives 3,
                // then 2, then 0, printed as "3.20".
                t.AppendLine($"  VID:PID {d.Vid:X4}:{d.Pid:X4}   bcdUSB {d.BcdUsb >> 8}.{(d.BcdUsb >> 4) & 0xF}{d.BcdUsb & 0xF}   class 0x{d.DeviceClass:X2}");
                if (!string.IsNullOrEmpty(d.Serial)) t.AppendLine("  Serial: " + d.Serial);
                if (!string.IsNullOrEmpty(d.InstanceId)) t.AppendLine("  Instance: " + d.InstanceId);
            }
            return t.ToString();
        }

        public static string TileTooltip(PhysicalPort pp, string slotName, bool confirmed)
        {
            var t = new StringBuilder();
            // The heading is the controller short name and port numbers, uppercased.
            t.AppendLine((pp.Ctrl.ShortName + " — port " + pp.PortNumbersText).ToUpperInvariant());
            t.AppendLine(pp.KindText + (pp.Connectable ? "" : " · INTERNAL (built-in, not a hole on the case)"));
            // Ports without a slot get different advice: connectable ports are sent to Test & Map,
            // while internal ones are described as built in.
            t.AppendLine(slotName != null ? "On the picture: " + slotName + (confirmed ? "" : " (best guess)")
                : (pp.Connectable ? "Not placed on the picture yet — run Test & Map Ports." : "Used by something built into the NUC (e.g. Bluetooth)."));
            t.AppendLine();
            t.AppendLine("\"SS\" = the port's USB 3 (SuperSpeed) side, \"HS\" = its USB 2 side.");
            t.AppendLine("Windows lists each physical USB 3 port twice, once per side; this app merges them.");
            t.AppendLine();
            AppendState(t, pp);
            return t.ToString().TrimEnd();
        }

        /// <summary>A complete, copy-and-paste status report.</summary>
        public static string Report(ScanResult r, Dictionary<string, Placement> place, PortMap map)
        {
            var t = new StringBuilder();
            t.AppendLine("USB Port Scout report — " + r.Time.ToString("f"));
            t.AppendLine("PC: " + Models.SystemName);
            t.AppendLine("Picture: " + Models.Current.Name);
            t.AppendLine();

            t.AppendLine("PHYSICAL PORTS");
            foreach (var slot in Models.Current.Slots)
            {
                // The indexer throws if a slot has no entry, so place must hold every slot of the
                // current model.
                var pl = place[slot.Id];
                var st = map.State(slot.Id);
                if (st.Hidden) continue;
                var pp = pl.Port;
                // There are three outcomes: not identified, empty, or the short status. Connected
                // devices add name and speed, plus [WARNING] when health is Warn.
                string what = pp == null ? "not identified"
                    : pp.Active == null ? "empty"
                    : Explain.ShortStatus(pp.Status) + (pp.Device != null && pp.Status == ConnStatus.Connected ? ": " + pp.Device.BestName + " @ " + pp.Device.ShortSpeed + (pp.Health == Health.Warn ? " [WARNING]" : "") : "");
                // The slot name is left-aligned in 34 characters so the status column lines up.
                t.AppendLine($"  {slot.Name,-34} {what}" + (st.Test != null ? $"   (last test {st.Test} {st.TestTime:g})" : ""));
            }

            t.AppendLine();
            t.AppendLine("CONTROLLERS");
            foreach (var c in r.Controllers)
                t.AppendLine("  " + c.Name + (c.ProblemCode != 0 ? $"  ** Code {c.ProblemCode}: {Explain.Problem(c.ProblemCode)}" : "") + (c.Error != null ? "  ** " + c.Error : ""));

            t.AppendLine();
            t.AppendLine("ALL PORTS WINDOWS REPORTS");
            foreach (var pp in r.Physical)
            {
                // This reverse lookup compares ports by reference. For an unplaced port,
                // FirstOrDefault yields a default pair whose Key is null, so no "=" suffix is
                // added.
                var slot = place.FirstOrDefault(kv => kv.Value.Port == pp).Key;
                t.AppendLine($"  [{pp.Ctrl.ShortName}] port {pp.PortNumbersText}  {pp.KindText}" + (pp.Connectable ? "" : " (internal)") +
                    "  -> " + (pp.Active == null ? "empty" : Explain.ShortStatus(pp.Status) + (pp.Device != null && pp.Status == ConnStatus.Connected ? ": " + pp.Device.BestName + " @ " + pp.Device.ShortSpeed : "")) +
                    (slot != null ? $"   = {Models.Current.Get(slot).Name}" : ""));
            }

            t.AppendLine();
            t.AppendLine("DEVICE MANAGER PROBLEMS (USB)");
            // An empty list prints "none" so the section is never blank.
            if (r.Problems.Count == 0) t.AppendLine("  none");
            foreach (var pd in r.Problems)
                t.AppendLine($"  Code {pd.Code}: {pd.Name} — {Explain.Problem(pd.Code)}  [{pd.InstanceId}]");

            return t.ToString();
        }

        /// <summary>
        /// Wrapping is greedy on single spaces and has no trailing newline. With width 10, "aaaa
        /// bbbb cccc" becomes "aaaa bbbb", then "cccc": 4+1+4=9 fits, but 9+1+4=14 breaks. Newlines
        /// already in s are not counted.
        /// </summary>
        public static string Wrap(string s, int width = 78)
        {
            var words = s.Split(' ');
            var sb = new StringBuilder();
            int col = 0;
            foreach (var w in words)
            {
                // The col > 0 guard keeps an over-long first word from producing an empty line.
                // Such a word sits alone on its line unbroken.
                if (col + 1 + w.Length > width && col > 0) { sb.AppendLine(); col = 0; }
                if (col > 0) { sb.Append(' '); col++; }
                sb.Append(w);
                col += w.Length;
            }
            return sb.ToString();
        }
    }
}
