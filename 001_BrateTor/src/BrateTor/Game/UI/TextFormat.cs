using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrateTor.Game.UI;

/// Fills "{name}" placeholders into a text the player will read. Doubled braces stand for
/// themselves, and a placeholder with no matching value is left as written.
public static class TextFormat
{
    public static string Fill(string text, CultureInfo culture, params (string name, object value)[] args)
    {
        if (text.IndexOf('{') < 0 && text.IndexOf('}') < 0) return text; // Almost everything

        var o = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '}' && i + 1 < text.Length && text[i + 1] == '}') { o.Append('}'); i++; continue; }
            // A lone '}' outside a placeholder is kept as written.
            if (c != '{') { o.Append(c); continue; }
            if (i + 1 < text.Length && text[i + 1] == '{') { o.Append('{'); i++; continue; }

            // The first '}' ends the name; placeholders don't nest.
            var end = text.IndexOf('}', i + 1);
            // An unclosed '{' keeps the rest of the text as written.
            if (end < 0) { o.Append(text, i, text.Length - i); break; }

            var name = text.Substring(i + 1, end - i - 1);
            // With duplicate names, the first value given wins.
            var index = Array.FindIndex(args, a => a.name == name);
            if (index < 0) o.Append(text, i, end - i + 1); // Not one of ours — show it as written
            else o.Append(Show(args[index].value, culture));
            // The loop's increment then steps past the closing brace.
            i = end;
        }
        return o.ToString();
    }

    /// <summary>
    /// Whole numbers get no decimals: 1234567 shows as "1,234,567" in en-US and "1.234.567" in
    /// de-DE. Other formattable values use the culture's default format.
    /// </summary>
    public static string Show(object value, CultureInfo culture) => value switch
    {
        // Whole numbers get the language's thousands separators
        int or long or short or byte or uint or ulong or ushort => ((IFormattable)value).ToString("N0", culture),
        IFormattable o => o.ToString(null, culture),
        _ => value.ToString() ?? ""
    };

    /// Every name a placeholder uses — for checking a translation has kept them all.
    public static IEnumerable<string> Placeholders(string text)
    {
        var seen = new HashSet<string>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '{') continue;
            if (i + 1 < text.Length && text[i + 1] == '{') { i++; continue; }
            var end = text.IndexOf('}', i + 1);
            // An unclosed '{' ends the scan.
            if (end < 0) yield break;
            var name = text.Substring(i + 1, end - i - 1);
            // A name used twice is reported once.
            if (seen.Add(name)) yield return name;
            i = end;
        }
    }
}
