/*
 * Edits line-based key=value text with regexes, changing only the targeted line or appending one,
 * so all other lines and layout stay intact. Get, Set and Remove work purely on strings, while
 * Read and Write go through Fs. Callers read once, apply Set calls in sequence, then write once,
 * as SaveQuickSetup does.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace LsaInstaller.Services
{
    internal static class LsaConfig
    {
        public const string ConfigRelative = @"plugins\LosSantosAlive\LosSantosAlive.config";
        public const string NpciIniRelative = @"plugins\lspdfr\NPCI.ini";
        private const string PrInteractionSettings =
            @"plugins\lspdfr\PolicingRedefined\Settings\InteractionSettings.ini";

        public const string DefaultGenesisGateway = "https://eu.talkrelay.example";
        public const string DefaultTalkKey = "Mouse4";

        public static string ConfigPath(string gtaPath) => Path.Combine(gtaPath, ConfigRelative);

        /// <summary>
        /// Group 1 keeps indentation, key and '=' so Set preserves them, and group 2 is the value
        /// without trailing blanks. The optional \r lets CRLF lines match, since $ in multiline
        /// mode only matches before \n. For example, "  TalkKey = Mouse5 \r" gives group 2
        /// "Mouse5".
        /// </summary>
        private static Regex KeyPattern(string key) =>
            new Regex(@"^([ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*)(.*?)[ \t]*\r?$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static string Get(string content, string key)
        {
            if (content == null) return null;
            // Only the first matching line counts. Null means the key is absent; an empty string
            // means it is present but blank.
            var m = KeyPattern(key).Match(content);
            return m.Success ? m.Groups[2].Value.Trim() : null;
        }

        public static string Set(string content, string key, string value)
        {
            content = content ?? "";
            value = (value ?? "").Trim();
            var m = KeyPattern(key).Match(content);
            if (m.Success)
            {
                // The pattern can consume the line's \r; it is put back so CRLF lines stay CRLF.
                // Only the first occurrence is replaced.
                var lineEnding = m.Value.EndsWith("\r") ? "\r" : "";
                return content.Substring(0, m.Index) + m.Groups[1].Value + value + lineEnding +
                       content.Substring(m.Index + m.Length);
            }

            // An absent key is appended using the file's own line ending, after trailing blanks
            // are trimmed. For example, "A=1\r\n\r\n" plus key B gives "A=1\r\nB=x\r\n".
            var eol = content.Contains("\r\n") ? "\r\n" : "\n";
            var trimmed = content.TrimEnd();
            return trimmed.Length == 0 ? key + "=" + value + eol : trimmed + eol + key + "=" + value + eol;
        }

        // Deletes one key line entirely.
        public static string Remove(string content, string key)
        {
            if (string.IsNullOrEmpty(content)) return content;
            // Removes every matching line together with its line break, unlike Set, which only
            // touches the first.
            return new Regex(@"^[ \t]*" + Regex.Escape(key) + @"[ \t]*=.*(\r?\n)?",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline)
                .Replace(content, "");
        }

        public static string Read(string gtaPath) => Fs.ReadText(ConfigPath(gtaPath));

        public static void Write(string gtaPath, string content) => Fs.WriteText(ConfigPath(gtaPath), content);

        // An NPCI.ini may name the mouse side buttons as XButton1/XButton2 or MouseButton4/MouseButton5;
        // map them to Mouse4/Mouse5.
        public static string NormalizeTalkKey(string value)
        {
            // Blank input gives null. The mapping ignores case, and any other value is returned
            // trimmed with its casing kept.
            var v = (value ?? "").Trim();
            if (v.Length == 0) return null;
            switch (v.ToLowerInvariant())
            {
                case "xbutton1":
                case "mousebutton4":
                    return "Mouse4";
                case "xbutton2":
                case "mousebutton5":
                    return "Mouse5";
                default:
                    return v;
            }
        }

        public static string ReadNpciTalkKey(string gtaPath)
        {
            try
            {
                return NormalizeTalkKey(Get(Fs.ReadText(Path.Combine(gtaPath, NpciIniRelative)), "Keybind"));
            }
            catch { return null; }
        }

        // The whole left-column save: talk key, optional controller button and language.
        public static object SaveQuickSetup(string gtaPath, string talkKey, string language, string talkPadButton)
        {
            talkKey = (talkKey ?? "").Trim();
            language = (language ?? "").Trim();
            var padButton = string.IsNullOrWhiteSpace(talkPadButton) ? null : PadButtons.Normalize(talkPadButton);

            if (talkKey.Length == 0) throw new InstallerException("Choose a talk key.");
            // The language must be 2 to 41 characters of letters, spaces or hyphens, starting with
            // a letter.
            if (!Regex.IsMatch(language, @"^[A-Za-z][A-Za-z \-]{1,40}$")) throw new InstallerException("Choose a language.");
            if (!string.IsNullOrWhiteSpace(talkPadButton) && padButton == null)
                throw new InstallerException("That controller button can't be used.");

            // A missing file starts empty and gets the keys appended. An existing TalkPadButton is
            // left as it is when no button is given.
            var content = Read(gtaPath) ?? "";
            content = Set(content, "TalkKey", talkKey);
            if (padButton != null) content = Set(content, "TalkPadButton", padButton);
            content = Set(content, "Language", language);
            Write(gtaPath, content);
            return true;
        }

        // Turns off Policing Redefined's stopped-ped and traffic-stop ped markers, if its settings file exists.
        public static bool ConfigurePolicingRedefined(string gtaPath)
        {
            var path = Path.Combine(gtaPath, PrInteractionSettings);
            // Returns false only when the file is absent. True means it exists, whether or not a
            // write was needed.
            if (!File.Exists(path)) return false;
            var content = File.ReadAllText(path);
            var next = Set(content, "EnableStoppedPedMarkers", "False");
            next = Set(next, "EnableTrafficStopPedMarkers", "False");
            // When both values were already False, the file is not rewritten.
            if (next != content) Fs.WriteText(path, next);
            return true;
        }
    }
}
