/*
 * Turns a family description of a machine's faces into a drawable PcModel. Each face listing is
 * parsed into items, which are sized, flowed into rows and packed into panel boxes. Every USB
 * token then becomes a labelled Slot with an id and spec text, and any other token becomes a plain
 * Mark. Build calls its local addPanel for each face in reading order, packs the panels into
 * canvas rows, and calls PlacePanel for each panel; every call appends to the same marks and slots
 * lists. Finally Build records each slot's speed class and attaches GenericGuess, which pairs a
 * slot with a detected port when only one of each remains in a class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbPortScout
{
    /// <summary>
    /// Draws a figure from a small family description. Each face is a comma-separated list of items
    /// (left to right); a bracketed item such as "[A3/A3]" is a vertical stack, listed top to bottom,
    /// and "|" starts a new row. Tokens:
    /// A2 A3 A10 (Type-A) · C3 C10 C20 (USB-C) · TB3 TB4 (Thunderbolt) · H2 H3 (header) · DC
    /// PWR HDMI HDMI2 MDP DP LAN LAN2 AUDIO AUDIO2 SPDIF WIFI KLOCK SD IR VGA SERIAL CMOS GPU MHDMI
    /// AC OPTICAL EXPANSION; any other word gives a generic mark. An empty listing or "none" gives no face.
    /// </summary>
    static class Layout
    {
        /// <summary>
        /// PortW is the width of a USB item or a mixed stack, and HeaderW the width of an all-USB
        /// stack holding a header token; MaxPanelW makes a face flow onto more rows, and MaxRowW
        /// caps the panels placed side by side.
        /// </summary>
        const float PortW = 96, HeaderW = 255;   // item widths on a face
        /// <summary>
        /// A row of single items is RowH tall; every extra token in the tallest stack of that row
        /// adds StackGap.
        /// </summary>
        const float RowH = 128, StackGap = 104;
        const float Pad = 18;
        const float MaxPanelW = 880, MaxRowW = 1120;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a USB token is A or C followed by a digit, anything
        /// starting with TB, or H plus exactly one digit; "AC", "AUDIO", "CMOS" and "HDMI"
        /// therefore fall through to marks.
        /// </summary>
        public static bool IsUsbToken(string t) => t.StartsWith("A") && t.Length >= 2 && char.IsDigit(t[1])
            || t.StartsWith("C") && t.Length >= 2 && char.IsDigit(t[1]) || t.StartsWith("TB") || (t.StartsWith("H") && t.Length == 2 && char.IsDigit(t[1]));

        // the connector kind of a token
        static SlotKind KindOf(string t) => t.StartsWith("TB") ? SlotKind.Thunderbolt : t.StartsWith("C") ? SlotKind.TypeC
            : t.StartsWith("H") ? SlotKind.Header : SlotKind.TypeA;

        /// <summary>
        /// Speed class used by the guesser: A2, its charging form A2C and H2 are "u2"; every other
        /// non-C, non-TB token, including A10 and H3, is "a3".
        /// </summary>
        public static string ClassOf(string t) =>
            t.StartsWith("TB") ? "tb" : t.StartsWith("C") ? "c" : (t == "A2" || t == "A2C" || t == "H2") ? "u2" : "a3";

        public static string Spec(string t)
        {
            // A trailing C on an A token marks a charging port, e.g. "A3C" looks up "A3" and then
            // gets the charging note appended.
            bool charging = t.StartsWith("A") && t.EndsWith("C");
            string code = charging ? t.Substring(0, t.Length - 1) : t;
            string s;
            switch (code)
            {
                case "A2": s = "USB 2.0 Type-A (480 Mbps)"; break;
                case "A3": s = "USB 3.x Type-A (5 Gbps)"; break;
                case "A10": s = "USB 3.2 Gen 2 Type-A (10 Gbps)"; break;
                case "C3": s = "USB-C (5 Gbps)"; break;
                case "C10": s = "USB-C, USB 3.2 Gen 2 (10 Gbps)"; break;
                case "C20": s = "USB-C, USB 3.2 Gen 2x2 (20 Gbps)"; break;
                case "TB3": s = "Thunderbolt 3 USB-C (40 Gbps; plain USB devices run at up to 10 Gbps)"; break;
                case "TB4": s = "Thunderbolt 4 / USB4 USB-C (40 Gbps; plain USB devices run at up to 10 Gbps)"; break;
                case "H2": s = "USB 2.0 port on an internal motherboard header (480 Mbps)"; break;
                case "H3": s = "USB 3.x port on an internal motherboard header"; break;
                // Unknown codes are shown as the raw token.
                default: s = code; break;
            }
            return charging ? s + " — charging / \"Always On\" port (can charge phones even when the PC is off or asleep)" : s;
        }

        static string KindWord(string t) => t.StartsWith("TB") ? "Thunderbolt" : t.StartsWith("C") ? "USB-C" : t.StartsWith("H") ? "header" : "USB-A";

        /// <summary>
        /// Builds a rectangle of fixed size centred on (cx, cy); the width is also read by MarkW to
        /// size non-USB items.
        /// </summary>
        static Mark MarkFor(string t, float cx, float cy)
        {
            float w, h; bool round = false; string label;
            switch (t) {
                case "DC": w = 24; h = 24; round = true; label = "DC in"; break;
                case "PWR": w = 30; h = 30; round = true; label = "Power"; break;
                case "HDMI": w = 54; h = 20; label = "HDMI"; break;
                case "HDMI2": w = 54; h = 20; label = "HDMI 2"; break;
                case "MDP": w = 34; h = 18; label = "Mini DP"; break;
                case "DP": w = 46; h = 20; label = "DisplayPort"; break;
                case "LAN": w = 42; h = 36; label = "Network"; break;
                case "LAN2": w = 42; h = 36; label = "Network 2"; break;
                case "AUDIO": w = 20; h = 20; round = true; label = "Audio"; break;
                case "AUDIO2": w = 20; h = 20; round = true; label = "Audio 2"; break;
                case "SPDIF": w = 20; h = 20; round = true; label = "Optical"; break;
                case "SD": w = 46; h = 10; label = "SD card"; break;
                case "IR": w = 28; h = 16; label = "IR"; break;
                case "KLOCK": w = 14; h = 10; label = "Lock"; break;
                case "VGA": w = 56; h = 24; label = "VGA"; break;
                case "SERIAL": w = 50; h = 22; label = "Serial"; break;
                case "WIFI": w = 16; h = 16; round = true; label = "Antenna"; break;
                case "CMOS": w = 14; h = 14; round = true; label = "CMOS"; break;
                case "GPU": w = 150; h = 46; label = "Graphics card"; break;
                case "MHDMI": w = 40; h = 16; label = "Mini HDMI"; break;
                case "AC": w = 40; h = 28; label = "AC power"; break;
                case "OPTICAL": w = 20; h = 20; round = true; label = "Optical"; break;
                case "EXPANSION": w = 70; h = 24; label = "Expansion"; break;
                // Unknown words keep their first letter and lowercase the rest, so "FOO" is
                // labelled "Foo".
                default: w = 40; h = 20; label = t.Substring(0, 1) + t.Substring(1).ToLowerInvariant(); break;
            }
            return new Mark(cx - w / 2, cy - h / 2, w, h, round, label);
        }

        public class Family
        {
            /// <summary>
            /// Front through Inside are listings in the Parse format; the *Title fields replace the
            /// default panel titles, Display replaces the built name, Match becomes the model's
            /// match strings, and RearIsPlate switches rear USB labels to row numbers.
            /// </summary>
            public string Id, Name, Gen, Note;
            public string[] Skus, Boards;
            public string Front, Rear, Left, Right, Top, Inside;
            public string FrontTitle, RearTitle, LeftTitle, RightTitle;
            public string[] Match;
            public string Display;
            public bool Laptop;
            public bool RearIsPlate;
            public List<(string[], Family)> Variants = new List<(string[], Family)>();
            public string Confidence = "";
        }

        /// <summary>
        /// One comma-separated entry of a face; a lone "|" entry is kept as an item whose Token is
        /// "|" and marks a row break.
        /// </summary>
        class Item
        {
            public string Token;           // e.g. "[A3/A3]" — rendered as a vertical stack
            public List<string> Stack;     // the tokens of that stack, top first
            public float Width;
            public bool IsUsb => Stack.Any(IsUsbToken);
        }

        // split a listing like "LAN, [A3/A3], DC" into items; a bracketed item is one stack
        // of tokens separated by '/'
        static List<Item> Parse(string spec)
        {
            var items = new List<Item>();
            // An empty listing or "none" yields zero items, which makes addPanel drop the face.
            if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return items;
            // Padding "|" with commas makes each break its own entry even without surrounding
            // commas: "A3|LAN" becomes "A3,|,LAN" and so items A3, |, LAN.
            foreach (var raw in spec.Replace("|", ",|,").Split(','))
            {
                // Uppercasing lets lowercase listings match the upper-case switch cases.
                var t = raw.Trim().ToUpperInvariant();
                if (t.Length == 0) continue;
                var item = new Item { Token = t };
                // "[A3/LAN]" gives the stack A3 then LAN, top first; blank parts between slashes
                // are dropped.
                if (t.StartsWith("["))
                    item.Stack = t.Trim('[', ']').Split('/').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                else
                    item.Stack = new List<string> { t };
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Width of a non-USB mark, measured by building one at the origin.
        /// </summary>
        static float MarkW(string t) => MarkFor(t, 0, 0).R.Width;

        /// <summary>
        /// Code is one of L, S, F, R, T or I; Prefix starts full slot labels and ShortPrefix starts
        /// short ones.
        /// </summary>
        class PanelPlan
        {
            public string Code, Title, Prefix, ShortPrefix;
            public float W, H;
            public bool Inside;
            public List<List<Item>> Rows = new List<List<Item>>(); // a wide face is flowed onto several rows
        }

        public static PcModel Build(Family f, string sku)
        {
            // The id lowercases the sku and hyphenates spaces ("My Sku" becomes "my-sku"); ??
            // binds looser than +, so Display, when set, replaces the whole "sku — name" string.
            var m = new PcModel { Id = sku.ToLowerInvariant().Replace(" ", "-"), Name = f.Display ?? sku + " — " + f.Name, Details = f.Note ?? "", MatchStrings = f.Match ?? new[] { sku }, Family = f };

            // the panels we have for this machine, in a tidy reading order on screen
            var panels = new List<PanelPlan>();
            // Parses one face, sizes its items, splits them into rows and appends the resulting
            // plan to panels; faces with nothing to draw add nothing.
            void addPanel(string code, string spec, string title, string prefix, string shortPrefix, bool inside = false)
            {
                var items = Parse(spec);
                if (items.Count == 0) return;
                // a side / the top panel is just a thin strip of metal — skip it unless it has a USB port on it
                if ((code == "L" || code == "S" || code == "T") && !items.Any(i => i.Stack.Any(IsUsbToken))) return;
                foreach (var it in items)
                {
                    if (it.Token == "|") continue;
                    float w;
                    // An all-USB stack takes HeaderW if any token is a header, else PortW; a mixed
                    // stack takes PortW; a pure mark stack takes its widest mark plus 22, at least
                    // 56 (GPU 150+22=172, DC 24+22 raised to 56).
                    if (it.Stack.All(IsUsbToken)) w = it.Stack.Any(x => x.StartsWith("H")) ? HeaderW : PortW;
                    else if (it.Stack.Any(IsUsbToken)) w = PortW;
                    else w = Math.Max(56f, it.Stack.Max(MarkW) + 22);   // a non-USB mark (GPU, LAN …)
                    it.Width = w;
                }
                var p = new PanelPlan { Code = code, Title = title, Prefix = prefix, ShortPrefix = shortPrefix, Inside = inside };
                if (items.Any(i => i.Token == "|"))
                {
                    // the user broke it into rows by hand with "|"
                    var cur = new List<Item>();
                    foreach (var it in items)
                        if (it.Token == "|") { if (cur.Count > 0) p.Rows.Add(cur); cur = new List<Item>(); }
                        else cur.Add(it);
                    if (cur.Count > 0) p.Rows.Add(cur);
                    items = items.Where(i => i.Token != "|").ToList();
                }
                else
                {
                    // an overlong face continues onto more rows rather than running off screen
                    float total = items.Sum(i => i.Width);
                    // Rows are chosen from total width but filled by item count: total 1000
                    // exceeds 880, giving 2 rows, and 11 items at 6 per row give rows of 6 and 5,
                    // so a row can still be wider than MaxPanelW.
                    int rows = total > MaxPanelW ? (int)Math.Ceiling(total / MaxPanelW) : 1;
                    int per = (int)Math.Ceiling((double)items.Count / rows);
                    for (int r = 0; r < rows; r++) p.Rows.Add(items.Skip(r * per).Take(per).ToList());
                }
                // Width is the widest row plus 36 of margin, at least 230 (300 inside); height is
                // a 34 title band, each row's height, then 10, e.g. one row with a two-high stack
                // gives 34+128+104+10=276.
                p.W = Math.Max(inside ? 300f : 230f, p.Rows.Max(row => row.Sum(i => i.Width)) + 36);
                p.H = 34 + p.Rows.Sum(row => (inside ? 52f : RowH) + (row.Max(i => i.Stack.Count) - 1) * StackGap) + 10;
                panels.Add(p);
            }
            // Laptops list the sides first and desktops the front and rear first; this order
            // decides which panels share a canvas row.
            if (f.Laptop)
            {
                addPanel("L", f.Left, f.LeftTitle ?? "LEFT SIDE", "Left side", "Left");
                addPanel("S", f.Right, f.RightTitle ?? "RIGHT SIDE", "Right side", "Right");
                addPanel("F", f.Front, f.FrontTitle ?? "FRONT EDGE", "Front", "Front");
                addPanel("R", f.Rear, f.RearTitle ?? "BACK EDGE", "Rear", "Rear");
            }
            else
            {
                addPanel("F", f.Front, f.FrontTitle ?? "FRONT", "Front", "Front");
                addPanel("R", f.Rear, f.RearTitle ?? "REAR  (looking at the back)", "Rear", "Rear");
                addPanel("L", f.Left, f.LeftTitle ?? "LEFT SIDE", "Left side", "Left");
                addPanel("S", f.Right, f.RightTitle ?? "RIGHT SIDE", "Right side", "Right");
            }
            // Top and Inside are tried for every family; an empty listing, or a top without USB,
            // adds nothing.
            addPanel("T", f.Top, "TOP", "Top", "Top");
            // motherboard headers — only when the family lists any
            addPanel("I", f.Inside, "INSIDE THE CASE (motherboard header — only matters if something is wired to it)", "Inside", "Inside", inside: true);

            // lay panels in rows (wraps if wider than ~1120px); panels in a row share its height
            var rowsOfPanels = new List<List<PanelPlan>>();
            foreach (var p in panels)
            {
                var cur = rowsOfPanels.LastOrDefault();
                // A new canvas row starts for the first panel, for any inside panel, after an
                // inside panel, or when the row's widths plus 20 px gaps would pass 1120, so an
                // inside panel always sits alone; panels of 500 and 560 share a row
                // (500+20+560=1080).
                if (p.Inside || cur == null || cur.Sum(x => x.W) + 20 * cur.Count + p.W > MaxRowW || cur.Any(x => x.Inside))
                    rowsOfPanels.Add(new List<PanelPlan> { p });
                else cur.Add(p);
            }
            // Canvas width is the widest row with its gaps plus a 20 px margin, at least 600.
            float canvasW = Math.Max(600, rowsOfPanels.Max(r => r.Sum(x => x.W) + 20 * (r.Count - 1)) + 20);
            var boxes = new List<Box>(); var marks = new List<Mark>(); var slots = new List<Slot>();
            float py = 22;
            foreach (var row in rowsOfPanels)
            {
                float rowH = row.Max(p => p.H);
                float totalW = row.Sum(p => p.W) + 20 * (row.Count - 1);
                // Leftover width is split evenly so each row spans the canvas: a lone 600-wide
                // panel on a 1000 canvas gains (1000-20-600)/1=380.
                float px = 10, spareW = (canvasW - 20 - totalW) / row.Count;
                foreach (var p in row)
                {
                    // In a shared row a panel under 70% of the row height keeps its own height;
                    // any other panel is stretched to the row height.
                    float boxW = p.W + spareW, boxH = row.Count > 1 && p.H < rowH * 0.7f ? p.H : rowH;
                    boxes.Add(new Box(px, py, boxW, boxH, p.Title));
                    PlacePanel(p, f, px, py, boxW, boxH, marks, slots);
                    px += boxW + 20;
                }
                // Rows are 26 px apart; CanvasH removes the last gap and adds 8.
                py += rowH + 26;
            }
            m.Boxes = boxes.ToArray(); m.Marks = marks.ToArray(); m.Slots = slots.ToArray();
            m.CanvasW = canvasW; m.CanvasH = py - 26 + 8;

            // class of each port, for the guesser
            var classes = new Dictionary<string, string>();
            // Keys are slot ids, which are unique per panel code, kind and running index.
            foreach (var s in slots) classes[s.Id] = s.Token == null ? "" : ClassOf(s.Token);
            // The lambda captures the classes map, so guessing works from the slot classes built
            // here.
            m.Guess = ctx => GenericGuess(ctx, classes);
            return m;
        }

        /// <summary>
        /// Places one panel's items inside its box, adding marks for non-USB tokens and labelled
        /// slots for USB tokens to the shared lists.
        /// </summary>
        static void PlacePanel(PanelPlan p, Family f, float bx, float by, float bw, float bh, List<Mark> marks, List<Slot> slots)
        {
            // Totals per CountKey across the whole panel, used to decide whether labels get
            // numbers and which end is "leftmost" or "rightmost".
            var counts = p.Rows.SelectMany(r => r).SelectMany(i => i.Stack).Where(IsUsbToken).GroupBy(CountKey).ToDictionary(g => g.Key, g => g.Count());
            // Running 1-based index per CountKey, advancing in reading order: rows top down, items
            // left to right, stack entries top to bottom.
            var seen = new Dictionary<string, int>();
            float totalH = p.Rows.Sum(row => (p.Inside ? 52f : RowH) + (row.Max(i => i.Stack.Count) - 1) * StackGap);
            // Centres the content vertically in the space below the 34 px title band and above the
            // 10 px bottom margin, never moving above the band.
            float baseY = by + 34 + Math.Max(0, (bh - 34 - 10 - totalH) / 2);
            foreach (var row in p.Rows)
            {
                float rowW = row.Sum(i => i.Width);
                // Rows are centred horizontally, except inside panels, which start Pad from the
                // left edge.
                float px = bx + (bw - rowW) / 2;
                if (p.Inside) px = bx + Pad;
                foreach (var it in row)
                {
                    float cx = px + it.Width / 2;
                    for (int si = 0; si < it.Stack.Count; si++)
                    {
                        string t = it.Stack[si];
                        // The first stack entry sits 30 px below the row top (24 inside), and each
                        // lower entry is StackGap further down.
                        float cy = baseY + (p.Inside ? 24 : 30) + si * StackGap;
                        if (!IsUsbToken(t)) { marks.Add(MarkFor(t, cx, cy)); continue; }
                        string kind = KindWord(t);
                        string key = CountKey(t);
                        seen[key] = seen.TryGetValue(key, out var n) ? n + 1 : 1;
                        int index = seen[key], total = counts[key];
                        string pos = it.Stack.Count > 1 ? (si == 0 ? "top" : si == it.Stack.Count - 1 ? "bottom" : "middle") : null;
                        string label, shortLabel, slotId;
                        // Two H2 ports read "Inside: USB 2.0 header port 1" and "… 2"; a lone
                        // header gets no number.
                        if (kind == "header") { label = "Inside: " + (t == "H3" ? "USB 3" : "USB 2.0") + " header port" + (total > 1 ? " " + index : ""); shortLabel = (t == "H3" ? "USB 3" : "USB 2.0") + " header" + (total > 1 ? " " + index : ""); }
                        else
                        {
                            string num = total > 1 ? " #" + index : "";
                            // Side faces count from front to back, the rear counts left to right
                            // as seen from behind, and other faces count left to right, e.g. the
                            // second of three front USB-A ports is "Front USB-A #2 (2nd from the
                            // left)".
                            string ofTotal = total > 1 && (p.Code == "L" || p.Code == "S") ? (index == 1 ? " (nearest the front)" : (index == total ? " (nearest the back)" : " (" + Ordinal(index) + " from the front)")) : total > 1 ? (p.Code == "R" ? (index == 1 ? " (leftmost seen from behind)" : (index == total ? " (rightmost seen from behind)" : " (" + Ordinal(index) + " from the left, seen from behind)")) : (index == 1 ? " (leftmost)" : (index == total ? " (rightmost)" : " (" + Ordinal(index) + " from the left)"))) : "";
                            // A stacked item replaces that phrase with its place in the stack,
                            // e.g. "(bottom of the 2nd stacked pair from the left)"; pairs counts
                            // every multi-token item, USB or not.
                            if (pos != null) { var pairs = p.Rows.SelectMany(r => r).Where(i => i.Stack.Count > 1).ToList(); int pn = pairs.IndexOf(it) + 1; ofTotal = " (" + pos + " of the " + (pairs.Count > 1 ? Ordinal(pn) + " " : "") + "stacked pair" + (pairs.Count > 1 ? " from the left" : "") + (p.Code == "R" ? ", seen from behind" : "") + ")"; }
                            // On a multi-row rear plate the phrase becomes the row number, adding
                            // left or right only when the row holds more than one USB item, with
                            // "left" meaning first in the row.
                            if (p.Rows.Count > 1 && p.Code == "R" && f.RearIsPlate) ofTotal = " (row " + (p.Rows.IndexOf(row) + 1) + " from the top" + (row.Count(i => i.Stack.Any(IsUsbToken)) > 1 ? ", " + (row.IndexOf(it) == 0 ? "left" : "right") : "") + ")";
                            label = p.Prefix + " " + kind + num + ofTotal;
                            // Short labels shorten Thunderbolt to "TB", or "TB/USB-C" when it is
                            // the only one, e.g. "Rear TB #2".
                            shortLabel = p.ShortPrefix + " " + (kind == "Thunderbolt" ? (total > 1 ? "TB" : "TB/USB-C") : (kind == "USB-A" ? "USB-A" : kind == "USB-C" ? "USB-C" : kind)) + num;
                        }
                        // Ids join the panel code, a kind letter and the index, e.g. "F_A2",
                        // "R_TB1", "I_HS1" for the first H3 header.
                        slotId = p.Code + "_" + (kind == "USB-A" ? "A" : kind == "USB-C" ? "C" : kind == "Thunderbolt" ? "TB" : (t == "H3" ? "HS" : "H")) + index;
                        // Header slots are drawn 97.5 px left of the item centre inside their
                        // wider item.
                        slots.Add(new Slot(slotId, label, shortLabel, KindOf(t), Spec(t), cx - (KindOf(t) == SlotKind.Header ? 97.5f : 0), cy) { Token = t });
                    }
                    px += it.Width;
                }
                // Advances by the same row height addPanel used for p.H, keeping slots inside the
                // box.
                baseY += (p.Inside ? 52f : RowH) + (row.Max(i => i.Stack.Count) - 1) * StackGap;
            }
        }

        /// <summary>
        /// Ports are numbered per connector kind, so A2, A3 and A10 share one sequence; headers are
        /// numbered per exact token, so H2 and H3 count separately.
        /// </summary>
        static string CountKey(string t) => t.StartsWith("H") ? t : KindWord(t);

        /// <summary>
        /// Only 1 to 3 get special suffixes; any larger number takes "th".
        /// </summary>
        static string Ordinal(int n) => n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";

        // --- generic guesser: if exactly one open port of a class and one candidate of that
        //     class remain, they pair up. ---
        internal static string PortClass(PhysicalPort p) => p.OnAddon ? "tb" : p.TypeC ? "c" : p.Usb3 ? "a3" : "u2";

        /// <summary>
        /// Classes are tried in the order tb, c, a3, u2; a pairing happens only when exactly one
        /// open slot and exactly one free port share a class.
        /// </summary>
        static void GenericGuess(GuessContext ctx, Dictionary<string, string> classes)
        {
            var order = new[] { "tb", "c", "a3", "u2" };
            foreach (var cls in order)
            {
                var need = classes.Where(kv => kv.Value == cls && ctx.Open(kv.Key)).Select(kv => kv.Key).ToList();
                var have = ctx.Free.Where(p => PortClass(p) == cls).ToList();
                if (need.Count == 1 && have.Count == 1) ctx.Put(need[0], have[0]);
            }
            // a Thunderbolt-labelled slot that turned out to be plain USB-C
            if (!classes.Values.Contains("c"))
            {
                var need = classes.Where(kv => kv.Value == "tb" && ctx.Open(kv.Key)).Select(kv => kv.Key).ToList();
                var have = ctx.Free.Where(p => PortClass(p) == "c").ToList();
                if (need.Count == 1 && have.Count == 1) ctx.Put(need[0], have[0]);
            }
        }
    }
}
