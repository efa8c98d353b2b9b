using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace UsbPortScout
{
    // One USB hole on the picture. X and Y are where Layout placed it on the canvas: the centre of a
    // port, or the centre of a header's pin block, whose label runs to its right.
    internal class Slot
    {
        public readonly string Id, Name, Short, Spec;
        public readonly SlotKind Kind;
        public readonly float X, Y;
        public string Token;   // the layout token it came from (A3, C10, TB4, H2 …), for the guesser

        public Slot(string id, string name, string shortName, SlotKind kind, string spec, float x, float y)
        {
            Id = id; Name = name; Short = shortName; Kind = kind; Spec = spec; X = x; Y = y;
        }
    }

    // A connector that is not USB (power, HDMI, network …), drawn as an outline with its label.
    internal class Mark
    {
        public readonly RectangleF R;
        public readonly bool Round;
        public readonly string Label;

        public Mark(float x, float y, float w, float h, bool round, string label)
        {
            R = new RectangleF(x, y, w, h); Round = round; Label = label;
        }
    }

    // One face of the case (front, rear, a side, inside), with its heading.
    internal class Box
    {
        public readonly RectangleF R;
        public readonly string Title;

        public Box(float x, float y, float w, float h, string title)
        {
            R = new RectangleF(x, y, w, h); Title = title;
        }
    }

    // One picture: a model's faces, connectors and holes on a canvas of CanvasW x CanvasH.
    internal class PcModel
    {
        public string Id, Name, Details;
        public string[] MatchStrings;
        public Layout.Family Family;
        public Box[] Boxes;
        public Mark[] Marks;
        public Slot[] Slots;
        public float CanvasW, CanvasH;
        // Places detected ports on holes that no port test has identified yet.
        public Action<GuessContext> Guess;

        public Slot Get(string slotId) { return Slots.First(s => s.Id == slotId); }
    }

    // What a guesser sees while PortMap resolves a scan: the holes still open and the ports still free.
    internal class GuessContext
    {
        private readonly Dictionary<string, Placement> _place;
        private readonly IEnumerable<PhysicalPort> _detected;
        private readonly Func<string, bool> _hidden;

        public GuessContext(Dictionary<string, Placement> place, IEnumerable<PhysicalPort> detected, Func<string, bool> hidden)
        {
            _place = place; _detected = detected; _hidden = hidden;
        }

        public bool Open(string slotId) { return !_place.ContainsKey(slotId) && !_hidden(slotId); }

        // Internal ports (Bluetooth, webcam …) have no hole, so they are never guessed onto one.
        public IEnumerable<PhysicalPort> Free { get { return _detected.Where(p => p.Connectable && !_place.Values.Any(pl => pl.Port == p)); } }

        public void Put(string slotId, PhysicalPort port) { _place[slotId] = new Placement(port, false); }
    }
}
