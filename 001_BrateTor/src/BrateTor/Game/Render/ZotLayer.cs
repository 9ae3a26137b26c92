using System.Collections.Generic;
using System.Linq;

using Godot;

using BrateTor.Sim;

namespace BrateTor.Game.Render;

//Zot marks over the town: each mark drawn with its Zot's art at its spot in the world.
//
//Declutter: marks closer together on screen than 40px blur into one smear, so only the first in Zot order (then lowest on screen)
//is kept and the rest wait until zooming in spreads the town and frees the space. The Zot set as HiddenZot gets no mark at all.
public partial class ZotLayer : Node2D {
    Zot _hidden;
    public Zot HiddenZot {
        get => _hidden;
        set {
            if (value == _hidden) return;
            _hidden = value;
            _shownScale = 0;   //re-declutter on the next frame
            QueueRedraw();
        }
    }

    readonly List<(Vector2 At, Zot Who)> _marks = [];
    readonly List<(Vector2 At, Zot Who)> _shown = [];

    Transform2D _canvas;                     //world-to-canvas as of the last frame
    /// <summary>
    /// 0 marks the shown set stale: real scales exceed 0, so the next _Draw re-declutters.
    /// </summary>
    float       _shownScale = 0;

    public void Show(IEnumerable<(Vector2 At, Zot)> marks) {
        _marks.Clear();
        _marks.AddRange(marks);
        _shownScale = 0;   //re-declutter on the next frame
        QueueRedraw();
    }

    //marks are continuous in world space, the crisp pixels (integer ContentScaleFactor) are screen space: snap to that grid every frame so the
    //sprites pack flush into their pixel silhouettes instead of landing wherever floats put them.
    public override void _Ready() => TextureFilter = TextureFilterEnum.Linear;

    public override void _Process(double delta) {
        //the marks only need redrawing when the canvas transform changes: pan and zoom.
        var canvas = GetGlobalTransformWithCanvas();
        // Exact comparison, so any pan or zoom redraws.
        if (canvas != _canvas) { _canvas = canvas; QueueRedraw(); }
    }

    public override void _Draw() {
        var canvas = GetGlobalTransformWithCanvas();
        var scale = canvas.X.Length();                //world->canvas scale: updates the shown marks to the current zoom
        if (scale <= 0) return;
        // Panning keeps the scale, so only a zoom or a reset reruns Declutter.
        if (scale != _shownScale) Declutter(scale);

        var dpi = GetWindow().ContentScaleFactor;
        var inverse = canvas.AffineInverse();         //canvas->world for the DrawTextureRect below

        // Keeps the art the same size on screen at any zoom.
        var size = ZotArt.Size / scale;
        foreach (var (at, zot) in _shown) {
            // Rounds in physical pixels: dpi 2, canvas x 10.3 → 20.6 → 21 → 10.5.
            var screen = (canvas * at * dpi).Round() / dpi;     //silhouette lands on whole crisp pixels
            // Centred horizontally, with the art's TipY row on the spot.
            var position = inverse * screen - new Vector2(size.X / 2, ZotArt.TipY / scale);
            DrawTextureRect(ZotArt.Texture(zot, dpi), new Rect2(position, size), false);
        }
    }

    //in 40px of screen only one Zot gets a mark (first in Zot order, then lowest on screen, wins), and the hidden Zot gets none
    void Declutter(float scale) {
        _shownScale = scale;
        _shown.Clear();
        // In world units: 40px at scale 2 is 20.
        var gap = 40f / scale;

        //the shown marks, by cell, so a new candidate is only measured against the few nearby rather than all of them (O(marks)
        //instead of O(marks^2): a few seconds at millions of marks on a busy game, right when the scale changed).
        var nearby = new Dictionary<(int, int), List<Vector2>>();
        // Earlier candidates win: lowest Zot first, then larger Y.
        foreach (var (at, zot) in _marks.Where(m => m.Who != _hidden).OrderBy(m => m.Who).ThenByDescending(m => m.At.Y)) {
            // Cells are gap wide, so any mark nearer than gap is in this cell or a neighbouring
            // one.
            var cell = (Mathf.FloorToInt(at.X / gap), Mathf.FloorToInt(at.Y / gap));
            var clear = true;
            for (var row = -1; row <= 1 && clear; row++) for (var column = -1; column <= 1 && clear; column++)
                if (nearby.TryGetValue((cell.Item1 + column, cell.Item2 + row), out var here))
                    clear = here.TrueForAll(k => k.DistanceSquaredTo(at) >= gap * gap);
            if (!clear) continue;
            if (!nearby.TryGetValue(cell, out var in_cell)) nearby[cell] = in_cell = [];
            in_cell.Add(at); _shown.Add((at, zot));
        }

        //occlusion by depth (bottom edge)
        _shown.Sort((a, b) => a.At.Y.CompareTo(b.At.Y));
    }
}
