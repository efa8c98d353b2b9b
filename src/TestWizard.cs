/*
 * Walks the user through the current model's connectors one at a time and maps each to a Windows
 * port. Begin builds the step list and Go starts a step: it highlights the slot through the
 * owner's callback and takes a baseline snapshot from the latest scan. Each scan the owner passes
 * to OnScan is compared with that baseline to find a port that newly gained a device. That port is
 * assigned to the slot in the PortMap and recorded as PASS, WARN or FAIL. A one-second timer
 * prompts the user when nothing shows up. _idx, _done and _baseline are shared by OnScan, Tick and
 * the buttons, and Go needs a scan to have arrived first for its baseline to hold the ports
 * already in use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UsbPortScout
{
    // "Test & map ports": plugs one port at a time, watches which Windows port number lights up,
    // reports pass / warn / fail / nothing-detected for that port, and permanently records the
    // mapping. Run it with only one known-good device plugged in.
    internal class TestWizard : Form
    {
        /// <summary>
        /// The map is written directly by Assign, RecordTest, SetHidden and ForgetAll, so every
        /// result is stored as soon as it is found.
        /// </summary>
        private readonly PortMap _map;
        /// <summary>
        /// Called with the slot id to blink on the main window, or with null to stop highlighting.
        /// </summary>
        private readonly Action<string> _highlight;
        /// <summary>
        /// Invoked after each change to the map so the owner can refresh.
        /// </summary>
        private readonly Action _changed;
        private readonly ToolTip _tip;
        private List<Slot> _steps = new List<Slot>();
        /// <summary>
        /// Stays at -1 on the start screen and after Finish; OnScan and Tick ignore events while it
        /// is negative.
        /// </summary>
        private int _idx = -1;
        /// <summary>
        /// Port key mapped to the state signature it had when the step started, or to "empty" once
        /// that port has been seen without a device.
        /// </summary>
        private Dictionary<string, string> _baseline = new Dictionary<string, string>();
        private DateTime _stepStart;
        private readonly Label _step = new Label();
        private readonly Label _instr = new Label();
        private readonly Label _status = new Label();
        private readonly Label _result = new Label();
        private readonly Button _btnAll = new Button();
        private readonly Button _btnUnknown = new Button();
        private readonly Button _btnForget = new Button();
        private readonly Button _btnBack = new Button();
        private readonly Button _btnSkip = new Button();
        private readonly Button _btnAbsent = new Button();
        private readonly Button _btnDead = new Button();
        private readonly Button _btnNext = new Button();
        private readonly Button _btnClose = new Button();
        private readonly Timer _tick = new Timer { Interval = 1000 };
        /// <summary>
        /// Slot id mapped to the summary line shown by Finish; going Back and retesting a slot
        /// overwrites its entry.
        /// </summary>
        private readonly Dictionary<string, string> _results = new Dictionary<string, string>();
        /// <summary>
        /// Key and count of consecutive scans in which the same new port reported an error; both
        /// reset at each step.
        /// </summary>
        private string _pendingErrorKey;
        private int _pendingErrorCount;
        /// <summary>
        /// True once the current step has a result; further scans are ignored until Go starts the
        /// next step.
        /// </summary>
        private bool _done;
        private bool _detected;   // the last scan showed a new device that is still being set up or checked
        /// <summary>
        /// The most recent scan, kept even when no step is active so Begin and Go can use it.
        /// </summary>
        private ScanResult _last;

        public TestWizard(PortMap map, ToolTip tip, Action<string> highlight, Action changed)
        {
            _map = map; _tip = tip; _highlight = highlight; _changed = changed;
            Text = "Test & Map Ports";
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.5f); BackColor = Theme.Back; ForeColor = Theme.Text;
            ClientSize = new Size(620, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;

            _step.SetBounds(20, 14, 580, 22); _step.ForeColor = Theme.Dim;
            _instr.SetBounds(20, 40, 580, 120); _instr.Font = new Font("Segoe UI", 13f);
            _status.SetBounds(20, 166, 580, 64); _status.ForeColor = Theme.Dim;
            _result.SetBounds(20, 228, 580, 80); _result.Font = new Font("Segoe UI Semibold", 11f);
            Controls.AddRange(new Control[] { _step, _instr, _status, _result });

            // mode buttons (shown on the start screen)
            Btn(_btnAll, "Test every port (recommended)", 20, 250, 280,
                "Goes through every USB connector on the picture one at a time. For each one you plug in a device; the app\n" +
                "learns which Windows port that hole is (so the picture becomes exact) and tells you if the port works,\n" +
                "and at what speed. Takes about a minute. Use one known-good device the whole time (a USB 3 flash drive\n" +
                "is ideal, because it also proves the port's faster USB 3 contacts work).",
                (s, e) => Begin(false));
            Btn(_btnUnknown, "Only ports not identified yet", 310, 250, 280,
                "Only asks about the connectors that still show a \"?\" on the picture. Ports already identified keep\n" +
                "their placement and last test result.",
                (s, e) => Begin(true));
            Btn(_btnForget, "Forget everything learned", 20, 300, 280,
                "Clears every port identification and every test result this app has saved on this PC,\n" +
                "so you can start over (for example after a BIOS update or Windows reinstall, which can renumber ports).",
                (s, e) =>
                {
                    if (MessageBox.Show(this, "Forget all port identifications and test results?", "USB Port Scout",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        _map.ForgetAll(); _changed(); _status.Text = "Forgotten. The picture now shows only best guesses.";
                    }
                });
            // step buttons
            int y = 352;
            // Go clamps a negative index to 0, so Back on the first step simply restarts it.
            Btn(_btnBack, "◀ Back", 20, y, 90, "Go back to the previous port and test it again.", (s, e) => Go(_idx - 1));
            // Skip writes nothing to the map; the slot only gets "skipped" in the end-of-run
            // summary.
            Btn(_btnSkip, "Skip", 118, y, 90, "Skip this port without testing it. Its picture placement stays as it was.", (s, e) => { _results[_steps[_idx].Id] = "skipped"; Go(_idx + 1); });
            // Begin filters out hidden slots, so marking one absent removes it from this run's
            // later passes and from future runs.
            Btn(_btnAbsent, "Not on this PC", 20, y - 40, 140,
                "This PC doesn't have this connector (common on the generic tower picture, which shows more holes than\n" +
                "most PCs have). It's hidden from the picture and from future tests. Right-click it on the picture to\n" +
                "bring it back.",
                (s, e) => { var slot = _steps[_idx]; _map.SetHidden(slot.Id, true); _results[slot.Id] = "not on this PC"; _changed(); Go(_idx + 1); });
            // Records a DEAD verdict in the map with no port assignment, since no port was seen.
            Btn(_btnDead, "Nothing happens — mark DEAD", 216, y, 200,
                "Use this if you plugged a known-good device into this port and NOTHING showed up after\n" +
                "10–20 seconds (no green, no error). That means Windows can't see anything on that port:\n" +
                "the port, its wiring or its controller isn't working. Tip: first make sure the same device\n" +
                "works in another port, so you know it's the port and not the device.",
                (s, e) => { var sl = _steps[_idx]; _map.RecordTest(sl.Id, "DEAD", "Nothing was detected when a device was plugged in."); _results[sl.Id] = "DEAD"; _changed(); Go(_idx + 1); });
            // Next records nothing, so a step left unresolved shows as "not tested" in the
            // summary; moving past the last step calls Finish.
            Btn(_btnNext, "Next ▶", 424, y, 90, "Move on to the next port. Unplug the device first, then plug it into the next port when asked.", (s, e) => Go(_idx + 1));
            Btn(_btnClose, "Close", 522, y, 78, "Stop the test. Everything learned so far is already saved; the picture updates live.", (s, e) => Close());

            ShowStart();
            _tick.Tick += (s, e) => Tick();
            _tick.Start();
        }

        /// <summary>
        /// Buttons are 32 px high and brought to the front because the status and result labels
        /// overlap the rows where they sit.
        /// </summary>
        private void Btn(Button b, string text, int x, int y, int w, string tip, EventHandler click)
        {
            b.Text = text; b.SetBounds(x, y, w, 32); b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Theme.Panel; b.ForeColor = Theme.Text; b.FlatAppearance.BorderColor = Theme.CaseEdge;
            b.Click += click; _tip.SetToolTip(b, tip); Controls.Add(b); b.BringToFront();
        }

        private void ShowStart()
        {
            _step.Text = "Port test";
            _instr.Text = "Grab one USB device you KNOW works — a USB 3 flash drive is best.\nUnplug everything else you can (keep your keyboard/mouse if needed).";
            _status.Text = "Each port gets checked one at a time. You'll see on the main window which one to use (it blinks).";
            _result.Text = "";
            foreach (var b in new[] { _btnAll, _btnUnknown, _btnForget }) b.Visible = true;
            foreach (var b in new[] { _btnBack, _btnSkip, _btnAbsent, _btnDead, _btnNext }) b.Visible = false;
        }

        private void Begin(bool unknownOnly)
        {
            // With no scan yet, place stays null and the unknown-only filter lets every visible
            // slot through.
            var place = _last != null ? _map.Resolve(_last) : null;
            _steps = Models.Current.Slots
                .Where(s => !_map.State(s.Id).Hidden)
                .Where(s => !unknownOnly || place == null || !place[s.Id].Confirmed)
                .ToList();
            // When no slot qualifies, the start screen stays up and only the status text changes.
            if (_steps.Count == 0) { _status.Text = "Every port is already identified. Choose \"Test every port\" to re-test them."; return; }
            foreach (var b in new[] { _btnAll, _btnUnknown, _btnForget }) b.Visible = false;
            foreach (var b in new[] { _btnBack, _btnSkip, _btnAbsent, _btnDead, _btnNext }) b.Visible = true;
            Go(0);
        }

        private void Go(int i)
        {
            // Guards against Back, Next or Skip while no steps exist.
            if (_steps.Count == 0) return;
            if (i < 0) i = 0;
            if (i >= _steps.Count) { Finish(); return; }
            // Resetting _done re-arms OnScan, and _stepStart restarts the Tick countdown.
            _idx = i; _done = false; _pendingErrorKey = null; _pendingErrorCount = 0; _stepStart = DateTime.Now;
            // Devices already plugged in, such as a keyboard, are in the baseline with their
            // signatures, so they are not taken as the device for this slot.
            _baseline = Snapshot(_last);
            var s = _steps[i];
            _highlight(s.Id);
            _step.Text = $"Port {i + 1} of {_steps.Count}";
            // Header slots get a hint to skip when nothing is wired to them; other slots get
            // replug instructions.
            string where = s.Kind == SlotKind.Header
                ? "This one is INSIDE the case on the motherboard. If nothing is wired to the USB header, just click Skip."
                : "If the device is still in the last port, unplug it first. If it's already in this port, unplug it and plug it back in.";
            _instr.Text = "Plug the device into:\n" + s.Name.ToUpperInvariant();
            _status.Text = where;
            _result.Text = "Waiting for a device…"; _result.ForeColor = Theme.Dim;
            _btnNext.Text = i == _steps.Count - 1 ? "Finish ▶" : "Next ▶";
            _btnBack.Enabled = i > 0;
            // OnScan disables Dead once a step is resolved, so every new step enables it again.
            _btnDead.Enabled = true;
        }

        private void Finish()
        {
            // Clearing the highlight and setting _idx to -1 stops OnScan and Tick from touching
            // the labels.
            _highlight(null);
            _idx = -1;
            foreach (var b in new[] { _btnBack, _btnSkip, _btnAbsent, _btnDead, _btnNext }) b.Visible = false;
            _step.Text = "Done";
            _instr.Text = "Results";
            _instr.Font = new Font("Segoe UI", 13f);
            // The query is lazy and is enumerated twice: the first four lines go to the status
            // label and the rest to the result label, so six slots show as four plus two.
            var lines = _steps.Select(s => s.Short + ": " + (_results.TryGetValue(s.Id, out var r) ? r : "not tested"));
            _status.Text = string.Join("\n", lines.Take(4));
            _result.Font = new Font("Segoe UI", 9.5f);
            _result.ForeColor = Theme.Text;
            _result.Text = string.Join("\n", lines.Skip(4)) + "\n\nThe picture on the main window is now exact for every port you tested.";
            _btnClose.Text = "Close";
        }

        // port key -> state signature at step start; a slot counts as "empty" once it returns to empty.
        private static Dictionary<string, string> Snapshot(ScanResult r)
        {
            // A null scan gives an empty baseline, so every port with a device on the next scan
            // counts as new.
            var d = new Dictionary<string, string>();
            if (r == null) return d;
            foreach (var p in r.Physical) d[p.Key] = p.StateSignature;
            return d;
        }

        public void OnScan(ScanResult r)
        {
            _last = r;
            if (_idx < 0 || _done) return;
            // A port seen without a device is marked "empty", so unplugging and replugging into
            // the same port still counts as a new arrival.
            foreach (var p in r.Physical) if (p.Active == null) _baseline[p.Key] = "empty";
            // A port counts as newly filled when it has a device and was either absent from the
            // baseline or marked empty.
            var appeared = r.Physical.Where(p => p.Active != null && (!_baseline.TryGetValue(p.Key, out var was) || was == "empty")).ToList();
            _detected = appeared.Count > 0;
            // Clearing the pending key means an error must persist over consecutive scans to be
            // reported.
            if (appeared.Count == 0) { _pendingErrorKey = null; return; }   // a changed device on a busy port (e.g. BitLocker drive added) isn't a "new" port

            // Prefer a port that can actually work; a half-enumerated error usually clears a couple of seconds later.
            var hit = appeared.FirstOrDefault(p => p.Health == Health.Ok || p.Health == Health.Warn) ?? appeared[0];
            var slot = _steps[_idx];
            // While the port is busy the step stays open, and these scans do not count toward the
            // error streak.
            if (hit.Health == Health.Busy) { _result.Text = "Device detected — Windows is setting it up…"; _result.ForeColor = Theme.Busy; return; }
            if (hit.Health == Health.Error)
            {
                // report the error only once it has persisted across a few scans (filters out half-enumerated passes)
                if (_pendingErrorKey == hit.Key) _pendingErrorCount++; else { _pendingErrorKey = hit.Key; _pendingErrorCount = 1; }
                // For example, three scans in a row with an error on key K count 1, 2, 3; the
                // third one falls through and is recorded as FAIL.
                if (_pendingErrorCount < 3) { _result.Text = "Device detected, checking…"; _result.ForeColor = Theme.Busy; return; }
            }

            // Looks for another slot that already holds a key matching one of this port's members,
            // before Assign runs, so the result can say the earlier placement was corrected.
            var old = _map.States.FirstOrDefault(kv => kv.Value.Key != null && hit.Members.Any(m => m.Id == kv.Value.Key) && kv.Key != slot.Id).Key;
            _map.Assign(slot.Id, hit);

            var dev = hit.Device;
            string verdict;
            string detail;
            if (hit.Health == Health.Error)
            {
                verdict = "FAIL";
                detail = Explain.ShortStatus(hit.Status) + ". " + Explain.Status(hit.Status);
                _result.ForeColor = Theme.Error;
                _result.Text = "✗ PROBLEM: the port sees the device but it FAILED.\n" + Describe.Wrap(Explain.Status(hit.Status), 70);
            }
            else if (hit.Health == Health.Warn && dev != null && dev.FellBackFromUsb3 && hit.Usb3)
            {
                // USB 3 device running at USB 2 speed is the classic symptom of dirty/damaged USB 3 contacts.
                verdict = "WARN";
                detail = "USB 3 device only ran at USB 2 speed (" + dev.ShortSpeed + ") — USB 3 contacts may be bad.";
                _result.ForeColor = Theme.Warn;
                _result.Text = "⚠ Works, but SLOW: " + dev.BestName + " is USB 3 yet only ran at " + dev.ShortSpeed + ".\nThe port's USB 3 contacts may be dirty or damaged (USB 2 side works).";
            }
            else if (hit.Health == Health.Warn)
            {
                verdict = "WARN";
                detail = "Connected but Windows reports a problem" + (dev != null && dev.ProblemCode != 0 ? " (Code " + dev.ProblemCode + ")" : "") + ".";
                _result.ForeColor = Theme.Warn;
                _result.Text = "⚠ Port works, but the device has a Windows problem" + (dev != null && dev.ProblemCode != 0 ? ":\nCode " + dev.ProblemCode + " — " + Explain.Problem(dev.ProblemCode) : ".");
            }
            else
            {
                verdict = "PASS";
                detail = (dev?.BestName ?? "Device") + " at " + (dev?.ShortSpeed ?? "?");
                _result.ForeColor = Theme.Ok;
                string extra = "";
                // The note tells the user that a device which is not SuperSpeed-capable, passing
                // on a USB 3 port, has only proved the port's USB 2 side.
                if (dev != null && dev.SpeedCode < 3 && hit.Usb3 && !dev.SuperSpeedCapable)
                    extra = "\n(That device is USB 2, so this only proves the port's USB 2 side. Use a USB 3 device to check the fast side.)";
                _result.Text = "✓ WORKS: " + detail + extra;
            }
            if (old != null) _result.Text += "\n(Earlier this was placed as " + Models.Current.Get(old).Short + " — corrected.)";

            // The verdict and detail are stored in the map; the summary line also keeps them for
            // Finish.
            _map.RecordTest(slot.Id, verdict, detail);
            _results[slot.Id] = verdict + " — " + detail;
            // Marking the step done freezes the result until the user moves on, and disabling Dead
            // stops a second, conflicting verdict for this slot.
            _done = true;
            _btnDead.Enabled = false;
            _status.Text = "Unplug the device, then click " + (_idx == _steps.Count - 1 ? "Finish." : "Next.");
            _changed();
        }

        // after 12 s with nothing, nudge; after 25 s, suggest DEAD (the main "no light" case)
        private void Tick()
        {
            // Once a device is detected, Tick leaves the label alone so the setting-up or checking
            // message stays visible.
            if (_idx < 0 || _done || _detected) return;
            // For example, at 15 s the user is told to push the device in, at 30 s marking the
            // port DEAD is suggested, and before 12 s the text is unchanged.
            double secs = (DateTime.Now - _stepStart).TotalSeconds;
            if (secs > 25)
                _result.Text = $"Still nothing detected after {(int)secs} s.\n" +
                               "If the device's light is on (or it's a known-good device), this port is likely DEAD.\n" +
                               "Check the device works in another port, then click \"Nothing happens — mark DEAD\".";
            else if (secs > 12)
                _result.Text = $"Waiting for a device… ({(int)secs} s) — push it in firmly.";
        }

        /// <summary>
        /// Closing stops the timer and clears the highlight, whatever step the wizard was on.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { _tick.Stop(); _highlight(null); base.OnFormClosed(e); }
    }
}
