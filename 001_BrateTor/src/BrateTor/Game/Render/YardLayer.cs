using System.Collections.Generic;

using Godot;

namespace BrateTor.Game.Render;

//Every yard the community cleaned up, each drawn from its own texture at its own spot.
public partial class YardLayer : Node2D {
    public void Show(IReadOnlyList<(Texture2D Texture, Vector2 At)> yards) {
        // Kept by reference, not copied; the layer only redraws when Show is called.
        _yards = yards;
        QueueRedraw();
    }

    public override void _Draw() {
        foreach (var (texture, at) in _yards)
            DrawTexture(texture, at);
    }

    IReadOnlyList<(Texture2D Texture, Vector2 At)> _yards = [];
}
