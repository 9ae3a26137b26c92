using System;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

// The pack's Text/<language>/loading-lines.txt, read once per run: a local-language copy,
// English as backup. Files rather than the .pot: POTGenerator would harvest strings this exists to avoid.
public static class LoadingLines
{
    /// <summary>
    /// Null until the first Next reads the file.
    /// </summary>
    private static string[] _lines;
    private static int _next;

    // True during startup; false once the app is under way, when the loading lines stop.
    public static bool Starting { get; private set; } = true;

    /// <summary>
    /// One way: nothing sets Starting back to true.
    /// </summary>
    public static void Started() => Starting = false;

    // Null when the pack has none: LoadingLine then stays quiet. Shuffled, a pass at a time.
    public static string Next()
    {
        _lines ??= Read();
        if (_lines.Length == 0)
        {
            return null;
        }
        // The lines are reshuffled in place at the start of each pass. With 3 lines, indices 0, 1,
        // 2 are shown, then a new order. A line can show twice across a pass boundary.
        if (_next == 0)
        {
            System.Random.Shared.Shuffle(_lines);
        }
        string line = _lines[_next];
        _next = (_next + 1) % _lines.Length;
        return line;
    }

    private static string[] Read()
    {
        // Only the language part is kept, so "pt_BR" reads Text/pt.
        string language = TranslationServer.GetLocale().Split('_')[0];
        string path = $"res://Text/{language}/loading-lines.txt";
        if (!FileAccess.FileExists(path))
        {
            path = "res://Text/en/loading-lines.txt";
        }
        // With neither file this gives an empty array, which is kept, so Next returns null without
        // reading again.
        return FileAccess.FileExists(path) ? Parse(FileAccess.GetFileAsString(path)) : [];
    }

    // Rows, trimmed, dropping blanks and '#' comments. Public for the tests.
    public static string[] Parse(string text) =>
        text.Split('\n').Select(row => row.Trim()).Where(row => row.Length > 0 && !row.StartsWith('#')).ToArray();
}
