using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LsaInstaller.Services
{
    // Listens to every connected pad at once - the page has no business
    // knowing XInput exists, and binding shouldn't care which pad the button
    // was pressed on.
    internal sealed class GamepadCapture : IDisposable
    {
        /// <summary>
        /// One entry per XInput pad slot, 0 to 3.
        /// </summary>
        private const int Slots = 4;
        /// <summary>
        /// The timer is one-shot and re-armed at the end of each tick, so a slow poll never
        /// overlaps the next one.
        /// </summary>
        private const int PollMs = 16;
        private readonly Action<string> _onPressed;
        private System.Threading.Timer _timer;
        private readonly object _gate = new object();

        // Buttons already down when capture began, per pad. They are ignored
        // until released, so a button still held from earlier is not read as
        // a fresh press.
        private readonly int[] _ignored = new int[Slots];

        // What each pad was last seen holding, in the order the buttons went
        // down. The earliest one still held leads a combination.
        private readonly List<int>[] _order = Enumerable.Range(0, Slots)
            .Select(_ => new List<int>()).ToArray();

        public GamepadCapture(Action<string> onPressed) { _onPressed = onPressed; }

        /// Returns whether XInput could be loaded - the page keeps its keyboard
        /// path fully usable either way.
        public object Start()
        {
            lock (_gate)
            {
                StopLocked();
                // Swallow whatever is already held on every slot, present or
                // not, and forget any order left from a previous capture.
                for (int i = 0; i < Slots; i++)
                {
                    _ignored[i] = XInput.Read(i);
                    _order[i].Clear();
                }
                // The period is Infinite, so this fires once; Poll re-arms it.
                _timer = new System.Threading.Timer(Poll, null, PollMs, System.Threading.Timeout.Infinite);
            }
            // Read above is what discovers whether a DLL loads, so this answer reflects this
            // start.
            return XInput.Available;
        }

        public void Stop()
        {
            lock (_gate) StopLocked();
        }

        private void StopLocked()
        {
            _timer?.Dispose();
            _timer = null;
        }

        // The whole poll runs under the lock: without it, Stop() could return
        // while this tick is still about to report a press.
        private void Poll(object _)
        {
            string combo = null;
            lock (_gate)
            {
                // A tick already queued when Stop ran finds _timer null and reports nothing.
                if (_timer == null) return;
                // Slots are read in order and the first combination wins; later slots are not read
                // on that tick.
                for (int i = 0; i < Slots && combo == null; i++) combo = Step(i, XInput.Read(i));
                if (combo != null)
                {
                    // One press, one answer - stop before the next tick can
                    // report another combination from the release of this one.
                    StopLocked();
                }
                else
                    _timer.Change(PollMs, System.Threading.Timeout.Infinite);
            }
            // Outside the lock so a slow handler cannot hold up Stop().
            if (combo != null) _onPressed(combo);
        }

        // Returns the combination on the transition that completes one.
        //
        // A button going down while another is held reports the pair at once,
        // led by the button held first. A button on its own reports when every
        // held button has been released again. Buttons going down on the same
        // tick are read in the order PadButtons lists them.
        private string Step(int slot, int mask)
        {
            // A bit leaves _ignored as soon as its button is seen up, so the next press of it
            // counts.
            _ignored[slot] &= mask;

            // Only buttons pressed since capture began count as held.
            int live = mask & ~_ignored[slot];

            List<int> held = _order[slot];
            foreach (var bit in PadButtons.Bits)
            {
                int button = bit.Key;
                bool down = (live & button) != 0;
                bool was = held.Contains(button);

                if (down && !was)
                {
                    // The earliest held button leads, in the order the buttons
                    // went down rather than PadButtons' order.
                    int lead = held.FirstOrDefault(b => (live & b) != 0);
                    // Button bits are never 0, so 0 here means no earlier button is still down.
                    // For example, holding A and then pressing RB gives "A+RB".
                    if (lead != 0) return PadButtons.NameOf(lead) + "+" + bit.Value;
                    held.Add(button);
                }
                else if (!down && was)
                {
                    // A pair was already reported when it went down, so a release only answers for
                    // a button pressed alone. Pressing and releasing B gives "B".
                    held.Remove(button);
                    // Everything is up again: a lone press ends here.
                    if (held.Count == 0) return bit.Value;
                }
            }

            return null;
        }

        public void Dispose() => Stop();
    }

    // XInput1_4 ships with Windows 8 and later; 9_1_0 covers Windows 7. If
    // neither loads, every poll just reports nothing.
    internal static class XInput
    {
        const int ErrorSuccess = 0;
        /// <summary>
        /// _dll only moves forward, so a DLL that failed to load is never tried again.
        /// </summary>
        static int _dll; // 0 = 1.4, 1 = 9.1.0, 2 = unavailable

        public static bool Available => _dll < 2;

        /// Returns the button mask for one pad, 0 if it isn't connected.
        public static int Read(int slot)
        {
            // After a load failure the same slot is read again through the next DLL.
            while (_dll < 2)
            {
                try
                {
                    // Any other result, such as a pad not being connected, reads as no buttons.
                    if ((_dll == 0 ? NativeMethods.XInputGetState14(slot, out var s)
                                   : NativeMethods.XInputGetState910(slot, out s)) != ErrorSuccess)
                        return 0;

                    var pad = s.Gamepad;
                    int mask = pad.Buttons;
                    // Trigger values must be strictly above TriggerThreshold to count as pressed.
                    if (pad.LeftTrigger  > PadButtons.TriggerThreshold) mask |= PadButtons.LeftTriggerBit;
                    if (pad.RightTrigger > PadButtons.TriggerThreshold) mask |= PadButtons.RightTriggerBit;
                    return mask;
                }
                catch (DllNotFoundException) { _dll++; }
                catch (EntryPointNotFoundException) { _dll++; }
            }
            return 0;
        }
    }
}
