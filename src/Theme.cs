/*
 * Fixed colour palette for the dark UI, where port health is shown by colour. For maps a Health
 * value to its status colour, and the remaining fields are constant surface and text colours.
 */
using System.Drawing;
using System.Drawing.Text;

namespace UsbPortScout {
    // Colours for the dark UI; port states carry the colour.
    internal static class Theme {
        /// <summary>
        /// Ok, Warn, Error and Busy map to their same-named colours. Every other Health value falls
        /// through to Empty, so For never returns Unknown.
        /// </summary>
        public static Color For(Health h) {
            switch (h) { case Health.Ok: return Ok; case Health.Warn: return Warn; case Health.Error: return Error; case Health.Busy: return Busy; default: return Empty; }
        }

        // ---- colours: dark UI, port states carry the colour ----
        public static readonly Color Back = Color.FromArgb(0x1E, 0x22, 0x27);
        public static readonly Color Panel = Color.FromArgb(0x28, 0x2D, 0x34);
        public static readonly Color Case = Color.FromArgb(0x16, 0x18, 0x1C);
        public static readonly Color CaseEdge = Color.FromArgb(0x4E, 0x54, 0x5E);
        public static readonly Color Text = Color.FromArgb(0xE8, 0xEB, 0xF0);
        public static readonly Color Dim = Color.FromArgb(0x96, 0x9E, 0xAA);
        /// <summary>
        /// Neutral grey returned by For for any Health without its own case.
        /// </summary>
        public static readonly Color Empty = Color.FromArgb(0x5C, 0x64, 0x72);
        public static readonly Color Ok = Color.FromArgb(0x2E, 0xAD, 0x5B);
        public static readonly Color Warn = Color.FromArgb(0xE0, 0xA5, 0x26);
        public static readonly Color Error = Color.FromArgb(0xE0, 0x48, 0x48);
        public static readonly Color Busy = Color.FromArgb(0x3A, 0x8E, 0xE6);
        /// <summary>
        /// Not reachable through For; it is only used where referenced directly.
        /// </summary>
        public static readonly Color Unknown = Color.FromArgb(0x3C, 0x41, 0x4A);
        public static readonly Color Accent = Color.FromArgb(0x5A, 0xAA, 0xFF);
    }
}
