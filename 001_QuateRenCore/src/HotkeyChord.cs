/*
 * Turns a text chord into RegisterHotKey modifier flags plus a virtual-key code, and turns such a
 * pair back into text. TryParse collects modifier tokens into a bit mask, takes the one remaining
 * token as the key, and resolves it through TryKey and OemVk. It then builds the canonical string
 * with Describe, which uses KeyName to reverse the key mapping. For example, " alt + shift+g "
 * gives mods 5, vk 71 and canonical "Shift+Alt+G".
 */
namespace QuateRen.Core;

/// <summary>
/// Hotkey chords such as `Ctrl+Alt+G`: parsed into RegisterHotKey modifier
/// flags and a virtual-key code, and described back in a canonical form.
/// </summary>
public static class HotkeyChord
{
    /// <summary>
    /// These are single-bit flags, so a chord's modifiers combine with bitwise OR.
    /// </summary>
    public const uint ModAlt = 1u;
    public const uint ModControl = 2u;
    public const uint ModShift = 4u;
    public const uint ModWin = 8u;
    public const uint ModNoRepeat = 16384u;

    /// <summary>
    /// Parses a chord; at least one modifier and exactly one key are required.
    /// </summary>
    public static bool TryParse(string spec, out uint mods, out uint vk, out string canonical)
    {
        mods = 0u;
        vk = 0u;
        canonical = "";
        if (string.IsNullOrWhiteSpace(spec)) return false;

        string key = null;
        // Because '+' always separates tokens, a plus key itself cannot be written in a chord.
        foreach (string part in spec.Split('+', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string token = part.Trim();
            if (token.Length == 0) continue;

            // Modifier names are case-insensitive, and a repeated one such as "Ctrl+Ctrl+A" just
            // sets the same bit again.
            switch (token.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    mods |= ModControl;
                    continue;
                case "alt":
                    mods |= ModAlt;
                    continue;
                case "shift":
                    mods |= ModShift;
                    continue;
                case "meta":
                case "windows":
                case "win":
                case "super":
                    mods |= ModWin;
                    continue;
            }

            // Any token that is not a modifier counts as the key, so a second one rejects the
            // whole chord.
            if (key != null) return false;
            key = token;
        }

        if (key == null || mods == 0u) return false;
        if (!TryKey(key, out vk)) return false;

        // The canonical form is built from the parsed values rather than the input text, so
        // aliases and input order are normalised.
        canonical = Describe(mods, vk);
        return true;
    }

    /// <summary>
    /// Modifiers are always listed as Ctrl, Shift, Alt, Win, whatever order they were set in.
    /// </summary>
    public static string Describe(uint mods, uint vk)
    {
        var parts = new System.Collections.Generic.List<string>(5);
        if ((mods & ModControl) != 0u) parts.Add("Ctrl");
        if ((mods & ModShift) != 0u) parts.Add("Shift");
        if ((mods & ModAlt) != 0u) parts.Add("Alt");
        if ((mods & ModWin) != 0u) parts.Add("Win");
        parts.Add(KeyName(vk));
        return string.Join("+", parts);
    }

    private static bool TryKey(string t, out uint vk)
    {
        vk = 0u;
        // Single characters are checked before the F-key rule, so "F" alone is the letter F.
        if (t.Length == 1)
        {
            char ch = char.ToUpperInvariant(t[0]);
            if (ch >= 'A' && ch <= 'Z')
            {
                // The virtual-key code of a letter equals its upper-case character code, so both
                // "g" and "G" give 71.
                vk = ch;
                return true;
            }
            if (ch >= '0' && ch <= '9')
            {
                vk = ch;
                return true;
            }
            int oem = OemVk(ch);
            if (oem != 0)
            {
                vk = (uint)oem;
                return true;
            }
            return false;
        }

        // F1 to F24 map to 112 to 135. "F0" or "F25" fall through to the named keys, match nothing
        // and fail.
        if ((t[0] == 'F' || t[0] == 'f') && int.TryParse(t.AsSpan(1), out int n) && n >= 1 && n <= 24)
        {
            vk = (uint)(112 + n - 1);
            return true;
        }

        // Several aliases share a code, and Describe prints one name for each, so "pgup" comes
        // back as "PageUp".
        vk = t.ToLowerInvariant() switch
        {
            "space" => 32u,
            "tab" => 9u,
            "esc" or "escape" => 27u,
            "enter" or "return" => 13u,
            "backspace" => 8u,
            "home" => 36u,
            "end" => 35u,
            "pageup" or "pgup" => 33u,
            "pgdn" or "pagedown" => 34u,
            "ins" or "insert" => 45u,
            "del" or "delete" => 46u,
            "left" => 37u,
            "up" => 38u,
            "right" => 39u,
            "down" => 40u,
            _ => 0u
        };
        return vk != 0u;
    }

    /// <summary>
    /// Returns 0 for any character without a mapping, which TryKey treats as no match.
    /// </summary>
    private static int OemVk(char c)
    {
        return c switch
        {
            ';' => 186,
            '=' => 187,
            ',' => 188,
            '-' => 189,
            '.' => 190,
            '/' => 191,
            '`' => 192,
            '[' => 219,
            '\\' => 220,
            ']' => 221,
            '\'' => 222,
            _ => 0
        };
    }

    private static string KeyName(uint vk)
    {
        bool alphanumeric = (vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9');
        if (alphanumeric) return ((char)vk).ToString();
        // This reverses TryKey's F-key rule, so 123 gives "F12".
        if (vk >= 112u && vk <= 135u) return "F" + (vk - 112u + 1u);

        // A code with no name here is shown as hexadecimal with at least two digits, so 255 gives
        // "0xFF".
        return vk switch
        {
            32 => "Space",
            9 => "Tab",
            27 => "Esc",
            13 => "Enter",
            8 => "Backspace",
            36 => "Home",
            35 => "End",
            33 => "PageUp",
            34 => "PageDown",
            45 => "Insert",
            46 => "Delete",
            37 => "Left",
            38 => "Up",
            39 => "Right",
            40 => "Down",
            186 => ";",
            187 => "=",
            188 => ",",
            189 => "-",
            190 => ".",
            191 => "/",
            192 => "`",
            219 => "[",
            220 => "\\",
            221 => "]",
            222 => "'",
            _ => "0x" + vk.ToString("X2")
        };
    }
}
