using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;
using BrateTor.Game;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using Mirror = BrateTor.Game.Host.Mirror;

namespace BrateTor.Game.UI;

/// Where a click goes: the sim for things you build and stand, the shell for
/// things you look at. One piece of state — which tool and which facing — feeds
/// both the preview on screen and the command on click, so they can't disagree.
public partial class ToolController : Node
{
    /// <summary>
    /// This is measured in screen pixels.
    /// </summary>
    const float ClickSlop = 4f;
    /// <summary>
    /// Bit flags for the sides a resize moves. Rim is used only for a circle.
    /// </summary>
    const int West = 1, East = 2, North = 4, South = 8, Rim = 16;
    /// <summary>
    /// This is measured in tiles.
    /// </summary>
    const float EdgeReach = 0.35f;
    /// <summary>
    /// Tiles beyond the border band that still count as near the border.
    /// </summary>
    const int BorderReach = 8;

    Tool _tool;
    Tile? _start;
    Vector2? _rightDown;
    Vector2 _mouse;
    ZoneChoice? _pick;
    JoinPick _join;
    bool _strokeClears;
    Tile? _painted;
    Grab _grab;
    Vector2 _grabAt;
    Sim.Rect? _grabFrom;
    int _edges;
    bool _hadMayorsHouse;

    readonly Dictionary<string, Tool> _lastInGroup = new();
    /// <summary>
    /// There is one entry per zone index, each starting on Low.
    /// </summary>
    readonly Density[] _densities = { Density.Single, Density.Single, Density.Single, Density.Single };
    /// <summary>
    /// The starting cap for each park size comes from ParkSizes, indexed by (int)ParkSize.
    /// </summary>
    readonly int[] _parkLooks = Tools.ParkSizes.Select(s => s.Item4).ToArray();
    readonly List<Tile> _stroke = new();
    readonly HashSet<Tile> _inStroke = new();

    enum Grab { None, Draw, Move, Resize }

    /// One entry of the zone tool's join list: an existing zone to stitch into,
    /// or none for a fresh one.
    private sealed record JoinPick(ZoneJoin Join)
    {
        /// <summary>
        /// A fresh zone has no join, so its target is null.
        /// </summary>
        public ZoneTarget? Target => Join?.Target;
    }

    public required Mirror Mirror { get; init; }
    public required MapView Map { get; init; }

    public event Action<Command> Committed;
    public event Action<Tile> Inspected;
    public event Action<Tile> RouteShown;
    public event Action<Tool> ToolChanged;
    public event Action<Density> DensityChanged;

    public Tool Tool => _tool;
    /// What the current zoning tool asks for. Zones without tiers ask for
    /// none; the rest start on Low and MINUS or PLUS move their one dial.
    public Density Density => DensityOf(Tools.ZoneOf(_tool));

    /// What each zone asks for; zones without tiers ask for none.
    public Density DensityOf(Zone zone) => Densities.Has(zone) ? _densities[zone.Index()] : default;

    public Facing Facing { get; private set; } = Facing.South;

    /// The size the park tool draws, and the cap chosen now, indexed the way
    /// ParkSize orders them. Each size keeps its own.
    public ParkSize ParkSize { get; private set; }
    public int ParkLook => _parkLooks[(int)ParkSize];
    /// The tree tool's settings: species, how thick, brush radius, and whether
    /// the brush clears instead of plants.
    public Species TreeSpecies { get; private set; } = Species.Oak;
    public TreeDensity TreeDensity { get; private set; } = TreeDensity.Medium;
    public int BrushRadius { get; private set; } = 1;
    public bool TreeClear { get; private set; }

    /// What the land tools do to the ground, how high Flatten puts it, and
    /// which land tool was used last.
    public LandOp LandOp { get; private set; }
    public int LandLevel { get; private set; }
    public Tool LandShape { get; private set; } = Tool.LandTile;

    /// The rectangle the land tools are working on, if one is drawn.
    public Sim.Rect? Selection { get; private set; }

    /// The tool category that holds the selection right now. The badge shows
    /// that category's own elements.
    public BadgeGroup PickedGroup { get; private set; }

    // The tool being drawn with, picked with no category holding it.
    public void SetTool(Tool tool) => SetTool(tool, null);

    /// What a badge's main button does when a whole category holds the
    /// selection: keeps the category picked as long as the tool belongs to it.
    public void SetToolInGroup(Tool tool) => SetTool(tool, PickedGroup);

    void SetTool(Tool tool, BadgeGroup picked)
    {
        // Only one bratetor is allowed. Picking the tool while one exists falls back to no tool.
        if (tool == Tool.BrateTor && Mirror.HasBrateTor) tool = Tool.None;
        PickedGroup = picked != null && picked.Members.Contains(tool) ? picked : null;
        _start = null; _pick = null; _join = null;
        _grab = Grab.None;
        EndStroke();
        // The drag state above is reset even when the same tool is picked again. A change of
        // selection, the event and the ghost warm-up only happen when the tool actually changes.
        if (tool == _tool) return;
        _tool = tool;
        // This remembers the tool so that Select can reopen its group where it was left.
        if (Tools.GroupOf(tool) is { } tabbed) _lastInGroup[tabbed.Name] = tool;
        Selection = null;                       // a drawn rectangle means this tool's tiles
        if (Tools.IsLandTool(tool)) LandShape = tool;
        ToolChanged?.Invoke(tool);
        WarmGhost();
    }

    /// Draws a throwaway ghost through this exact path before the first real
    /// one gets asked for, so the loading lands on this frame and not on the
    /// first mouse-over.
    void WarmGhost()
    {
        // The middle of the map gives the warm-up an in-bounds tile.
        var a = new Tile(Mirror.Width / 2, Mirror.Height / 2);
        var command = Tools.IsPlaceTool(_tool)
            ? Tools.Build(_tool, a, a, false, Density, Facing, default, default, Mirror.Tuning,
                look: _tool == Tool.Park ? Tools.ParkSetting(ParkSize, ParkLook) : 0)
            : null;
        Map.ToolPreview.Ghost.Warm((command == null ? null : GhostOf(command, false))?.Building);
    }

    public void SetDensity(Zone zone, Density density)
    {
        // A zone without tiers, a setting that doesn't change, or a tier that isn't open changes
        // nothing and fires no event.
        if (!Densities.Has(zone) || density == DensityOf(zone) || !Tools.Open(zone, density, Mirror)) return;
        _densities[zone.Index()] = density;
        DensityChanged?.Invoke(density);
    }

    /// Presses MINUS or PLUS: moves the zone's density on through the settings
    /// its tool offers, wrapping.
    public void StepDensity(Zone zone, int step = 1)
    {
        var settings = Tools.Settings(Tools.ToolOf(zone), Mirror);
        if (settings.Length > 1)
        {
            // The double modulo keeps a negative step in range. With three settings and the
            // current one at index 0, a step of -1 gives (0 - 1) % 3 = -1, then (-1 + 3) % 3 = 2,
            // which is the last setting. A density that isn't in the list gives IndexOf -1, so
            // PLUS lands on the first setting.
            SetDensity(zone, (Density)settings[((Array.IndexOf(settings, (byte)DensityOf(zone)) + step) % settings.Length + settings.Length) % settings.Length]);
        }
    }

    /// What the tool does right now: its own tool id and the element it's tuned
    /// to, which IS its element setting — a zone's density tier, the park's
    /// size-and-cap, the tree species, a land tool's operation.
    public Slot Current => new(_tool, SettingOf(_tool), Facing);

    /// What a `tool` would do: a zone is asking for its current density, and
    /// anything else for its current element.
    public int SettingOf(Tool tool) => tool switch
    {
        Tool.Housing or Tool.Retail or Tool.Production or Tool.Office => (byte)DensityOf(Tools.ZoneOf(tool)),
        Tool.Park => Tools.ParkSetting(ParkSize, ParkLook),
        Tool.Trees => (byte)TreeSpecies,
        _ => Tools.IsLandTool(tool) ? (int)LandOp : 0,
    };

    /// Arms one element — what a tile in a save's toolbox calls. A group whose
    /// category is a set re-opens where it was last, else its first member
    /// that's still open; anything else arms that element and its setting.
    public void Select(Slot slot)
    {
        if (slot.IsGroup && Tools.GroupOf(slot.Tool) is { IsSet: true } g)
        {
            var next = _lastInGroup.GetValueOrDefault(g.Name, g.Lead);
            // If no member is open, the remembered tool is kept.
            if (Tools.Done(next, Mirror) != null) next = g.Members.FirstOrDefault(t => Tools.Done(t, Mirror) == null, next);
            SetTool(next, g);
            return;
        }
        switch (slot.Tool)
        {
            case Tool.Housing or Tool.Retail or Tool.Production or Tool.Office:
                // A setting of 0 leaves the zone's density as it is.
                if (slot.Setting > 0) SetDensity(Tools.ZoneOf(slot.Tool), (Density)slot.Setting);
                break;
            case Tool.Park when Tools.ParkOf(slot.Setting) is (var size, var look):
                ParkSize = size; _parkLooks[(int)size] = look;
                break;
            // Only species the tree tool offers are taken. Anything else keeps the current
            // species.
            case Tool.Trees when Tools.Settings(Tool.Trees, null).Contains(slot.Setting):
                TreeSpecies = (Species)slot.Setting; TreeClear = false;
                break;
        }
        if (Tools.IsLandTool(slot.Tool) && Tools.Settings(slot.Tool, null).Contains(slot.Setting))
            LandOp = (LandOp)slot.Setting;
        if (Tools.Rotates(slot.Tool)) Facing = slot.Facing;
        SetTool(slot.Tool);
        // SetTool warms the ghost only when the tool changes, but the setting may have changed
        // without it.
        WarmGhost();
    }

    /// What the park tool builds when you click.
    public void SetParkSize(ParkSize size) { ParkSize = size; WarmGhost(); }

    /// What PLUS and MINUS walk: the cap within this size's list.
    public void SetParkLook(int look) { _parkLooks[(int)ParkSize] = look; WarmGhost(); }

    /// The tree tool's settings. Picking anything puts the brush back on planting.
    public void SetTreeSpecies(Species species) { TreeSpecies = species; TreeClear = false; }
    public void SetTreeDensity(TreeDensity density) { TreeDensity = density; TreeClear = false; }
    /// Clears instead of planting while it's set.
    public void SetTreeClear(bool clear) => TreeClear = clear;

    /// Thicker or thinner, a tile at a time, between 0 and 5.
    public void StepBrush(int by) => BrushRadius = Math.Clamp(BrushRadius + by, 0, 5);

    /// Sets what the land tool does to the ground, and applies it at once to a
    /// selection that's already been let go.
    public void PressLandOp(Sim.LandOp op)
    {
        LandOp = op;
        // The op is applied at once only to a square or circle selection that isn't being dragged.
        if (_tool is Tool.LandRect or Tool.LandCircle && Selection is { } s && _grab == Grab.None)
            Committed?.Invoke(LandCommand(s));
    }

    /// How high Flatten puts the ground, one level a step.
    public void StepLandLevel(int by) => LandLevel = Math.Clamp(LandLevel + by, 0, Mirror.Tuning.HeightMax);

    TerraformCmd LandCommand(Sim.Rect rect) => new(LandOp, rect, _tool == Tool.LandCircle,
        Level: LandOp == LandOp.Flatten ? LandLevel : 0);

    public override void _Process(double delta)
    {
        // A release that never reaches _UnhandledInput, for instance one handled by a panel, still
        // ends the drag here.
        if (_start != null && !Input.IsMouseButtonPressed(MouseButton.Left)) Finish();
        if (_grab != Grab.None) FollowGrab();
        if (_tool == Tool.Trees && _start != null) Paint();
        // If a bratetor gets built while the tool is held, the tool drops.
        if (_tool == Tool.BrateTor && Mirror.HasBrateTor) SetTool(Tool.None);
        var hasMayorsHouse = Mirror.HasMayorsHouse;
        // The tool drops only on the frame the mayor's house first appears, so picking the tool
        // while one already stands is not undone.
        if (_tool == Tool.MayorsHouse && hasMayorsHouse && !_hadMayorsHouse) SetTool(Tool.None);
        _hadMayorsHouse = hasMayorsHouse;
        UpdatePreview();
        UpdateGrid();
    }

    public override void _Input(InputEvent e)
    {
        // _Input runs before the GUI takes the event, so the stored position stays current even
        // over panels.
        if (e is InputEventMouse m) _mouse = m.Position;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Holding Shift reverses the direction of rotation and cycling.
        var step = e is InputEventWithModifiers { ShiftPressed: true } ? -1 : 1;

        if (Tools.Rotates(_tool) && e.IsActionPressed("rotate_building"))
        {
            Facing = Tools.Rotated(Facing, step);
            GetViewport().SetInputAsHandled();
        }
        else if (Tools.Zones(_tool) && e.IsActionPressed("rotate_building") && (_start ?? MouseTile()) != null)
        {
            var choices = ZoneChoices(_start ?? ClampedMouseTile());
            var i = choices.FindIndex(c => Same(c, _pick ?? choices[0]));
            // A pinned choice that is no longer offered counts as index 0. With 4 choices at index
            // 3, a step of 1 wraps to 0.
            _pick = choices[(Math.Max(i, 0) + step + choices.Count) % choices.Count];
            GetViewport().SetInputAsHandled();
        }
        else if (_tool == Tool.SiteZone && e.IsActionPressed("rotate_building") && (_start ?? MouseTile()) != null)
        {
            var choices = JoinChoices(_start ?? ClampedMouseTile());
            var i = choices.IndexOf(CurrentJoin(choices));
            _join = choices[(Math.Max(i, 0) + step + choices.Count) % choices.Count];
            GetViewport().SetInputAsHandled();
        }
        else if (_tool == Tool.Trees && e.IsActionPressed("land_lower") || _tool == Tool.Trees && e.IsActionPressed("land_raise"))
        {
            // Only while the tree tool is out: the land keys step the brush.
            StepBrush(e.IsActionPressed("land_raise") ? 1 : -1);
            GetViewport().SetInputAsHandled();
        }
        else if (Tools.IsLandTool(_tool) && LandKey(e)) GetViewport().SetInputAsHandled();
        else if (e.IsActionPressed("cancel"))
        {
            // Esc peels back one layer at a time: first the drag, then the selection, then the
            // tool. When there is nothing to cancel, the event isn't consumed.
            if (_start != null) { _start = null; _pick = null; _join = null; CancelGrab(); EndStroke(); }
            else if (Selection != null) Selection = null;
            else if (_tool != Tool.None) SetTool(Tool.None);
            else return;
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } btn
                 && _tool != Tool.None)
        {
            if (btn.Pressed)
            {
                // A press off the map starts nothing.
                if (MouseTile() is { } t)
                {
                    _start = t;
                    if (_tool is Tool.LandRect or Tool.LandCircle) StartGrab(t);
                    if (_tool == Tool.Trees)
                    {
                        // Every press starts a fresh stroke.
                        EndStroke();
                        // Clear or plant is fixed when the stroke starts, so changing TreeClear or
                        // flip_line mid-stroke doesn't change it. Holding flip_line always clears.
                        _strokeClears = TreeClear || Input.IsActionPressed("flip_line");
                        Paint();
                    }
                }
            }
            else if (_start != null) Finish();
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right } rc)
        {
            // A right press only cancels if it is released within ClickSlop pixels of where it
            // went down. A right drag of 4 pixels or more leaves everything as it was.
            if (rc.Pressed) _rightDown = rc.Position;
            else if (_rightDown is { } down && down.DistanceTo(rc.Position) < ClickSlop)
                { _start = null; _pick = null; _join = null; CancelGrab(); EndStroke(); }
            if (!rc.Pressed) _rightDown = null;
        }
    }

    Vector2 MouseLocal() => Map.GroundAt(Map.ToLocal(GetViewport().GetCanvasTransform().AffineInverse() * _mouse));
    /// <summary>
    /// Inspect and ShowRoute pick with PickAt, and every other tool uses TileAt.
    /// </summary>
    Vector2I RawMouseTile() => _tool is Tool.Inspect or Tool.ShowRoute
        ? Map.PickAt(MouseLocal())
        : Map.TileAt(MouseLocal());

    Tile? MouseTile()
    {
        var c = RawMouseTile();
        return Mirror.InBounds(c.X, c.Y) ? new(c.X, c.Y) : null;
    }

    /// The tile Inspect reports: the pinned one, and the one under the cursor
    /// while no drag is open and no panel is in the way.
    public Tile? InspectPinned { get; set; }
    public Tile? InspectHover => _tool == Tool.Inspect && _start == null
        && GetViewport().GuiGetHoveredControl() == null ? MouseTile() : null;

    /// <summary>
    /// Clamping lets a drag carry on past the map's edge and stick to the border tile.
    /// </summary>
    Tile ClampedMouseTile() => new(Math.Clamp(RawMouseTile().X, 0, Mirror.Width - 1),
                                   Math.Clamp(RawMouseTile().Y, 0, Mirror.Height - 1));

    // End of a drag = commit.
    void Finish()
    {
        // _start is cleared before anything else, so a release seen by both _Process and
        // _UnhandledInput finishes only once.
        var start = _start!.Value;
        _start = null;
        if (_tool == Tool.Inspect)
        {
            Inspected?.Invoke(ClampedMouseTile());
            return;
        }
        if (_tool == Tool.ShowRoute)
        {
            RouteShown?.Invoke(ClampedMouseTile());
            return;
        }
        // Square and circle commit nothing on release. The selection stays, and PressLandOp
        // commits it.
        if (_tool == Tool.LandRect || _tool == Tool.LandCircle) { FollowGrab(); _grab = Grab.None; return; }
        if (_tool == Tool.Trees)
        {
            // Last tile goes under the cursor's now, not its last Paint — a press
            // can end between ticks.
            Paint();
            if (TreeCommand(_stroke, _strokeClears) is Command c) Committed?.Invoke(c);
            EndStroke();
            return;
        }
        if (_tool == Tool.LandTile)
        {
            // With flip_line held, a click samples this tile's height as the Flatten level instead
            // of reshaping it.
            if (Input.IsActionPressed("flip_line")) LandLevel = Tools.LevelOf(Mirror.Map, start);
            else Committed?.Invoke(LandCommand(new(start.X, start.Y, 1, 1)));
            return;
        }
        if (Build(start) is { } command) Committed?.Invoke(command);
        _pick = null;              // the next stretch asks again, afresh
        _join  = null;             // and fits into whatever's there then
    }

    /// Turns the drag into the command its tool asks for. What the drag means
    /// stays here, what the command means stays in Tools.
    Command Build(Tile start) => Tools.Build(_tool, start, ClampedMouseTile(),
        Input.IsActionPressed("flip_line"), Density, Facing,
        Tools.Zones(_tool) ? CurrentZoneChoice(ZoneChoices(start)) : default,
        DragDiamond(start), Mirror.Tuning,
        join: _tool == Tool.SiteZone ? CurrentJoin(JoinChoices(start)).Join?.At : null,
        look: _tool == Tool.Park ? Tools.ParkSetting(ParkSize, ParkLook) : 0);

    // Trees paint their own list as you go: every brush stop on the way from
    // the last painted tile to the cursor's joins the stroke, once.
    void Paint()
    {
        var tile = ClampedMouseTile();
        var from = _painted ?? tile;
        // The stop count is the larger of the two axis distances, so no tile on the path is
        // skipped. From (0,0) to (3,1) there are 3 steps, and the brush stops at (0,0), (1,0),
        // (2,1) and (3,1).
        for (int steps = Math.Max(Math.Abs(tile.X - from.X), Math.Abs(tile.Y - from.Y)), step = 0;
             step <= steps; step++)
        {
            // When the cursor hasn't moved there is one stop, taken right at the cursor.
            var t = steps == 0 ? 1f : (float)step / steps;
            foreach (var hit in Tools.Brush(new(Mathf.RoundToInt(Mathf.Lerp(from.X, tile.X, t)),
                                                Mathf.RoundToInt(Mathf.Lerp(from.Y, tile.Y, t))), BrushRadius))
                if (Mirror.InBounds(hit.X, hit.Y) && _inStroke.Add(hit)) _stroke.Add(hit);
        }
        _painted = tile;
    }

    void EndStroke()
    {
        _stroke.Clear();
        _inStroke.Clear();
        _painted = null;
        _strokeClears = false;
    }

    /// One command per stroke: planting or clearing every tile it touched.
    Command TreeCommand(IReadOnlyCollection<Tile> tiles, bool clear) => tiles.Count == 0 ? null
        : !clear ? new PlantTreesCmd(TreeSpecies, TreeDensity, tiles.ToArray())
        : new ClearTreesCmd(tiles.ToArray());

    /// The stroke's commit, exactly what a press would answer with the cursor
    /// here — so the ghost names it before the mouse moves. Off the map the
    /// brush draws nothing.
    void PreviewTrees(Vector2 cursor, Tile end)
    {
        // Mid-stroke, the preview uses the stroke's locked mode and tiles. Before a press, it
        // shows the brush at the cursor.
        var clear = _start != null ? _strokeClears : TreeClear || Input.IsActionPressed("flip_line");
        var tiles = _start != null ? _stroke : Tools.Brush(end, BrushRadius).Where(t => Mirror.InBounds(t.X, t.Y)).ToList();
        if (TreeCommand(tiles, clear) is not Command command) { Map.ToolPreview.Clear(); return; }
        var check = Tools.Check(command, Mirror);
        var cost = CostOf(check.Verdict.Cost);
        var what = clear ? Strings.Get("tools.preview.clear_trees", ("radius", BrushRadius), ("cost", cost))
                         : Strings.Get("tools.preview.trees",
            ("species", Strings.Lower(Tools.SettingName(Tool.Trees, (byte)TreeSpecies))),
            ("density", Strings.Lower(Strings.Get(Tools.TreeDensities.First(d => d.Density == TreeDensity).NameKey))),
            ("radius", BrushRadius), ("cost", cost));
        if (check.Verdict.Rejected is { } reason)
        {
            // An empty result gets a message that fits planting or clearing instead of the generic
            // reason.
            var why = reason != RejectReason.Blocked ? Tools.Describe(reason)
                    : clear ? Strings.Get("tools.reject.no_trees_to_clear")
                    : Strings.Get("tools.reject.nothing_takes_trees");
            what += "  " + why;
        }
        Map.ToolPreview.Show(check.Tiles, what, check.Verdict.Ok, cursor);
    }

    static string CostOf(long cost) => cost == 0 ? Strings.Get("tools.preview.free") : Tools.Money(cost);
    static bool Same(ZoneChoice a, ZoneChoice b) => a.Diamond == b.Diamond && a.Aim == b.Aim;

    /// The drag as a diamond on the rotated lattice, from the start tile to
    /// where the cursor is. A bare click is the start tile alone.
    Diamond DragDiamond(Tile start)
    {
        if (ClampedMouseTile() == start) return Diamond.FromCorners(start, start);
        var local = MouseLocal() / 32f;
        // This maps the cursor, in tile units, onto the rotated lattice. The start tile uses X + Y
        // and X - Y, and the cursor uses X + Y - 1 and X - Y. A cursor at (3.5, 2.5) rounds to (5,
        // 1), which matches sx, sy for tile (3, 2).
        var x = Mathf.RoundToInt(local.X + local.Y - 1f);
        var y = Mathf.RoundToInt(local.X - local.Y);
        int sx = start.X + start.Y, sy = start.X - start.Y;
        // Taking min and max orders the bounds, so a drag in any direction gives the same diamond.
        return new(Math.Min(sx, x), Math.Max(sx, x), Math.Min(sy, y), Math.Max(sy, y));
    }

    /// The arrangements the drag could go down as — as a rectangle or as a
    /// diamond, each aim it fits — sides first, ranked by how many lots each plans.
    List<ZoneChoice> ZoneChoices(Tile start)
    {
        var zone = Tools.ZoneOf(_tool); var density = Density;
        // Both the rectangle and the diamond are offered, and their choices are merged into one
        // list.
        var r = Rect.FromCorners(start, ClampedMouseTile());
        var d = DragDiamond(start);
        var shapes = Mirror.Tuning.ShapesFor(zone, density);
        return Zoning.SidesFirst(
            Zoning.Merge(Zoning.Choices(Mirror.Map, r, zone, density), Zoning.Choices(Mirror.Map, d, zone, density)),
            c => (c.Diamond ? Zoning.Plan(Mirror.Map, d, c.Aim, zone, density, shapes, trim: true)
                            : Zoning.Plan(Mirror.Map, r, c.Aim, zone, density, shapes, trim: true)).Count);
    }

    /// The choice the preview would take — the pinned one if it's still on
    /// offer, the first one otherwise.
    ZoneChoice CurrentZoneChoice(List<ZoneChoice> choices) =>
        _pick is { } pick && choices.FindIndex(c => Same(c, pick)) is var i and >= 0 ? choices[i] : choices[0];

    /// Whether a keydown was one of the land tool's keys: raise, lower, or the
    /// flatten level's steps.
    bool LandKey(InputEvent e)
    {
        foreach (var (op, action) in new[] { (LandOp.Raise, "land_raise"), (LandOp.Lower, "land_lower") })
            if (e.IsActionPressed(action)) { PressLandOp(op); return true; }
        if (e.IsActionPressed("land_level_down") || e.IsActionPressed("land_level_up"))
        {
            StepLandLevel(e.IsActionPressed("land_level_up") ? 1 : -1);
            return true;
        }
        return false;
    }

    /// The zone to stitch into: the pinned one while it's still on offer, the
    /// first one otherwise.
    JoinPick CurrentJoin(List<JoinPick> choices)
        => _join is { } pick && choices.FirstOrDefault(c => c.Target == pick.Target) is { } match ? match : choices[0];

    string JoinName(ZoneJoin join)
    {
        if (join == null) return Strings.Get("tools.preview.new_zone");
        // A join that isn't a claim, or whose lot is gone, gets the generic name.
        if (!join.Target.IsClaim || !Mirror.Lots.TryGet(join.Target.Id, out var lot))
            return Strings.Get("tools.preview.join_zone");
        // Any sector kind other than farmhouse or lumber camp is named as a mine head.
        var site = Sites.KindOf(Sites.SectorOf(Mirror.Map, lot)) switch
        {
            SiteKind.Farmhouse => Tool.Farmhouse,
            SiteKind.LumberCamp => Tool.LumberCamp,
            _ => Tool.MineHead,
        };
        return Strings.Get("tools.preview.join_claim", ("site", Strings.Lower(Tools.Label(site))));
    }

    /// The cursor in tiles, fractions and all.
    Vector2 MouseTiles() => MouseLocal() / 32f;

    void StartGrab(Tile tile)
    {
        _grabAt = MouseTiles(); _grabFrom = Selection;
        // Edges are tested before the inside, so a press near an edge resizes rather than moves.
        // With no selection yet, a press draws a new one.
        _edges = Selection is { } s ? EdgesAt(s, _grabAt) : 0;
        if (_edges != 0) { _grab = Grab.Resize; return; }
        if (Selection is { } g && Inside(g, _grabAt)) { _grab = Grab.Move; return; }
        _grab = Grab.Draw;
        Selection = new Sim.Rect(tile.X, tile.Y, 1, 1);
        // A fresh selection sets the Flatten level to the height of the tile it started on.
        LandLevel = Tools.LevelOf(Mirror.Map, tile);
    }

    /// Esc mid-grab puts the selection back the way it was.
    void CancelGrab()
    {
        if (_grab != Grab.None) Selection = _grabFrom;
        _grab = Grab.None;
    }
    bool Round => _tool == Tool.LandCircle;

    /// <summary>
    /// A circle selection is always square, so half its width serves as the radius.
    /// </summary>
    bool Inside(Sim.Rect s, Vector2 p)
        => Round ? p.DistanceTo(Middle(s)) < s.W / 2f
                 : p.X >= s.X && p.X <= s.X + s.W && p.Y >= s.Y && p.Y <= s.Y + s.H;
    static Vector2 Middle(Sim.Rect s) => new(s.X + s.W / 2f, s.Y + s.H / 2f);

    int EdgesAt(Sim.Rect s, Vector2 p)
    {
        if (Round)
            return Math.Abs(p.DistanceTo(Middle(s)) - s.W / 2f) < EdgeReach ? Rim : 0;
        // The reach is capped at a quarter of the side, so a small selection still has an inside
        // to grab for Move. On a 1-wide selection dx is 0.25, not 0.35.
        var dx = Math.Min(EdgeReach, s.W / 4f);
        var dy = Math.Min(EdgeReach, s.H / 4f);
        // Anything beyond the reach band around the rectangle touches no edge.
        if (p.X < s.X - dx || p.X > s.X + s.W + dx
            || p.Y < s.Y - dy || p.Y > s.Y + s.H + dy) return 0;
        int by = 0;
        // These are bit flags, so a corner sets two of them and resizes both sides at once.
        if (Math.Abs(p.X - s.X) < dx) by |= West;
        if (Math.Abs(p.X - (s.X + s.W)) < dx) by |= East;
        if (Math.Abs(p.Y - s.Y) < dy) by |= North;
        if (Math.Abs(p.Y - (s.Y + s.H)) < dy) by |= South;
        return by;
    }

    void FollowGrab()
    {
        var cursor = ClampedMouseTile();
        var at = MouseTiles();
        switch (_grab)
        {
            case Grab.Draw:
                if (_start is { } a)
                    Selection = Round
                        ? Circle(a, Mathf.RoundToInt(at.DistanceTo(new Vector2(a.X + .5f, a.Y + .5f))))
                        : Sim.Rect.FromCorners(a, cursor);
                break;
            case Grab.Move when _grabFrom is { } f:
            {
                // A move shifts by whole tiles from where the grab began. The clamp keeps the
                // whole rectangle on the map.
                int dx = Mathf.RoundToInt(at.X - _grabAt.X), dy = Mathf.RoundToInt(at.Y - _grabAt.Y);
                Selection = f with
                {
                    X = Math.Clamp(f.X + dx, 0, Mirror.Width - f.W),
                    Y = Math.Clamp(f.Y + dy, 0, Mirror.Height - f.H),
                };
                break;
            }
            case Grab.Resize when _grabFrom is { } f && Round:
            {
                var m = new Tile(f.X + f.W / 2, f.Y + f.H / 2);
                Selection = Circle(m, Mathf.RoundToInt(at.DistanceTo(Middle(f)) - .5f));
                break;
            }
            case Grab.Resize when _grabFrom is { } f:
            {
                // e and s are the last tiles, inclusive. Each Min or Max below stops a dragged
                // edge from crossing the opposite one, so the result is at least one tile on a
                // side. With f = (2, 3, 4, 2), x = 2 and e = 5. Dragging West to cursor.X = 7
                // gives x = 5 and a width of 1.
                int x = f.X, y = f.Y, e = f.X + f.W - 1, s = f.Y + f.H - 1;
                if ((_edges & West) != 0)  x = Math.Min(cursor.X, e);
                if ((_edges & East) != 0)  e = Math.Max(cursor.X, x);
                if ((_edges & North) != 0) y = Math.Min(cursor.Y, s);
                if ((_edges & South) != 0) s = Math.Max(cursor.Y, y);
                Selection = new Sim.Rect(x, y, e - x + 1, s - y + 1);
                break;
            }
        }
    }

    // The square around a circle of this radius, the radius shrunk until the
    // square stays on the map.
    Sim.Rect Circle(Tile middle, int radius)
    {
        // The radius is limited to the distance to the nearest map edge. A middle at (2, 10) on a
        // 64×64 map with radius 5 clamps to 2 and gives the rect (0, 8, 5, 5).
        var r = Math.Clamp(radius, 0, Math.Min(Math.Min(middle.X, middle.Y),
            Math.Min(Mirror.Width - 1 - middle.X, Mirror.Height - 1 - middle.Y)));
        return new(middle.X - r, middle.Y - r, 2 * r + 1, 2 * r + 1);
    }

    void PreviewLand(Tile end)
    {
        var view = Map.ToolPreview;
        // Just the cursor's tile while there's nothing selected yet.
        var cursor = MouseLocal();
        // Square and circle with nothing selected show only the cursor's tile, with no text.
        if (_tool != Tool.LandTile && Selection == null) { view.Show(new[] { (end, TileCheck.Ok) }, null, true, cursor); return; }
        var rect = Selection ?? new Sim.Rect(end.X, end.Y, 1, 1);
        var check = Tools.Check(LandCommand(rect), Mirror);
        var what = LandOp == Sim.LandOp.Flatten ? Strings.Get("tools.preview.flatten_to", ("level", LandLevel))
                 : Strings.Get(Tools.LandOps.First(o => o.Op == LandOp).NameKey);
        var why = check.Verdict.Rejected switch
        {
            RejectReason.Blocked => Tools.WhyBlocked((TerraformCmd)check.Command, Mirror),
            { } r => Tools.Describe(r),
            _    => Tools.Money(check.Verdict.Cost),
        };
        // A selection already let go keeps its label at its own middle.
        if (Selection != null && _grab == Grab.None) cursor = Middle(rect) * 32f;
        view.Show(check.Tiles, what + "  " + why, check.Verdict.Ok, cursor);
    }

    void UpdateGrid()
    {
        bool over = GetViewport().GuiGetHoveredControl() != null;
        // No grid with no tool or a picking tool, nor off the map or under a
        // panel while nothing's being drawn.
        if (_tool is Tool.None or Tool.Inspect or Tool.ShowRoute || _start == null && (over || MouseTile() == null)) { Map.Grid.Hide(); return; }
        Map.Grid.ShowAt(MouseLocal());
    }

    void UpdatePreview()
    {
        Map.BorderSpots.Show(NearBorder() ? Mirror.Map : null, Mirror.Tuning);
        Map.SiteFronts.Show(_tool is Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead ? Mirror : null);
        var view = Map.ToolPreview;
        var onUI = GetViewport().GuiGetHoveredControl() != null;// no glyph past the panel or the keys
        // The land preview shows while a square or circle selection exists, while dragging, or
        // while the cursor is on the map and not over a panel.
        if (Tools.IsLandTool(_tool) && (Selection != null && _tool != Tool.LandTile || _start != null || (!onUI && MouseTile() != null)))
        {
            PreviewLand(ClampedMouseTile());
            return;
        }
        // A pinned tile takes the preview over, showing its whole lot if it has one.
        if (_tool == Tool.Inspect && InspectPinned is { } pin && Mirror.InBounds(pin.X, pin.Y))
        {
            var lot = Mirror.LotAt(Mirror.Index(pin.X, pin.Y));
            IEnumerable<Tile> spots = lot != null ? lot.Tiles() : new[] { pin };
            view.Show(spots.Select(t => (t, TileCheck.Ok)).ToList(), null, true, MouseLocal());
            return;
        }
        if (_tool == Tool.None || (_start == null && (onUI || MouseTile() == null)))
        {
            view.Clear();
            return;
        }
        var at = MouseLocal();
        var end = ClampedMouseTile();
        if (_tool is Tool.Inspect or Tool.ShowRoute)
        {
            var lot = Mirror.LotAt(Mirror.Index(end.X, end.Y));
            IEnumerable<Tile> spots = lot is { } spot ? spot.Tiles() : new[] { end };
            view.Show(spots.Select(t => (t, TileCheck.Ok)).ToList(), null, true, at);
            return;
        }
        if (_tool == Tool.Trees)
        {
            PreviewTrees(at, end);
            return;
        }
        // The preview builds the very command a release would commit, so the two can't differ.
        var command = Build(_start ?? end);
        if (command == null)
            { view.Clear(); return; }
        var check = Tools.Check(command, Mirror);
        var what = CostOf(check.Verdict.Cost);
        if (check.Verdict.Ok)
        {
            // The fee split into what's built, the bridge's share and the
            // earthworks' share, each named after the rest.
            long earthworks = check.Graded != null && check.Land is { } plan ? plan.Levels * Mirror.Tuning.TerraformCost : 0L;
            long bridge = Tools.BridgeCost(command, Mirror);
            if (earthworks > 0 || bridge > 0)
            {
                what = Tools.Money(check.Verdict.Cost - earthworks - bridge);
                if (bridge > 0) what += " " + Strings.Get("tools.preview.bridge", ("cost", Tools.Money(bridge)));
                if (earthworks > 0) what += " " + Strings.Get("tools.preview.earthworks", ("cost", Tools.Money(earthworks)));
            }
        }
        // Placing names what's being placed.
        if (command is PlaceCmd or PlaceSiteCmd) what = Current.Name + "  " + what;
        // A zone that is too small replaces the whole text, cost included.
        if (check.TooSmall) what = Strings.Get("tools.reject.zone_too_small");
        else if (check.Verdict.Rejected is { } reject) what += "  " + Tools.Describe(reject, command, Mirror);
        else if (Tools.WayOutNote(command, Mirror) is { } stranded) what += "  " + stranded;
        if (Tools.Zones(_tool))
        {
            var choices = ZoneChoices(_start ?? end);
            var choice = CurrentZoneChoice(choices);
            // The choice number shown starts at 1.
            what += "  " + Tools.Describe(choice.Aim) + "  " + Strings.Get("tools.preview.choice", ("n", choices.FindIndex(c => Same(c, choice)) + 1), ("count", choices.Count));
            if (check.Dead > 0)
                what += "  " + Strings.Get("tools.preview.cant_grow", ("count", check.Dead));
        }
        // Only tools that rotate pass a facing to the preview.
        Facing? facing = !Tools.Rotates(_tool) ? null
            : command is PlaceCmd p ? p.Facing : command is PlaceSiteCmd ps ? ps.Facing : null;
        if (_tool == Tool.SiteZone)
        {
            var joins = JoinChoices(_start ?? end);
            var pick = CurrentJoin(joins);
            what += "  " + JoinName(pick.Join);
            if (joins.Count > 1) what += "  " + Strings.Get("tools.preview.choice", ("n", joins.IndexOf(pick) + 1), ("count", joins.Count));
        }
        SiteReach siteReach = null;
        if (command is PlaceSiteCmd site
            && Tools.Reach(Mirror.Map, site.Kind, site.X, site.Y, Mirror.Tuning) is { } reach)
        {
            siteReach = reach;
            what += "  " + Strings.Plural("tools.preview.tiles_to_claim", reach.Claim.Count, ("count", reach.Claim.Count));
        }
        view.Show(check.Tiles, what, check.Verdict.Ok, at, facing, check.Arrows, siteReach, check.Outline, check.Graded,
                  GhostOf(command, !check.Verdict.Ok), command, _tool == Tool.Housing ? Density : default(Density),
                  _tool == Tool.SiteZone ? Zone.Site : Tools.ZoneOf(_tool));
    }

    Ghost GhostOf(Command command, bool blocked)
    {
        if (command is PlaceCmd { Kind: var kind } p && Mirror.Tuning.SpecFor(kind) is { } spec)
        {
            var (w, h) = Stations.Size(spec, p.Facing);
            // A ghost is made only when the whole footprint is on the map. Otherwise it is null.
            return OnMap(p.X, p.Y, w, h) ? new(new Building(0, kind, p.X, p.Y, w, h, p.Facing, p.Look), null, 0, blocked) : null;
        }
        if (command is PlaceSiteCmd site)
        {
            int side = Mirror.Tuning.SiteSize;
            return OnMap(site.X, site.Y, side, side) ? new(null, new Sim.Lot(0, Zone.Site, site.X, site.Y, side, side, site.Facing, 0), site.Kind, blocked) : null;
        }
        return null;
    }

    /// <summary>
    /// Checking the two opposite corners covers every tile in between.
    /// </summary>
    bool OnMap(int x, int y, int w, int h) => Mirror.InBounds(x, y) && Mirror.InBounds(x + w - 1, y + h - 1);

    /// Whether the cursor is near the map's border while a road or rail is
    /// being drawn; nothing past the panel or off the map.
    bool NearBorder()
    {
        if (_tool is not (Tool.Road or Tool.Rail) || Mirror.Map.Border is not { } border) return false;
        if (_start == null && (GetViewport().GuiGetHoveredControl() != null || MouseTile() == null)) return false;
        var tile = ClampedMouseTile();
        // The ring is the border band plus BorderReach tiles. With a band of 3 the ring is 11, so
        // on a 128-wide map x < 11 or x ≥ 117 counts as near.
        var ring = border.Band + BorderReach;
        return tile.X < ring || tile.Y < ring || tile.X >= Mirror.Width - ring || tile.Y >= Mirror.Height - ring;
    }

    /// What the zone tool can stitch into: each existing zone the drag reaches,
    /// then a fresh zone last.
    List<JoinPick> JoinChoices(Tile start)
    {
        var r = Rect.FromCorners(start, ClampedMouseTile());
        var choices = SiteZones.Choices(Mirror.Map, r, start, Mirror.Tuning).Select(j => new JoinPick(j)).ToList();
        // A fresh zone is always offered last, so the list is never empty and choices[0] in
        // CurrentJoin always exists.
        choices.Add(new JoinPick(null));
        return choices;
    }
}
