using Godot;

namespace BrateTor.Game.UI;

/// <summary>A button whose hover bubble is built from a <see cref="ToolTipOf"/> the caller sets, rather than from
/// its tooltip text.</summary>
public partial class ToolTipButton : Button
{
    public ToolTipOf? Tip;

    /// <summary>
    /// With no Tip set, returning null leaves Godot's default tooltip for the button's text.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText) =>
        Tip is ToolTipOf tip ? ToolTip.Build(tip) : null;
}
