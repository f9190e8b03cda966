using System;
using System.Collections.Generic;
using System.Linq;

namespace LsaInstaller.Services
{
    // XInput button bits and the names the page uses for them. The triggers
    // are analogue, so they get bits of their own above the button mask.
    internal static class PadButtons
    {
        public const string None = "None";
        public const int LeftTriggerBit = 65536;
        public const int RightTriggerBit = 131072;
        public const int TriggerThreshold = 30;

        /// <summary>
        /// Null for a mask that is not one of the listed bits, including a mask of two buttons.
        /// </summary>
        public static string NameOf(int bit)
        {
            foreach (KeyValuePair<int, string> pair in Bits)
                if (pair.Key == bit) return pair.Value;
            return null;
        }

        // A binding as written by the page, in the canonical spelling: one
        // button or two joined by '+', no repeats. Null when it is not one.
        public static string Normalize(string value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return null;
            // "none" in any case comes back spelled "None".
            if (string.Equals(text, None, StringComparison.OrdinalIgnoreCase)) return None;

            // For example, " lb + a " gives "LB+A", and the order is kept as written. "A+A" and
            // "A+" both give null, because an empty part matches no name.
            List<string> parts = text.Split('+').Select(p => p.Trim()).ToList();
            if (parts.Count > 2) return null;

            var names = new List<string>();
            foreach (string part in parts)
            {
                string name = Bits.Select(b => b.Value)
                    .FirstOrDefault(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase));
                if (name == null || names.Contains(name)) return null;
                names.Add(name);
            }
            return string.Join("+", names);
        }

        /// <summary>
        /// This order decides which button is read first when two go down on the same tick.
        /// </summary>
        public static readonly KeyValuePair<int, string>[] Bits =
        {
            new KeyValuePair<int, string>(4096, "A"),
            new KeyValuePair<int, string>(8192, "B"),
            new KeyValuePair<int, string>(16384, "X"),
            new KeyValuePair<int, string>(32768, "Y"),
            new KeyValuePair<int, string>(256, "LB"),
            new KeyValuePair<int, string>(512, "RB"),
            new KeyValuePair<int, string>(LeftTriggerBit, "LT"),
            new KeyValuePair<int, string>(RightTriggerBit, "RT"),
            new KeyValuePair<int, string>(32, "Back"),
            new KeyValuePair<int, string>(16, "Start"),
            new KeyValuePair<int, string>(64, "LS"),
            new KeyValuePair<int, string>(128, "RS"),
            new KeyValuePair<int, string>(1, "DPadUp"),
            new KeyValuePair<int, string>(2, "DPadDown"),
            new KeyValuePair<int, string>(4, "DPadLeft"),
            new KeyValuePair<int, string>(8, "DPadRight"),
        };
    }
}
