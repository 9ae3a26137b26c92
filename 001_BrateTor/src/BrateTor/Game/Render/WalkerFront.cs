using Godot;

namespace BrateTor.Game.Render;

/// <summary>Draws the walker layer's front pass from its own node, so it can sit at its own place
/// in the draw order.</summary>
public partial class WalkerFront : Godot.Node2D
{
    public WalkerLayer Layer { get; set; }

    /// <summary>
    /// With no Layer set the node draws nothing.
    /// </summary>
    public override void _Draw() => Layer?.DrawFront(this);
}
