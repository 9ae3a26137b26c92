using Godot;

namespace BrateTor.Game.UI;

// A cover over whatever's on screen until its picture is ready, so a cut never shows half a scene.
public partial class LoadingCover : Control
{
    private static readonly Color Middle = new("2f3439");
    private static readonly Color Mid = new("23272b");
    private static readonly Color Edge = new("1c1f22");

    // How the notice fades in over a held screen.
    private const double NoticeFade = 0.4;
    // Sizes as shares of the screen's height. The globe matches LoginMenu's lone glyph, so the wait
    // reads as a step within that screen.
    private const float GlobeShare = 0.09f;
    private const float TextShare = 0.04f;
    private const float LineShare = 0.03f;
    private const float GapShare = 0.022f;
    private const float WordmarkShare = 0.034f;
    private const float RuleGapShare = 0.014f;
    private const float HeaderInsetX = 0.04f;
    private const float HeaderInsetY = 0.05f;

    private readonly Control _notice;
    private readonly Control _header;
    private readonly Label _wordmark;
    private readonly ColorRect _rule;
    private readonly VBoxContainer _column;
    private readonly SpinningGlobe _globe;
    private readonly Label _text;
    private readonly LoadingLine _line;
    private readonly Font _wordmarkFont = Palette.WordmarkFont();
    private readonly Font _textFont = Palette.MenuButtonFont();
    private Tween _fade;

    public LoadingCover()
    {
        // Ignore lets clicks pass through the cover to whatever sits beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        // LoginMenu's spacing and title font, so this reads as the same screen continuing.
        Theme = Menu.BuildTheme();

        // Radial from the centre to a corner: Middle at the centre, Mid at 60% of the way, Edge in
        // the corners.
        var gradient = new Gradient { Offsets = [0f, 0.6f, 1f], Colors = [Middle, Mid, Edge] };
        // The small texture is stretched over the full rect. IgnoreSize keeps its 256 pixels from
        // setting the cover's minimum size.
        var backing = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = gradient,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(1f, 1f),
                Width = 256,
                Height = 256
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        backing.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backing);

        // At full alpha from the start: the screen's work is already going when the cover asks, and
        // beginning invisible could fade a black screen in — the flash this exists to hide.
        var skyline = new LoadingSkyline { MouseFilter = MouseFilterEnum.Ignore };
        skyline.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(skyline);

        // Starts transparent. ShowNotice raises the alpha to 1.
        _notice = new Control { MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0f) };
        _notice.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_notice);

        // Over the header inset, for LoginMenu's title parity.
        _header = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _notice.AddChild(_header);

        _wordmark = new Label { Text = Strings.Get("screens.title.wordmark"), Uppercase = true };
        _wordmark.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.72f));
        _header.AddChild(_wordmark);

        _rule = new ColorRect { Color = new Color(1f, 1f, 1f, 0.28f), MouseFilter = MouseFilterEnum.Ignore };
        _header.AddChild(_rule);

        _column = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        _column.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _notice.AddChild(_column);

        _globe = new SpinningGlobe { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        _column.AddChild(_globe);

        _text = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _text.AddThemeColorOverride("font_color", new Color("f2f2f2"));
        _column.AddChild(_text);

        _line = new LoadingLine { HorizontalAlignment = HorizontalAlignment.Center };
        _line.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.82f));
        _column.AddChild(_line);
    }

    public string Text { get => _text.Text; set => _text.Text = value; }

    // Whether the notice has been shown over the backdrop.
    public bool NoticeShown { get; private set; }

    // The notice reads forward of the backdrop and the skyline: the brand, the spinner and the text.
    // Without a fade it shows at once, cutting short a fade already under way.
    public void ShowNotice(bool fade = true)
    {
        // This returns when the notice is already shown and either a fade is asked for or none is
        // running. A call without a fade during a fade falls through and snaps the notice to full.
        if (NoticeShown && (fade || _fade is null))
        {
            return;
        }
        NoticeShown = true;
        // The old tween is killed so it can't keep writing alpha after the snap.
        _fade?.Kill();
        _fade = null;
        if (!fade)
        {
            _notice.Modulate = Colors.White;
            return;
        }
        _fade = CreateTween();
        _fade.TweenProperty(_notice, "modulate:a", 1f, NoticeFade);
        // Clearing the tween when it ends lets a later ShowNotice(false) return early.
        _fade.TweenCallback(Callable.From(() => _fade = null));
    }

    public override void _Notification(int what)
    {
        if (what == (int)NotificationResized)
        {
            Layout();
        }
    }

    private void Layout()
    {
        float height = Size.Y;
        float width = Size.X;
        // Before the first resize the height is zero, which would give zero font sizes.
        if (height <= 0)
        {
            return;
        }
        // Same growth as LoginMenu's title, plus its line under it, so the two screens' titles
        // line up.
        int wordmarkSize = Mathf.RoundToInt(height * WordmarkShare);
        // Letter spacing is 18% of the size. At a height of 720 the size is round(24.48) = 24 and
        // the spacing 4.32.
        _wordmark.AddThemeFontOverride("font", Menu.Spaced(_wordmarkFont, wordmarkSize * 0.18f));
        _wordmark.AddThemeFontSizeOverride("font_size", wordmarkSize);
        // The header is one wordmark line tall.
        float cap = _wordmarkFont.GetHeight(wordmarkSize);
        _header.Position = new Vector2(width * HeaderInsetX, height * HeaderInsetY);
        // The insets apply on both sides, so the header spans 92% of the width.
        _header.Size = new Vector2(width * (1f - HeaderInsetX * 2f), cap);
        _wordmark.Position = Vector2.Zero;
        // At 720 the rule sits 10.08 below the wordmark.
        _rule.Position = new Vector2(0f, cap + height * RuleGapShare);
        // One pixel per 720 of height, never less than 1. At 1080 that is round(1.5) = 2.
        _rule.Size = new Vector2(_header.Size.X, Mathf.Max(1f, Mathf.Round(height / 720f)));

        // At a height of 720 the globe is round(64.8) = 65 square.
        float globeSize = Mathf.Round(height * GlobeShare);
        _globe.CustomMinimumSize = new Vector2(globeSize, globeSize);
        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(height * GapShare));

        // At 720 this is round(28.8) = 29, with 8% letter spacing.
        int textSize = Mathf.RoundToInt(height * TextShare);
        _text.AddThemeFontOverride("font", Menu.Spaced(_textFont, textSize * 0.08f));
        _text.AddThemeFontSizeOverride("font_size", textSize);
        // At 720 this is round(21.6) = 22. The line keeps the theme's font.
        _line.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(height * LineShare));
    }
}
