namespace BrateTor.Game.UI;

/// <summary>How a fact's value is coloured on the inspect card.</summary>
public enum Tone
{
    Plain,
    Good,
    Warn,
    Bad,
}

/// <summary>The three park tools' sizes, in the order <see cref="Tools.ParkSizes"/> lists them.</summary>
public enum ParkSize
{
    Small = 0,
    Medium = 1,
    Large = 2,
}

/// <summary>How a tool is applied on the map.</summary>
public enum GestureKind
{
    /// <summary>Not applied on the map.</summary>
    None,
    /// <summary>A rectangle dragged corner to corner.</summary>
    Rect,
    /// <summary>A line dragged end to end.</summary>
    Line,
    /// <summary>One click a placement.</summary>
    Click,
    /// <summary>Painted while the button is held.</summary>
    Brush,
}

/// <summary>Where a badged group's member is picked on the toolbar.</summary>
public enum GroupPicker
{
    /// <summary>A row of buttons beside the group's badge.</summary>
    Row,
    /// <summary>A column of keys.</summary>
    Column,
    /// <summary>The land tool's shapes.</summary>
    Shape,
}

/// <summary>Where the player goes on leaving a town.</summary>
public enum ExitTo
{
    Title,
    Region,
    Desktop,
}
