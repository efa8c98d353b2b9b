using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace UsbPortScout
{
    // Every picture the app can draw, and the one on show: the user's own choice, else the one the
    // BIOS names, else the generic tower.
    internal static class Models
    {
        // For PCs the catalog doesn't know: a tower with more holes than most have, so that the user
        // can hide the ones that aren't there.
        private static readonly Layout.Family GenericTower = new Layout.Family
        {
            Id = "generic", Gen = "Other", Name = "Generic tower PC", Display = "Generic tower PC (not your exact model)",
            Skus = new string[0], Boards = new string[0], Match = new string[0],
            Front = "PWR, A3, A3, C10, AUDIO, AUDIO2", Rear = "[A2/A2], [A3/A3], LAN, [A10/C10], AUDIO, GPU", Inside = "H3, H2, H2",
            Note = "This PC isn't in the catalog, so this is a generic tower. Choose your model under Picture if it is listed; " +
                   "otherwise run Test & Map Ports and mark the holes your PC doesn't have as \"Not on this PC\".",
        };

        public static readonly PcModel Generic = Layout.Build(GenericTower, "Generic tower");
        public static readonly List<PcModel> All = Catalog.BuildAll().Concat(new[] { Generic }).ToList();

        public static string SystemName = "Unknown PC";
        public static PcModel Current = Generic;

        private static string ChoiceFile { get { return Path.Combine(PortMap.Folder, "picture.txt"); } }

        // Reads this PC's identity from the registry and picks the picture to show.
        public static void Load()
        {
            string product = "", sku = "", board = "", maker = "";
            using (var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                if (bios != null)
                {
                    Func<string, string> read = n => (bios.GetValue(n) as string ?? "").Trim();
                    maker = read("SystemManufacturer"); product = read("SystemProductName");
                    sku = read("SystemSKU"); board = read("BaseBoardProduct");
                }
            }
            var name = (maker + " " + product).Trim();
            SystemName = name.Length > 0 ? name : "Unknown PC";
            string saved = File.Exists(ChoiceFile) ? File.ReadAllText(ChoiceFile).Trim() : null;
            Current = All.FirstOrDefault(m => m.Id == saved) ?? Detect(product, sku, board);
        }

        // The model whose match strings name the BIOS product or SKU, else whose family lists the
        // baseboard; an exact name wins over one found inside a longer string (a SKU such as
        // "BOXNUC8i5BEH" holds the product name). Nothing named gives the generic picture.
        public static PcModel Detect(string product, string sku, string board)
        {
            var ids = new[] { product, sku, board }.Where(s => !string.IsNullOrEmpty(s)).ToList();
            Func<string, string, bool> same = (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            Func<string, string, bool> inside = (a, b) => a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (var matches in new[] { same, inside })
            {
                var m = All.FirstOrDefault(x => x.MatchStrings.Any(s => ids.Any(id => matches(id, s)))
                    || x.Family.Boards.Any(b => !string.IsNullOrEmpty(board) && matches(board, b)));
                if (m != null) return m;
            }
            return Generic;
        }

        // The user's pick from the Picture menu; it wins over detection at the next start.
        public static void Choose(PcModel m)
        {
            Current = m;
            Directory.CreateDirectory(PortMap.Folder);
            File.WriteAllText(ChoiceFile, m.Id);
        }
    }
}
