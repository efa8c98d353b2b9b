using System;
using System.Drawing;

namespace UsbPortScout
{
    // Display-scale helpers. The colours / fonts used by forms come from Theme; this file only holds DPI math.
    internal static class Ui
    {
        private static float _dpi;
        public static float Dpi
        {
            get
            {
                // The DPI is read once and cached; 96 is used when it can't be read or reads as
                // zero.
                if (_dpi <= 0f)
                {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpi = g.DpiX; } catch { _dpi = 96f; }
                    if (_dpi <= 0f) _dpi = 96f;
                }
                return _dpi;
            }
        }

        // Scales a size given for a 96 DPI screen to the current screen's DPI.
        public static int Px(int logical) { return (int)Math.Round(logical * Dpi / 96f); }
        /// <summary>
        /// At 144 DPI, Px(10f) is 15f; the int overload rounds to the nearest pixel.
        /// </summary>
        public static float Px(float logical) { return logical * Dpi / 96f; }
    }
}
