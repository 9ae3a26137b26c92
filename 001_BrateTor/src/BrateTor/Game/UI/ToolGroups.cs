using Godot;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// One row of the palette: the tools that occupy the same slot, shown under a localised label.
/// </summary>
public sealed record ToolGroup(string LabelKey, params Tool[] Members)
{
    /// <summary>
    /// Looked up on every read rather than stored, so the record keeps only the key.
    /// </summary>
    public string Label => Strings.Get(LabelKey);
}

/// <summary>
/// A set of tools shown as one button: its localised name, its members, and the sign and colour
/// drawn on its lead's button.
/// </summary>
public sealed record BadgeGroup(string NameKey, Tool[] Members, string Sign, string Color, GroupPicker Picker = GroupPicker.Row)
{
    /// <summary>
    /// Resolved from the key on each read, like ToolGroup.Label.
    /// </summary>
    public string Name => Strings.Get(NameKey);
    /// <summary>
    /// The first member is the lead. Members must not be empty: indexing an empty array throws
    /// IndexOutOfRangeException, and HasChoice reads Lead too.
    /// </summary>
    public Tool Lead => Members[0];

    /// <summary>
    /// More than one tool belongs to the group.
    /// </summary>
    public bool IsSet => Members.Length > 1;

    /// <summary>Does it open a picker at all: a set, a zone tool, or plural settings of the lead?</summary>
    public bool HasChoice => IsSet || Tools.IsZoneTool(Lead) || Tools.Settings(Lead).Length > 1;
}

/// <param name="Verdict">
/// The call on the whole command.
/// </param>
/// <param name="Arrows">
/// The zone arrows to draw with the preview, if any.
/// </param>
/// <param name="Tiles">
/// Each tile the command touches with the check it got.
/// </param>
public sealed record Preview(Command Command, Verdict Verdict, System.Collections.Generic.IReadOnlyList<(Tile, TileCheck)> Tiles,
    System.Collections.Generic.IReadOnlyList<ZoneArrow>? Arrows = null, Diamond? Outline = null, int Dead = 0, TerraformPlan? Land = null,
    System.Collections.Generic.IReadOnlyList<Tile>? Graded = null, bool TooSmall = false);
