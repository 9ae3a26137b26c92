using Godot;

namespace BrateTor.Game.Render;

// A node of its own that draws its engine layer's spray.
public partial class EngineFront : Node2D
{
    public EngineLayer Layer { get; set; }

    /// <summary>
    /// Draws nothing while Layer is unset. The spray comes entirely from the layer.
    /// </summary>
    public override void _Draw() => Layer?.DrawSpray(this);
}
