/*
 * Holds the built-in table of port layouts and expands it into one PcModel per listed SKU. Each
 * Layout.Family stores its ports per side (front, rear, left, right, top, inside) as
 * comma-separated code strings, plus its SKU and board lists. F builds a base family, and the
 * chained Var calls attach revisions whose null cells inherit from that base. BuildAll walks every
 * family and every SKU, lets Effective merge in the revision listing that SKU, if any, and hands
 * the result to Layout.Build. The cell strings are stored here exactly as written and are only
 * interpreted by Layout.Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbPortScout {
    // The board's sticker names the SKU. A catalog entry lists the SKUs a layout applies to, and
    // we look the detected SKU up. Each family (nuc5ry, nuc6ky, ...) is stored once and fanned out per SKU.
    internal static class Catalog {
        /// <summary>
        /// Shared RearTitle for every family whose RearIsPlate is true. Being const, it is usable
        /// inside the Families initializer regardless of field order.
        /// </summary>
        private const string PlateTitle = "REAR PLATE  (top → bottom)";

        // F = family. Var = a board revision that differs from the base: cells left as null fall back
        // to the base. Skus may be several, comma-separated.
        public static readonly Layout.Family[] Families = {
      F("dc3217","3rd gen","NUC Ice Canyon (DC3217IYE)","DC3217IYE","D33217GKE",
        "A2, IR", "DC, HDMI, HDMI, LAN, A2, A2", "", "", "PWR", "H2",
        "Front: 1x USB 2.0. Rear: 2x USB 2.0. Inside: spare port on the front-panel USB header. Power button is on top.",""),
            F("nuc5ry","5th gen","NUC5 Rock Canyon","NUC5i3RYH, NUC5i3RYK, NUC5i5RYH, NUC5i5RYK, NUC5i7RYH, NUC5i3RYHS, NUC5i3RYHSN, NUC5i5RYHS","NUC5i3RYB, NUC5i5RYB, NUC5i7RYB",
                "A3, A3C, AUDIO, IR", "DC, MDP, LAN, A3, A3, MHDMI", "", "KLOCK", "PWR","H2, H2",
                "Front: USB 3.0 + yellow charging USB 3.0. Rear: 2x USB 3.0. Power button on top.",
                "high"),
            F("nuc5py","5th gen","NUC5 Pinnacle Canyon (Celeron/Pentium)","NUC5CPYH, NUC5PPYH, NUC5PGYH","NUC5CPYB, NUC5PPYB",
                "A3, A3C, AUDIO, IR", "DC, AUDIO2, HDMI, LAN, A3, A3, VGA", "SD", "", "PWR","H2, H2",
                "Front: USB 3.0 + yellow charging USB 3.0. Rear: 2x USB 3.0 (VGA position approximate).",
                "medium"),
            F("nuc5my","5th gen","NUC5 Maple Canyon (vPro)","NUC5i5MYHE, NUC5i3MYHE","NUC5i5MYBE, NUC5i3MYBE",
                "A3, A3, AUDIO", "DC, MDP, LAN, A3, A3, MDP", "", "KLOCK", "PWR","H2, H2",
                "Front: 2x USB 3.0. Rear: 2x USB 3.0, two Mini DisplayPorts.",
                "medium"),
            F("nuc6sy","6th gen","NUC6 Swift Canyon","NUC6i3SYH, NUC6i3SYK, NUC6i5SYH, NUC6i5SYK","NUC6i3SYB, NUC6i5SYB",
                "A3, A3C, AUDIO, IR", "DC, HDMI, LAN, A3, A3, MDP", "SD, KLOCK", "", "PWR","H2, H2",
                "Front: USB 3.0 + yellow charging USB 3.0. Rear: 2x USB 3.0. Power button on top.",
                "high"),
            F("nuc6ky","6th gen","NUC6 Skull Canyon","NUC6i7KYK","NUC6i7KYB",
                "PWR, SD, A3C, A3, AUDIO, IR", "DC, OPTICAL, LAN, A3, A3, MDP, TB3, HDMI", "", "KLOCK", "", "H3, H3, H2, H2",
                "Front: yellow charging USB 3.0 + USB 3.0. Rear: 2x USB 3.0 + Thunderbolt 3. Inside: USB 3.0 header (2 ports) + 2x USB 2.0.",
                "medium-high"),
            F("nuc6cay","6th gen","NUC6 Arches Canyon (Celeron)","NUC6CAYH, NUC6CAYS","NUC6CAYB",
                "IR, A3C, A3, AUDIO, PWR", "DC, A3, A3, AUDIO2, HDMI, LAN, VGA", "SD, KLOCK", "", "", "H2, H2",
                "Front: yellow charging USB 3.0 + USB 3.0. Rear: 2x USB 3.0 (VGA position approximate).",
                "medium"),
            // 7th gen Baby: the i3 SKUs carry a plain USB-C 10 Gbps port where the others have Thunderbolt 3.
            F("nuc7bn","7th gen","NUC7 Baby Canyon", "NUC7i3BNH, NUC7i3BNK, NUC7i3BNHX1, NUC7i3BNHXF, NUC7i5BNH, NUC7i5BNK, NUC7i5BNHX1, NUC7i5BNHXF, NUC7i5BNKP, NUC7i7BNH, NUC7i7BNHX1, NUC7i7BNHXG, NUC7i7BNKQ","NUC7i3BNB, NUC7i5BNB, NUC7i7BNB",
                "IR, A3, A3C, AUDIO, PWR", "DC, HDMI, LAN, A3, A3, TB3", "SD, KLOCK", "", "", "H2, H2",
                "Front: USB 3.0 + yellow charging USB 3.0. Rear: 2x USB 3.0 + Thunderbolt 3 (i3: plain USB-C 10 Gbps).", "medium-high")
            .Var("NUC7i3BNH, NUC7i3BNK, NUC7i3BNHX1, NUC7i3BNHXF", rear: "DC, HDMI, LAN, A3, A3, C10",
                note: "Front: USB 3.0 + yellow charging USB 3.0. Rear: 2x USB 3.0 + USB-C 10 Gbps (no Thunderbolt on i3)."),
            F("nuc7dn","7th gen","NUC7 Dawson Canyon (business / vPro)","NUC7i3DNHE, NUC7i3DNKE, NUC7i5DNHE, NUC7i5DNKE, NUC7i7DNHE, NUC7i7DNKE, NUC7i5DNKPC","NUC7i3DNBE, NUC7i5DNBE, NUC7i7DNBE, NUC7i5DNB, NUC7i7DNB",
                "A3, A3, PWR", "DC, HDMI, LAN, A3, A3, HDMI", "", "", "", "H3, H2, H2",
                "Front: 2x USB 3.0. Rear: 2x USB 3.0, two HDMI. No audio jack. Rear order is approximate.",
                "medium-low"),
            F("nuc7jy","7th gen","NUC7 June Canyon (Celeron/Pentium)","NUC7CJYH, NUC7PJYH, NUC7CJYS, NUC7CJYHN, NUC7PJYHN","NUC7CJYB, NUC7PJYB",
                "A3C, A3, AUDIO, IR, PWR", "DC, A3, A3, AUDIO2, HDMI, LAN, HDMI", "SD, KLOCK", "", "", "H2, H2",
                "Front: yellow charging USB 3.0 + USB 3.0. Rear: 2x USB 3.0.",
                "medium"),
            F("nuc8be","8th gen","NUC8 Bean Canyon","NUC8i3BEH, NUC8i3BEK, NUC8i5BEH, NUC8i5BEK, NUC8i7BEH, NUC8i7BEK, NUC8i3BEHXF, NUC8i5BEHXF, NUC8i7BEHXG, NUC8i5BEHFA, NUC8i7BEHGA, NUC8i7BEKQA, NUC8i5BEHS","NUC8i3BEB, NUC8i5BEB, NUC8i7BEB",
                "A10, A10C, AUDIO, IR, PWR", "DC, HDMI, LAN, A10, A10, TB3", "SD, KLOCK", "", "", "H2, H2",
                "Front: USB 3.1 Gen 2 + yellow charging USB 3.1 Gen 2. Rear: 2x USB 3.1 Gen 2 + Thunderbolt 3.", "high"),
            F("nuc8cy","8th gen","NUC8 Crimson Canyon","NUC8i3CYSM, NUC8i3CYSN","NUC8CYB",
                "IR, A3C, A3, AUDIO, PWR", "HDMI, A3, A3, DC, HDMI, LAN", "SD, KLOCK", "", "", "H2, H2",
                "Front: yellow charging USB 3.0 + USB 3.0. Rear: 2x USB 3.0. Rear order is approximate.",
                "medium-low"),
            F("nuc8pn","8th gen","NUC8 Pro Provo Canyon","NUC8v5PNH, NUC8v5PNK, NUC8v7PNH, NUC8v7PNK, NUC8i3PNH, NUC8i3PNK, NUC8i5PNH, NUC8i5PNK, NUC8i7PNH, NUC8i7PNK","NUC8v5PNB, NUC8v7PNB, NUC8i3PNB, NUC8i5PNB, NUC8i7PNB",
                "A10, A10, PWR", "DC, HDMI, LAN, [A10/A2], [HDMI/TB3]", "", "", "", "H3, H2, H2",
                "Front: 2x USB 3.1. Rear: USB 3.1 over USB 2.0 stack, HDMI over Thunderbolt 3 stack. No audio jack. Stack order approximate.",
                "medium-low"),
            F("nuc8cch","8th gen","NUC8 Rugged Chaco Canyon (fanless)","NUC8CCHKR, NUC8CCHKRN","NUC8CCHB",
                "KLOCK, A3, EXPANSION, PWR", "AUDIO, A2, A2, A3, HDMI, HDMI, LAN, DC", "", "", "", "H3, H2, H2",
                "Front: USB 3.0. Rear: 2x USB 2.0 + USB 3.0. Order is approximate.",
                "low-medium"),
            F("nuc8hn","8th gen","NUC8 Hades Canyon","NUC8i7HVK, NUC8i7HNK","NUC8i7HVB, NUC8i7HNB",
                "PWR, IR, SD, A10, A3C, HDMI, C10, AUDIO","OPTICAL, DC, TB3, TB3, MDP, MDP, LAN, LAN2, A3, A3, A3, A3, HDMI", "KLOCK", "", "", "H3, H3, H2, H2",
                "Front: USB 3.1 Gen 2, yellow charging USB 3.0, USB-C 10 Gbps. Rear: 2x Thunderbolt 3, 4x USB 3.0. Inside: common I/O header (2x USB 3.0 + 2x USB 2.0).", "medium-high"),
            // 9th gen Ghost Canyon: the rear USB and Thunderbolt ports are on the board's upright metal plate.
            new Layout.Family{Id="nuc9qn", Gen="9th gen", Name="NUC9 Extreme Ghost Canyon", RearIsPlate=true, RearTitle=PlateTitle,
                Skus=Split("NUC9i5QNX, NUC9i7QNX, NUC9i9QNX"), Boards=Split("NUC9i5QNB, NUC9i7QNB, NUC9i9QNB"),
                Front="PWR, SD, A10, A10, AUDIO", Rear="LAN, LAN2 | A10, A10 | A10, A10 | HDMI | TB3, TB3 | AUDIO",
                Inside="H3, H2, H2", Left="", Right="", Top="",
                Note="The rear USB ports are on the computer board's upright metal plate (graphics card to its right). Front: 2x USB 3.1 Gen 2. Rear plate: 4x USB 3.1 Gen 2 + 2x Thunderbolt 3. Inside: a USB 3.1 socket at the front bottom + 2x USB 2.0. Plate order approximate.",
                Confidence="medium-low"},
            new Layout.Family{Id="nuc9qnpro", Gen="9th gen", Name="NUC9 Pro Quartz Canyon", RearIsPlate=true, RearTitle=PlateTitle,
                Skus=Split("NUC9VXQNX, NUC9V7QNX"), Boards=Split("NUC9VXQNB, NUC9V7QNB"),
                Front="PWR, SD, A10, A10, AUDIO", Rear="LAN, LAN2 | A10, A10 | A10, A10 | HDMI | TB3, TB3 | AUDIO",
                Inside="H3, H2, H2", Left="", Right="", Top="",
                Note="The rear USB ports are on the computer board's upright metal plate (graphics card to its right). Front: 2x USB 3.1 Gen 2. Rear plate: 4x USB 3.1 Gen 2 + 2x Thunderbolt 3. Plate order approximate.",
                Confidence="medium-low"},
            F("nuc10fn","10th gen","NUC10 Frost Canyon","NUC10i3FNH, NUC10i3FNK, NUC10i5FNH, NUC10i5FNK, NUC10i7FNH, NUC10i7FNK, NUC10i3FNHN, NUC10i3FNKN, NUC10i5FNHN, NUC10i5FNKN, NUC10i7FNHN, NUC10i7FNKN, NUC10i3FNHF, NUC10i5FNHF, NUC10i7FNHF, NUC10i3FNHJA, NUC10i5FNHJA, NUC10i7FNHJA, NUC10i5FNKPA, NUC10i7FNKPA, NUC10i7FNHAA","NUC10i3FNB, NUC10i5FNB, NUC10i7FNB",
                "IR, C10, A10, AUDIO, PWR", "DC, HDMI, LAN, A10, A10, TB3", "SD", "", "", "H2, H2",
                "Front: USB-C 10 Gbps + USB-A 10 Gbps. Rear: 2x USB-A 10 Gbps + Thunderbolt 3 (all SKUs, i3 included).", "medium-high"),
            F("nuc11pa","11th gen","NUC11 Performance Panther Canyon","NUC11PAHi3, NUC11PAHi5, NUC11PAHi7, NUC11PAKi3, NUC11PAKi5, NUC11PAKi7, NUC11PAQi3, NUC11PAQi5, NUC11PAQi7","NUC11PABi3, NUC11PABi5, NUC11PABi7",
                "IR, TB3, A10, AUDIO, PWR", "DC, MDP, LAN, A10, A10, TB3, HDMI", "SD", "KLOCK", "", "H2, H3",
                "Front: Thunderbolt + USB-A 10 Gbps. Rear: 2x USB-A 10 Gbps + Thunderbolt. Inside: USB 2.0 header + USB 3 header.", "high"),
            // 11th gen Tiger Canyon: the dual-LAN SKUs add a second rear row.
            F("nuc11tn","11th gen","NUC11 Pro Tiger Canyon","NUC11TNHi3, NUC11TNHi5, NUC11TNHi7, NUC11TNKi3, NUC11TNKi5, NUC11TNKi7, NUC11TNHv5, NUC11TNHv7, NUC11TNKv5, NUC11TNKv7, NUC11TNHi30L, NUC11TNHi50L, NUC11TNHi70L, NUC11TNHv50L, NUC11TNHv70L, NUC11TNHi30P, NUC11TNHi50W, NUC11TNHi70Q","NUC11TNBi3, NUC11TNBi5, NUC11TNBi7, NUC11TNBv5, NUC11TNBv7",
                "A10, A10, PWR", "DC, HDMI, LAN, [A10/A2], HDMI, TB3, TB4", "KLOCK", "", "", "H2, H2",
                "Front: 2x USB 3.2 Gen 2. Rear: USB 3.2 over USB 2.0 stack, Thunderbolt 3 + Thunderbolt 4. Rear order approximate.", "medium")
                .Var("NUC11TNHi30L, NUC11TNHi50L, NUC11TNHi70L, NUC11TNHv50L, NUC11TNHv70L", rear: "DC, HDMI, LAN, [A10/A2], HDMI, TB3, TB4 | LAN2, A2, A2",
                    note: "Dual-LAN model: the expansion module adds a 2nd network jack and 2x USB 2.0 (drawn on a second row; exact spot not documented)."),
            F("nuc11ph","11th gen","NUC11 Enthusiast Phantom Canyon","NUC11PHKi7C, NUC11PHKi7CAA, NUC11PHi7C","NUC11PHBi7",
                "IR, SD, TB4, A10, A10C, AUDIO, PWR", "OPTICAL, LAN, [A10/A10], [A10/A10], TB4, HDMI, MDP, DC", "", "KLOCK", "", "H2, H2",
                "Front: Thunderbolt 4 + 2x USB 3.1 Gen 2 (one high-current). Rear: 4x USB 3.1 Gen 2 (2 stacks) + Thunderbolt 4.", "medium-high"),
            F("nuc11at","11th gen","NUC11 Essential Atlas Canyon","NUC11ATKC2, NUC11ATKC4, NUC11ATKPE","NUC11ATBC2, NUC11ATBC4, NUC11ATBPE",
                "PWR, A3, A3, AUDIO, AUDIO2", "DP, LAN, A2, A2, A10, A10, HDMI, DC", "", "KLOCK", "", "",
                "Front: 2x USB 3.2 Gen 1. Rear: 2x USB 2.0 (black) + 2x USB 3.2 Gen 2 (blue). Front order approximate.", "medium"),
            new Layout.Family{Id="nuc11bt", Gen="11th gen", Name="NUC11 Extreme Beast Canyon", RearIsPlate=true, RearTitle=PlateTitle,
                Skus=Split("NUC11BTMi7, NUC11BTMi9"), Boards=Split("NUC11DBBi7, NUC11DBBi9"),
                Front="PWR, A10, A10, SD, AUDIO", Rear="A10, A10 | A10, A10 | A10, A10 | HDMI | TB4, TB4 | LAN",
                Inside="H2, H2", Left="", Right="", Top="",
                Note="The rear USB ports are on the computer board's upright metal plate (graphics card to its right). Front: 2x USB 3.1 Gen 2. Rear plate: 6x USB 3.1 Gen 2 + 2x Thunderbolt 4. Plate order approximate.",
                Confidence="low"},
            new Layout.Family{Id="nuc12dc",Gen="12th gen",Name="NUC12 Extreme Dragon Canyon",RearIsPlate=true,RearTitle=PlateTitle,
                Skus=Split("NUC12DCMi7, NUC12DCMi9, NUC12DCMv7, NUC12DCMv9"),Boards=Split("NUC12EDBi7, NUC12EDBi9, NUC12EDBv7, NUC12EDBv9"),
                Front="PWR, AUDIO, SD, A10, C10",Rear="LAN | A10, A10 | A10, A10 | A10, A10 | HDMI | TB4, TB4 | LAN2",Inside="H2, H2",Left="",Right="",Top="",
                Note="Front: USB-A + USB-C 10 Gbps. Rear plate: 6x USB 3.2 Gen 2 + 2x Thunderbolt 4. Plate order approximate.",Confidence="medium-low"},
            new Layout.Family{Id="nuc13rn",Gen="13th gen",Name="NUC13 Extreme Raptor Canyon",RearIsPlate=true,RearTitle=PlateTitle,
                FrontTitle="FRONT  (ports along the top front edge)",
                Skus=Split("NUC13RNGi5, NUC13RNGi7, NUC13RNGi9"),Boards=Split("NUC13SBBi5, NUC13SBBi7, NUC13SBBi9"),
                Front="PWR, AUDIO, C20, A3, A3",Rear="WIFI, WIFI | A10, A10 | A10, A10 | A10, A10 | TB4, TB4 | HDMI | LAN, LAN2 | AUDIO, AUDIO2, AUDIO",Inside="H2, H2",Left="",Right="",Top="",
                Note="Front: USB-C 20 Gbps + 2x USB 3.2 Gen 1. Rear plate: 6x USB 3.2 Gen 2 + 2x Thunderbolt 4. Order approximate.",Confidence="low"},
            // 12th gen Wall Street Canyon: the "Lite" SKUs have no USB-C / Thunderbolt on the back.
            F("nuc12ws","12th gen","NUC12 Pro Wall Street Canyon","NUC12WSHi3, NUC12WSHi5, NUC12WSHi7, NUC12WSKi3, NUC12WSKi5, NUC12WSKi7, NUC12WSHv5, NUC12WSHv7, NUC12WSKv5, NUC12WSKv7, NUC12WSKi30Z, NUC12WSKi50Z, NUC12WSKv50Z, NUC12WSKi70Z, NUC12WSKv70Z, NUC12WSHi30Z, NUC12WSHi50Z, NUC12WSHv50Z, NUC12WSHi70Z, NUC12WSHv70Z, NUC12WSHi30L, NUC12WSHv50L, NUC12WSHv70L","NUC12WSBi3, NUC12WSBi5, NUC12WSBi7, NUC12WSBv5, NUC12WSBv7, NUC12WSBi30Z, NUC12WSBi50Z, NUC12WSBv50Z, NUC12WSBi70Z, NUC12WSBv70Z",
                "A10, A10, AUDIO, PWR", "DC, HDMI, LAN, [A10/A2], HDMI, TB4, TB4", "KLOCK", "", "", "H2, H2",
                "Front: 2x USB 3.2 Gen 2. Rear: USB 3.2 Gen 2 + USB 2.0, 2x Thunderbolt 4. Port order modelled on the NUC11 Pro (same chassis family) — approximate.", "medium-low")
                .Var("NUC12WSKi30Z, NUC12WSKi50Z, NUC12WSKv50Z, NUC12WSKi70Z, NUC12WSKv70Z, NUC12WSHi30Z, NUC12WSHi50Z, NUC12WSHv50Z, NUC12WSHi70Z, NUC12WSHv70Z", rear: "DC, HDMI, LAN, [A10/A2], HDMI",
                    note: "\"Lite\" model: no USB-C / Thunderbolt on the back. Front: 2x USB 3.2 Gen 2. Rear: USB 3.2 Gen 2 + USB 2.0."),
            F("nuc13an","13th gen","NUC13 Pro Arena Canyon","NUC13ANHi3, NUC13ANHi5, NUC13ANHi7, NUC13ANKi3, NUC13ANKi5, NUC13ANKi7, NUC13ANHv5, NUC13ANHv7, NUC13ANKv5, NUC13ANKv7","NUC13ANBi3, NUC13ANBi5, NUC13ANBi7, NUC13ANBv5, NUC13ANBv7",
                "A10, A10, AUDIO, PWR", "DC, HDMI, LAN, [A10/A2], HDMI, TB4, TB4", "KLOCK", "", "", "H2, H2",
                "Same ports and placement as the NUC12 Pro. Front: 2x USB 3.2 Gen 2. Rear: USB 3.2 Gen 2 + USB 2.0, 2x Thunderbolt 4. Order approximate.", "medium-low"),
            F("nuc12sn","12th gen","NUC12 Enthusiast Serpent Canyon","NUC12SNKi72, NUC12SNKi72VA, NUC12SNKi72QA","NUC12SNBi72, NUC12SNBi7",
                "PWR, TB4, A10, A10, SD, AUDIO", "OPTICAL, LAN, [A10/A10], [A10/A10], TB4, HDMI, DP, DP, DC", "", "KLOCK", "", "H2, H2",
                "Front: Thunderbolt 4 + 2x USB 3.2 Gen 2. Rear: 4x USB 3.2 Gen 2 + Thunderbolt 4. Order approximate.", "low"),
            // A laptop, not a NUC: matched by its model name or its machine-type numbers.
            new Layout.Family{Id="legion5-16irx9",Gen="Laptop",Name="Lenovo Legion 5 16IRX9",Laptop=true,Display="Lenovo Legion 5 16IRX9 (Legion 5i Gen 9 — 83DG / 83EW)",Skus=Split("Legion 5 16IRX9"),Boards=new string[0],Match=new string[]{"Legion 5 16IRX9","83DG","83EW"},LeftTitle="LEFT SIDE  (laptop's front → back)",RightTitle="RIGHT SIDE  (laptop's front → back)",
                Front="",Top="",Inside="",Left="AUDIO, C10, C10, A3C",Right="A3, A3, SD, LAN",Rear="HDMI, DC",
                Note="Left: 2x USB-C 10 Gbps (one also charges the laptop, 140W) + USB-A 5 Gbps \"Always On\" (charges phones with the lid closed). Right: 2x USB-A 5 Gbps. Rear: HDMI + power. Order along each side approximate.",Confidence="medium"},
        };
        /// <summary>
        /// Positional builder for the common case. The side cells left, right, top and inside
        /// default to "" rather than null, so a base family built here never has a null cell for
        /// Effective's ?? fallback to pass through. Traced for nuc5ry: left "", right "KLOCK", top
        /// "PWR", inside "H2, H2". FrontTitle, RearTitle, RearIsPlate, Laptop, Match and Display
        /// are not set here, so families that need them use an object initializer instead.
        /// </summary>
        private static Layout.Family F(string id, string gen, string name, string skus, string boards,
                        string front, string rear, string left = "", string right = "", string top = "", string inside = "", string note = "", string confidence = "") {
            // SKU and board lists arrive as one comma-separated string each and are split into
            // arrays. Effective later compares against these trimmed entries.
            return new Layout.Family { Id = id, Gen = gen, Name = name, Note = note, Confidence = confidence,
                Skus = Split(skus), Boards = Split(boards), Front = front, Rear = rear, Left = left, Right = right, Top = top, Inside = inside };
        }
        /// <summary>
        /// A null input is treated as "". Each piece is trimmed and empty pieces are dropped, so
        /// "A, , B" gives ["A","B"] and "" gives an empty array. Duplicates are kept and order is
        /// preserved.
        /// </summary>
        static string[] Split(string s) { return (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); }
        /// <summary>
        /// Extension method on Family that returns the same instance, so it can be chained onto
        /// F(...) inside the array initializer. Every cell defaults to null, meaning "inherit from
        /// the base". Passing "" instead would override the base with an empty cell.
        /// </summary>
        private static Layout.Family Var(this Layout.Family f, string skus, string front = null, string rear = null, string left = null,
                string right = null, string top = null, string inside = null, string note = null) {
            // The revision is stored as a bare Family with only the cell fields and Note set. It
            // is paired with its trimmed SKU list in the base family's Variants collection, which
            // mutates the family being built.
            f.Variants.Add((Split(skus), new Layout.Family { Front = front, Rear = rear, Left = left, Right = right, Top = top, Inside = inside, Note = note }));
            return f;
        }
        // Applies a revision's non-null cells on top of its family, for the SKUs the revision lists.
        static Layout.Family Effective(Layout.Family f, string sku) {
            // Revisions are checked in the order Var was called, and the first one listing the SKU
            // wins. If a SKU appeared in two revisions, the later one would be ignored rather than
            // merged.
            foreach (var (skus, revision) in f.Variants) {
                // Exact, case-sensitive string comparison between trimmed values. A misspelled SKU
                // in a Var list silently matches nothing, and that SKU gets the base layout.
                if (skus.Contains(sku)) {
                    // A new Family is built instead of editing f, because f is shared by every SKU
                    // of the family and editing it would leak one revision into its siblings.
                    // Identity fields come from the base, and each cell takes the revision's value
                    // when it is non-null. Traced for NUC7i3BNH: Rear becomes "DC, HDMI, LAN, A3,
                    // A3, C10" and Note comes from the revision, while Front stays "IR, A3, A3C,
                    // AUDIO, PWR" from the base. Variants is not copied onto the merged object.
                    return new Layout.Family {
                        Id = f.Id, Gen = f.Gen, Name = f.Name, Skus = f.Skus, Boards = f.Boards, Confidence = f.Confidence,
                        FrontTitle = f.FrontTitle, RearTitle = f.RearTitle, RearIsPlate = f.RearIsPlate,
                        LeftTitle = f.LeftTitle, RightTitle = f.RightTitle, Match = f.Match, Display = f.Display,
                        Laptop = f.Laptop,
                        Note = revision.Note ?? f.Note,
                        Front = revision.Front ?? f.Front, Rear = revision.Rear ?? f.Rear,
                        Left = revision.Left ?? f.Left, Right = revision.Right ?? f.Right, Top = revision.Top ?? f.Top,
                        Inside = revision.Inside ?? f.Inside };
                }
            }
            // No revision lists this SKU, so the shared base instance itself is returned
            // unchanged. This happens for nuc7bn's i5 and i7 SKUs, for example.
            return f;
        }
        // One build per SKU the layouts cover, with the revision data applied.
        public static IEnumerable<PcModel> BuildAll() {
            // Lazy double loop that yields one model per SKU entry, so a family with an empty Skus
            // array yields nothing. nuc7bn's 13 SKUs give 13 builds, 4 of them with the i3
            // revision applied. Each enumeration of the result re-runs Effective and Layout.Build.
            foreach (var f in Families) foreach (var sku in f.Skus)
                yield return Layout.Build(Effective(f, sku), sku);
        }
    }
}
