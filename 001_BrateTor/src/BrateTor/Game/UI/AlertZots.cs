using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;
using BrateTor.Game.Render;

namespace BrateTor.Game.UI;

/// <summary>Top-right alert notifications. Each active alert is its own little button: click it to do the thing
/// that clears it.</summary>
public partial class AlertZots : HBoxContainer
{
    private const int Margin = 16;
    private const double BlinkPeriod = 0.5;
    private const float DimAlpha = 0.45f;

    public required Mirror Mirror { get; init; }
    public required System.Action<Vector2> LookAt { get; init; }
    public required System.Action Resume { get; init; }

    private TextureButton _fire = null!;
    private TextureButton _paused = null!;
    private int _lastFire;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // Grow leftward, so a newly shown zot extends away from the right-anchored corner.
        GrowHorizontal = GrowDirection.Begin;
        OffsetRight = -Margin;
        OffsetTop = Margin;
        AddThemeConstantOverride("separation", Margin);
        // The row itself lets clicks through to what lies beneath; each button still takes its own
        // presses.
        MouseFilter = MouseFilterEnum.Ignore;
        _fire = AddZot(LookAtNextFire);
        _paused = AddZot(() => Resume());
        _paused.TooltipText = Strings.Get("hud.alert.paused.tip");
    }

    private TextureButton AddZot(System.Action pressed)
    {
        var b = new TextureButton { IgnoreTextureSize = true, StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = ZotArt.AlertSize,
            MouseDefaultCursorShape = CursorShape.PointingHand, Visible = false };
        b.Pressed += pressed;
        AddChild(b);
        return b;
    }

    public override void _Process(double delta)
    {
        float s = GetWindow().ContentScaleFactor;
        _paused.Visible = Mirror.Speed == Speed.Paused;
        // The texture is fetched every frame so it follows changes in the window's content scale.
        if (_paused.Visible) _paused.TextureNormal = ZotArt.Texture(Alert.Paused, s);
        var fires = Fires(Mirror);
        _fire.Visible = fires.Count > 0;
        // While no fire burns, the fire zot is hidden and its blink is left as it was.
        if (!_fire.Visible) return;
        _fire.TextureNormal = ZotArt.Texture(Alert.Fire, s);
        // The tooltip counts burning lots across all groups, not the groups themselves.
        int n = 0; foreach (var (_, lots) in fires) n += lots.Count;
        _fire.TooltipText = Strings.Plural("hud.alert.fire.tip", n, ("lots", n));
        // Blink: lit on every other half-period, or while the mouse is over the zot so the eye knows it is a button.
        bool lit = (long)(Time.GetTicksMsec() / (1000.0 * BlinkPeriod)) % 2 == 0 || _fire.IsHovered();
        _fire.SelfModulate = new Color(1, 1, 1, lit ? 1f : DimAlpha);
    }

    /// How much of the top-right corner active alerts occupy, so other screen zots stay clear of them.
    public float Shown => (_fire.Visible || _paused.Visible) ? Size.Y + Margin : 0;

    /// Pan to the next fire, looping.
    private void LookAtNextFire()
    {
        var fires = Fires(Mirror);
        if (fires.Count == 0) return;
        // Take the first group after the last one shown; past the end, fall back to the lowest id
        // and loop round.
        var (id, lots) = fires.FirstOrDefault(f => f.id > _lastFire, fires[0]);
        _lastFire = id;
        var c = Vector2.Zero; int n = 0;
        // Average of tile centres, e.g. tiles (2,3) and (3,3) give (3, 3.5) before scaling.
        foreach (var lot in lots) foreach (var t in lot.Tiles()) { c += new Vector2(t.X + .5f, t.Y + .5f); n++; }
        LookAt(c / n * 32f);
    }

    /// Fires grouped the way the fire engines see them: a building fire is its dispatch, brush fires count as one
    /// each. Sorted by dispatch id so the group cycled through is stable.
    public static List<(int id, List<Lot> lots)> Fires(Mirror m)
    {
        // A sorted key order keeps the cycling order the same from frame to frame.
        var by = new SortedDictionary<int, List<Lot>>();
        foreach (var lot in m.Lots.All)
            if (m.Map.Burning[m.Map.Index(lot.X, lot.Y)] != 0)
            {
                // A lot with no dispatch is keyed by its negated Id, so each such lot forms its
                // own group.
                int id = lot.Fire != 0 ? lot.Fire : -lot.Id;
                if (!by.TryGetValue(id, out var l)) by[id] = l = [];
                l.Add(lot);
            }
        return by.Select(f => (f.Key, f.Value)).ToList();
    }
}
