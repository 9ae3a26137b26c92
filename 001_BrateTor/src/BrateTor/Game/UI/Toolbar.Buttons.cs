/*
 * Builds the launch card of instant-action buttons, routes keyboard input, and defines KeyButton,
 * the widget behind every tool key. MakeLaunchButtons creates the card row by row and keeps its
 * General buttons in fields so Refresh can sync their pressed look. PlaceAboveLaunch and
 * AboveLaunch place other parts against the card's current position, so they rely on Arrange
 * having placed the card first. _UnhandledInput checks its cases in a fixed order and marks the
 * event handled only when one of them takes it. KeyButton remembers what it last showed, so
 * repeated syncs skip reloading the same texture.
 */
using System;
using System.Linq;
using Godot;

namespace BrateTor.Game.UI;

/// <summary>
/// The toolbar's own buttons: the key buttons, the instant actions on the launch card, the input handling, and the spacing the keys live on.
/// </summary>
public partial class Toolbar
{
    /// <summary>
    /// The space between neighbouring keys; with KeySize 56 the pitch below comes to 60.
    /// </summary>
    private const int KeyGap = 4;
    /// <summary>The distance between the keys.</summary>
    private const int Pitch = KeySize + KeyGap;
    /// <summary>
    /// The space kept between the toolbar's parts and the screen edges; AboveLaunch and
    /// RoomAboveLaunch also keep it above the launch card.
    /// </summary>
    private const int Margin = 8;
    /// <summary>The gap between the hotbar and a panel opened above it.</summary>
    private const int RowGap = 6;
    /// <summary>The width of the tab joining a key to its open column.</summary>
    private const int RowBreak = 15;
    /// <summary>The extra room that sets bulldoze and dezone off from the other keys.</summary>
    private const int BulldozeGap = 12;
    /// <summary>How far right of the key column an open column starts.</summary>
    private const int TabGap = 14;
    /// <summary>A column frame's padding off its keys.</summary>
    private const int ColumnPad = 4;
    /// <summary>
    /// Launch card sizes: a plain General button is GeneralWidth by GeneralHeight, and the strong
    /// build button and the mail key beside it are BuildHeight tall.
    /// </summary>
    private const int GeneralWidth = 92;
    private const int GeneralHeight = 28;
    private const int BuildHeight = 50;
    private const int CardGap = 4;
    /// <summary>
    /// The side in pixels of a key's vector icon when the key has no picture.
    /// </summary>
    private const int IconSize = 28;
    /// <summary>
    /// The side of a group badge on a key at KeySize; larger keys scale it by BadgeShare, which
    /// with these values is 36/56, about 0.64.
    /// </summary>
    private const int BadgeSize = 36;
    /// <summary>A badge's share of a key.</summary>
    private const float BadgeShare = BadgeSize / (float)KeySize;

    /// <summary>The badge colours of the fixed keys.</summary>
    private const string HousingBadge = "2fa443";
    private const string RetailBadge = "2f6fd6";
    private const string OfficeBadge = "8e5bd6";
    private const string ResourcesBadge = "d97340";
    private const string ManufacturingBadge = "c99a12";
    private const string LandscapingBadge = "6f8f3a";

    /// <summary>The margin a key keeps round its picture.</summary>
    private const int PictureInset = 3;
    /// <summary>
    /// The width of the set tab at the left of each hotbar row; the row's slots start this plus
    /// KeyGap to its right.
    /// </summary>
    private const int SetTabWidth = 24;
    /// <summary>
    /// Sizes used by the set picker's rows: each slot's icon, and the set number's label.
    /// </summary>
    private const int PickerIcon = 22;
    private const int PickerNumber = 16;
    private const int KeyCapFont = 12;

    /// <summary>
    /// The three parts Arrange places on every refresh; AboveLaunch reads _launch's position, so it
    /// is only meaningful after a layout pass.
    /// </summary>
    private Control _launch;
    private Control _column;
    private Control _hotbar;

    /// <summary>
    /// Kept so Refresh can sync each button's pressed look to the tool or panel it opens.
    /// </summary>
    private General _buildKey, _inspectKey, _routeKey, _reportsKey, _overlaysKey;
    private MailButton _mailKey;

    /// <summary>
    /// Sets position and size by hand, because the parent is a plain Control that does no layout of
    /// its own and so keeps whatever is set here.
    /// </summary>
    private static void Place(Control parent, KeyButton key, int x, int y)
    {
        key.Button.Position = new Vector2(x, y);
        key.Button.CustomMinimumSize = new Vector2(KeySize, KeySize);
        key.Button.Size = new Vector2(KeySize, KeySize);
        parent.AddChild(key.Button);
    }

    /// <summary>The launch card: inspect and routes, build and mail, overlays and reports, graphs and the menu.</summary>
    public Control MakeLaunchButtons()
    {
        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", CardGap);
        panel.AddChild(column);
        var c = Controller;
        var looks = CardRow(column);
        _inspectKey = AddGeneral(looks, new General(Tools.KeyOf("tool_inspect"), ToolIcons.Of(Tool.Inspect), Strings.Get("tools.key.inspect"), Tools.Label(Tool.Inspect)), () => c.SetTool(Tool.Inspect));
        _routeKey = AddGeneral(looks, new General(Tools.KeyOf("tool_route"), ToolIcons.Of(Tool.ShowRoute), Strings.Get("tools.key.routes"), Tools.Label(Tool.ShowRoute)), () => c.SetTool(Tool.ShowRoute));
        var building = CardRow(column);
        // The build button is the only strong one: a larger icon, a taller button and a semi-bold,
        // larger font.
        _buildKey = AddGeneral(building, new General(Tools.KeyOf("open_build"), "M14.7 6.3a1 1 0 0 0 0 1.4l1.6 1.6a1 1 0 0 0 1.4 0l3.77-3.77a6 6 0 0 1-7.94 7.94l-6.91 6.91a2.12 2.12 0 0 1-3-3l6.91-6.91a6 6 0 0 1 7.94-7.94l-3.76 3.76z", Strings.Get("tools.key.build"), Strings.Get("tools.key.build.tip"), true, true), ToggleBuild);
        // The mail key is given BuildHeight so it lines up with the build button in the same row.
        _mailKey = new MailButton(Tools.KeyOf("open_mail"), BuildHeight);
        _mailKey.Pressed += () => ToggleMail();
        building.AddChild(_mailKey);
        var panels = CardRow(column);
        _overlaysKey = AddGeneral(panels, new General(Tools.KeyOf("open_overlays"), "M12 4l9 5l-9 5l-9-5zM3 14l9 5l9-5", Strings.Get("tools.key.overlays"), Strings.Get("tools.key.overlays.tip")), () => ToggleOverlays());
        _reportsKey = AddGeneral(panels, new General(Tools.KeyOf("open_reports"), "M9 4H5v17h14V4h-4M9 3h6v3H9zM8 11h8M8 14h8M8 17h5", Strings.Get("tools.key.reports"), Strings.Get("tools.key.reports.tip")), () => ToggleReports());
        var rest = CardRow(column);
        AddGeneral(rest, new General("", "M4 4v16h16M7 15l4-4l3 3l6-7", Strings.Get("tools.key.graphs"), Strings.Get("tools.key.graphs.tip"), false), () => { }).Button.Disabled = true;
        // The menu's key cap is a fixed string rather than one looked up from an input action.
        AddGeneral(rest, new General(Strings.Get("tools.key.menu.keycap"), "M4 7h16M4 12h16M4 17h16", Strings.Get("tools.key.menu"), Strings.Get("tools.key.menu"), false), () => OpenMenu());
        _launch = panel;
        return panel;
    }

    private static HBoxContainer CardRow(Control column)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", CardGap);
        column.AddChild(row);
        return row;
    }

    /// <summary>
    /// Wires the press, adds the button and returns the wrapper, so a caller can keep it for
    /// syncing or reach its Button directly.
    /// </summary>
    private static General AddGeneral(Control column, General general, Action press)
    {
        general.Button.Pressed += press;
        column.AddChild(general.Button);
        return general;
    }

    /// <summary>Sizes a part to its content and puts it above the launch card.</summary>
    public void PlaceAboveLaunch(Control part)
    {
        // Fit runs first because AboveLaunch needs the part's final size.
        Fit(part);
        part.Position = AboveLaunch(part.Size);
    }

    /// <summary>Where a part of <paramref name="size"/> stands above the launch card, kept on screen.</summary>
    public Vector2 AboveLaunch(Vector2 size)
    {
        // The left edge follows the card but is pulled left to stay Margin off the right screen
        // edge, then held at least Margin from the left; the bottom sits Margin above the card.
        // Example: screen 1280 wide, card at x 1100, part 300 wide gives min(1100, 1280 - 8 - 300
        // = 972), so x is 972.
        var x = Math.Min(_launch.Position.X, Size.X - Margin - size.X);
        return new Vector2(Math.Max(Margin, x), _launch.Position.Y - Margin - size.Y);
    }

    private void ToggleBuild()
    {
        // Opens unless the panel is already showing for picking; a panel showing in assign mode
        // counts as closed, so the press reopens it for picking. ClosePanels runs either way, so
        // the set picker closes too.
        var open = !Build.Visible || Build.Assigning;
        ClosePanels();
        if (open) Build.OpenToPick();
    }

    /// <summary>An instant action's button: icon, text, and its shortcut on the right.</summary>
    private sealed class General
    {
        public readonly Button Button;
        private readonly Label _key;

        /// <summary>
        /// toggle false makes a plain push button; strong enlarges the icon, height, font and
        /// spacing.
        /// </summary>
        public General(string key, string icon, string text, string tooltip, bool toggle = true, bool strong = false)
        {
            var button = new Button { Text = text, Icon = ToolIcons.Texture(icon, strong ? 22 : 16), Alignment = HorizontalAlignment.Left };
            button.ToggleMode = toggle;
            button.FocusMode = FocusModeEnum.None;
            // An empty key leaves the tooltip without a shortcut appended.
            button.TooltipText = key == "" ? tooltip : Toolbar.WithKey(tooltip, key);
            button.CustomMinimumSize = new Vector2(GeneralWidth, strong ? BuildHeight : GeneralHeight);
            button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            Button = button;
            Button.AddThemeFontSizeOverride("font_size", strong ? 17 : 13);
            if (strong) Button.AddThemeFontOverride("font", Palette.LoadFont("SemiBold"));
            Button.AddThemeConstantOverride("h_separation", strong ? 8 : 6);

            // The shortcut label hangs inside the button's right edge, 28 px wide and ending 6 or
            // 8 px from the edge; SmallLabel makes it ignore the mouse, so clicks still reach the
            // button.
            _key = SmallLabel(strong ? 12 : 11, Palette.Muted);
            _key.Text = key;
            _key.SetAnchorsAndOffsetsPreset(LayoutPreset.RightWide);
            _key.OffsetLeft = -28;
            _key.OffsetRight = strong ? -8 : -6;
            _key.HorizontalAlignment = HorizontalAlignment.Right;
            _key.VerticalAlignment = VerticalAlignment.Center;
            Button.AddChild(_key);
        }

        /// <summary>
        /// Sets the pressed look without emitting Pressed, so syncing never toggles a panel; the
        /// shortcut label turns to the selected text colour while on.
        /// </summary>
        public void Sync(bool on)
        {
            Button.SetPressedNoSignal(on);
            Palette.Paint(_key, on ? Palette.SelectedText : Palette.Muted);
        }
    }

    /// <summary>The room left above the launch card.</summary>
    public float RoomAboveLaunch => _launch.Position.Y - Margin * 2;

    /// <summary>A left click that lands on no control closes the panels.</summary>
    public override void _Input(InputEvent e)
    {
        // _Input sees the click before the GUI does and does not consume it, so a click on the map
        // closes the panels and still reaches the map; no hovered control means it landed on no
        // control.
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } && GetViewport().GuiGetHoveredControl() == null) ClosePanels();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh presses count: releases and key repeats are ignored, so holding a key does
        // not toggle a panel over and over.
        if (!e.IsPressed() || e.IsEcho()) return;
        // Cancel is only taken while the build panel or the set picker is open; otherwise it drops
        // through every branch and, matching nothing, returns unhandled for other nodes to use.
        if (e.IsActionPressed("cancel") && (Build.Visible || _setPicker.Visible)) ClosePanels();
        else if (SetKey(e) is { } setKey) ShowSet(setKey.Row, setKey.Set);
        else if (e.IsActionPressed("open_build")) ToggleBuild();
        else if (e.IsActionPressed("open_reports")) ToggleReports();
        else if (e.IsActionPressed("open_overlays")) ToggleOverlays();
        else if (e.IsActionPressed("open_mail")) ToggleMail();
        else if (e.IsActionPressed("tool_inspect")) Controller.SetTool(Tool.Inspect);
        else if (e.IsActionPressed("tool_route")) Controller.SetTool(Tool.ShowRoute);
        else if (e.IsActionPressed("next_option")) StepOption(e is InputEventWithModifiers { ShiftPressed: true } ? -1 : 1);
        else
        {
            // A fixed key's shortcut goes through Press, just like a click, so it also puts the
            // tool down when the key already holds it.
            var fix = _fixed.FirstOrDefault(f => e.IsActionPressed(f.Action));
            if (fix != null) fix.Press();
            else
            {
                // Hotbar.Actions is indexed by slot, so the matching action's index is the slot
                // number; with no match the event stays unhandled.
                var slot = Array.FindIndex(Hotbar.Actions, a => e.IsActionPressed(a));
                if (slot < 0) return;
                PressSlot(slot);
            }
        }
        // Reached only when one of the branches above took the event.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Closes the build panel and the set picker only; reports, overlays and mail are toggled
    /// through their own actions.
    /// </summary>
    private void ClosePanels()
    {
        Build.Close();
        _setPicker.Visible = false;
    }

    /// <summary>A set shortcut: shift or ctrl (not both) with a number key picks that set for the top or bottom row.</summary>
    private static (int Row, int Set)? SetKey(InputEvent e)
    {
        // Exactly one of shift and ctrl must be down, since equal states mean neither or both; alt
        // or meta rules the shortcut out.
        if (e is not InputEventKey key || key.AltPressed || key.MetaPressed || key.ShiftPressed == key.CtrlPressed) return null;
        // The physical keycode keeps the digit row working on any layout: keys 1 to 9 map to sets
        // 0 to 8 and key 0 to set 9, matching SetNumber. Example: ctrl+3 gives (1, 2), the bottom
        // row's third set.
        var set = key.PhysicalKeycode switch
        {
            >= Key.Key1 and <= Key.Key9 => (int)(key.PhysicalKeycode - Key.Key1),
            Key.Key0 => 9,
            _ => -1,
        };
        if (set < 0) return null;
        return (key.ShiftPressed ? 0 : 1, set);
    }

    private static string WithKey(string tooltip, string key) => Strings.Get("tools.with_key", ("tip", tooltip), ("key", key));

    /// <summary>
    /// The label ignores the mouse, so it never blocks a press on the button beneath it.
    /// </summary>
    private static Label SmallLabel(int size, Color color)
    {
        var label = new Label { MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>A tool key: its picture or icon, its shortcut on a key cap, and a zone band along the bottom.</summary>
    private sealed class KeyButton
    {
        public readonly ToolTipButton Button;
        private readonly TextureRect _icon;
        private readonly Label _key;
        private readonly ColorRect _band;
        /// <summary>
        /// _shown is the last icon string or picture shown, so Show can skip a repeat; _picture
        /// tells which of the two it was.
        /// </summary>
        private object _shown;
        private bool _picture;
        private bool _pendingShown;
        /// <summary>
        /// One pending style box serves both normal and hover; Sync recolours it on every call,
        /// which makes the frame pulse.
        /// </summary>
        private readonly StyleBoxFlat _pendingBox = Palette.Box(Palette.Raised, Palette.Pending, 4);

        public KeyButton(string action, string icon, string tooltip)
        {
            Button = new ToolTipButton { ToggleMode = true, FocusMode = FocusModeEnum.None, TooltipText = tooltip };
            _icon = new TextureRect { StretchMode = TextureRect.StretchModeEnum.KeepCentered, MouseFilter = MouseFilterEnum.Ignore };
            _icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            Button.AddChild(_icon);
            // Show runs before _key exists; it touches only the button and the icon.
            Show(icon, tooltip);
            _key = SmallLabel(KeyCapFont, Colors.White);
            _key.AddThemeFontOverride("font", Palette.LoadFont("SemiBold"));
            var cap = new StyleBoxFlat { BgColor = KeyCap, ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 0, ContentMarginBottom = 0 };
            cap.SetCornerRadiusAll(3);
            _key.AddThemeStyleboxOverride("normal", cap);
            _key.Position = new Vector2(PictureInset, PictureInset);
            // A null action gives an empty cap, which Label hides; variation and column keys are
            // built with null.
            Label(action == null ? "" : Tools.KeyOf(action));
            Button.AddChild(_key);
            // A strip 2 px tall, sitting 2 px above the bottom and 6 px in from each side, hidden
            // until Sync is given a colour.
            _band = new ColorRect { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
            _band.SetAnchorsPreset(LayoutPreset.BottomWide);
            _band.OffsetLeft = 6;
            _band.OffsetRight = -6;
            _band.OffsetTop = -4;
            _band.OffsetBottom = -2;
            Button.AddChild(_band);
        }

        public Texture2D Picture => _icon.Texture;

        public bool ShowsPicture => _picture;

        /// <summary>
        /// An empty text hides the cap, so keys without a shortcut show no blank cap.
        /// </summary>
        public void Label(string text)
        {
            _key.Text = text;
            _key.Visible = text != "";
        }

        /// <summary>
        /// Colours the key's frame in both normal and hover states; BuildColumn uses it on bulldoze
        /// and dezone.
        /// </summary>
        public void Outline(Color color)
        {
            Button.AddThemeStyleboxOverride("normal", Palette.Box(Palette.Raised, color, 4));
            Button.AddThemeStyleboxOverride("hover", Palette.Box(Palette.Hover, color, 4));
        }

        /// <summary>
        /// The tooltip and the custom tip are reset on every call, but the texture only reloads
        /// when the icon string differs from the one shown; a null icon clears it, as for an empty
        /// slot.
        /// </summary>
        public void Show(string icon, string tooltip)
        {
            Button.TooltipText = tooltip;
            Button.Tip = null;
            if (object.Equals(icon, _shown)) return;
            _shown = icon;
            _picture = false;
            _icon.Texture = icon == null ? null : ToolIcons.Texture(icon, IconSize);
        }

        /// <summary>A tool's picture, its badge for a group slot (setting -1), or its icon where it has no picture.</summary>
        public void Show(Tool tool, string tooltip, int setting = 0)
        {
            // Setting -1 marks a group slot, whose badge is scaled to the key. Example: a side of
            // 70 gives round(70 × 36 / 56) = 45.
            if (setting == -1 && ToolIcons.Badge(tool, (int)MathF.Round(Side * BadgeShare)) is { } badge)
            {
                Show(badge, tooltip);
                return;
            }
            // When PictureSoon returns null, the key falls back to the tool's vector icon.
            var picture = ToolIcons.PictureSoon(tool, setting, PictureSide);
            if (picture == null) Show(ToolIcons.Of(tool), tooltip);
            else Show(picture, tooltip);
        }

        /// <summary>
        /// Never below KeySize, even before any layout has set a larger minimum size.
        /// </summary>
        private int Side => (int)Math.Max(Button.CustomMinimumSize.X, KeySize);

        /// <summary>
        /// The picture fills the key less PictureInset on each side; a 56 px key gives 50.
        /// </summary>
        public int PictureSide => Side - 2 * PictureInset;

        public void Show(ImageTexture picture, string tooltip)
        {
            Button.TooltipText = tooltip;
            Button.Tip = null;
            // A reference comparison: the same texture object skips the reassignment.
            if (picture == _shown) return;
            _shown = picture;
            _picture = true;
            _icon.Texture = picture;
        }

        /// <summary>Pressed state, a pulsing pending frame, greyed art when disabled, and the band.</summary>
        public void Sync(bool on, bool pending = false, Color? band = null)
        {
            // Sets the pressed look without emitting Pressed.
            Button.SetPressedNoSignal(on);
            // The style overrides change only when pending flips, not on every call.
            if (pending != _pendingShown)
            {
                _pendingShown = pending;
                if (pending)
                {
                    Button.AddThemeStyleboxOverride("normal", _pendingBox);
                    Button.AddThemeStyleboxOverride("hover", _pendingBox);
                }
                else
                {
                    Button.RemoveThemeStyleboxOverride("normal");
                    Button.RemoveThemeStyleboxOverride("hover");
                }
            }
            if (pending)
            {
                // One pulse every 1.6 s; the cosine makes pulse run from 0 to 1 and back, so the
                // background moves between 15% and 60% of the way toward the pending colour.
                var phase = Time.GetTicksMsec() / 1000d / 1.6;
                var pulse = 0.5f - 0.5f * Mathf.Cos((float)(phase * Mathf.Tau));
                _pendingBox.BgColor = Palette.Raised.Lerp(Palette.Pending, 0.15f + 0.45f * pulse);
            }
            // Only a disabled picture gets the greyscale shader; vector icons are dimmed through
            // their modulate instead.
            _icon.Material = _picture && Button.Disabled ? Grayscale : null;
            // Pictures keep their own colours, dimmed when disabled; icons are tinted by state,
            // checking on first, then pending, then disabled, then plain.
            _icon.Modulate = _picture ? Button.Disabled ? ToolIcons.PictureDimmed : Colors.White : on ? Palette.SelectedText : pending ? Palette.Pending : Button.Disabled ? Palette.Line : Palette.Text;
            _band.Visible = band.HasValue;
            if (band is { } color) _band.Color = color;
        }
    }
}
