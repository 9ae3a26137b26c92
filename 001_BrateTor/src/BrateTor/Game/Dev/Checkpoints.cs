using System.IO;
using System.Text.RegularExpressions;
using Godot;

namespace BrateTor.Game.Dev;

/// <summary>
/// The checkpoint store — the single place that knows where and how a checkpoint is named:
/// <c>{name}.city</c> inside the checkpoints folder, one per file. Everything else speaks names;
/// only the store builds the path.
/// </summary>
public static partial class Checkpoints
{
    /// <summary>The folder the checkpoints live in, as a global path.</summary>
    public static string Folder => ProjectSettings.GlobalizePath(CheckpointFolder);

    /// <summary>The same folder under Godot's user:// — the only place the name lives.</summary>
    private const string CheckpointFolder = "user://checkpoints";

    /// <summary>
    /// The name is joined as given. A name that passes IsName holds no separator or dot, so the
    /// path stays inside Folder.
    /// </summary>
    public static string PathOf(string name) => Path.Combine(Folder, name + ".city");

    /// <summary>Every checkpoint's name in ordinal order; none when the folder doesn't exist yet.</summary>
    public static IEnumerable<string> Names() =>
        !Directory.Exists(Folder)
            ? []
            : Directory.GetFiles(Folder, "*.city").Select(f => Path.GetFileNameWithoutExtension(f)).Order(StringComparer.Ordinal);

    /// <summary>Whether <paramref name="name"/> is typable: lowercase ASCII letters, digits and hyphens, starting with a letter or a digit.</summary>
    public static bool IsName(string name) => NamePattern().IsMatch(name);

    /// <summary>
    /// The first character class excludes the hyphen and requires at least one character.
    /// "old-town-2" matches; "", "-x" and "Town" don't.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]*$")]
    private static partial Regex NamePattern();
}
