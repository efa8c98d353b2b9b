using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UsbPortScout
{
    // Which detected port sits on a hole: confirmed by the port test, or a best guess.
    internal class Placement
    {
        public readonly PhysicalPort Port;
        public readonly bool Confirmed;

        public Placement(PhysicalPort port, bool confirmed) { Port = port; Confirmed = confirmed; }
    }

    // What the app has learned about one hole.
    internal class SlotState
    {
        public string Key;          // the Id of a member port of the hole, once the port test found it
        public bool Hidden;         // the user says this PC doesn't have this hole
        public string Test, TestDetail;
        public DateTime TestTime;
    }

    // The learned map of holes to Windows ports, one per picture, saved in the user's application-data
    // folder at every change.
    internal class PortMap
    {
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "USBPortScout");

        private string _modelId;
        private Dictionary<string, SlotState> _states;

        // Always the map of the picture on show: choosing another picture brings in that picture's own.
        public Dictionary<string, SlotState> States
        {
            get
            {
                if (_modelId != Models.Current.Id) Load(Models.Current.Id);
                return _states;
            }
        }

        public SlotState State(string slotId)
        {
            SlotState st;
            if (!States.TryGetValue(slotId, out st)) _states[slotId] = st = new SlotState();
            return st;
        }

        // An entry for every hole of the picture: the port that the test identified where it is in
        // this scan, then the picture's guesser for the rest, then no port.
        public Dictionary<string, Placement> Resolve(ScanResult scan)
        {
            var model = Models.Current;
            var place = new Dictionary<string, Placement>();
            foreach (var s in model.Slots)
            {
                SlotState st;
                if (!States.TryGetValue(s.Id, out st) || st.Key == null) continue;
                var port = scan.Physical.FirstOrDefault(p => p.Members.Any(m => m.Id == st.Key));
                if (port != null) place[s.Id] = new Placement(port, true);
            }
            model.Guess(new GuessContext(place, scan.Physical, id => State(id).Hidden));
            foreach (var s in model.Slots)
                if (!place.ContainsKey(s.Id)) place[s.Id] = new Placement(null, false);
            return place;
        }

        // A port is one hole: the hole that held it before gives it up.
        public void Assign(string slotId, PhysicalPort port)
        {
            foreach (var st in States.Values.Where(x => x.Key != null && port.Members.Any(m => m.Id == x.Key)))
                st.Key = null;
            State(slotId).Key = port.Key;
            Save();
        }

        public void RecordTest(string slotId, string verdict, string detail)
        {
            var st = State(slotId);
            st.Test = verdict; st.TestDetail = detail; st.TestTime = DateTime.Now;
            Save();
        }

        public void SetHidden(string slotId, bool hidden)
        {
            State(slotId).Hidden = hidden;
            Save();
        }

        // Forgets which port the hole is; its last test result stays.
        public void Forget(string slotId)
        {
            State(slotId).Key = null;
            Save();
        }

        // Forgets every identification and test result; hidden holes stay hidden.
        public void ForgetAll()
        {
            foreach (var st in States.Values) { st.Key = null; st.Test = null; st.TestDetail = null; }
            Save();
        }

        private string FileFor(string modelId) { return Path.Combine(Folder, "map-" + modelId + ".txt"); }

        // One line a hole: id, port key, hidden, verdict, test time, detail, tab-separated.
        private void Load(string modelId)
        {
            _modelId = modelId;
            _states = new Dictionary<string, SlotState>();
            var file = FileFor(modelId);
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split('\t');
                if (f.Length < 6) continue;
                _states[f[0]] = new SlotState
                {
                    Key = f[1].Length > 0 ? f[1] : null, Hidden = f[2] == "1", Test = f[3].Length > 0 ? f[3] : null,
                    TestTime = new DateTime(long.Parse(f[4], CultureInfo.InvariantCulture)), TestDetail = f[5],
                };
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Folder);
            Func<string, string> clean = s => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            File.WriteAllLines(FileFor(_modelId), _states.Select(kv => string.Join("\t", clean(kv.Key), clean(kv.Value.Key),
                kv.Value.Hidden ? "1" : "0", clean(kv.Value.Test), kv.Value.TestTime.Ticks.ToString(CultureInfo.InvariantCulture), clean(kv.Value.TestDetail))));
        }
    }
}
