namespace BrateTor.Game.UI;

using Godot;

// The Mail tool: a toggle button with its key in the corner and the unread count
// as a badge. While mail waits unread and the mail is closed, the button's
// background pulses.
public partial class MailButton : Button {
	const int Width = 44, Badge = 18;
	// how often the badge breathes while a letter waits.
	internal const double PulseSeconds = 1.6;
	readonly PanelContainer _badge;
	readonly Label _count, _key;
	bool _lighted;                       // the pulse has the normal/hover overrides

	readonly StyleBoxFlat _lit = Palette.Box(Palette.Raised, radius: 4);

	public MailButton(string key, int height) {
		Icon = ToolIcons.Texture("M3 6h18v12H3zM3 6l9 7l9-7", 22);
		IconAlignment = HorizontalAlignment.Center;
		ToggleMode = true;
		FocusMode = FocusModeEnum.None;
		TooltipText = Strings.Get("tools.with_key", ("tip", Strings.Get("tools.key.mail.tip")), ("key", key));
		CustomMinimumSize = new Vector2(Width, height);
		_key = new Label { Text = key, MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(4, 1) };
		_key.AddThemeFontSizeOverride("font_size", 11);
		AddChild(_key);

		var pill = Palette.Box(Palette.Alarm, radius: 9);
		pill.ContentMarginLeft = pill.ContentMarginRight = 4;
		pill.ContentMarginTop = pill.ContentMarginBottom = 0;
		_badge = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		_badge.AddThemeStyleboxOverride("panel", pill);
		_count = new Label {
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(10, Badge),
		};
		_count.AddThemeFontSizeOverride("font_size", 12);
		_count.AddThemeColorOverride("font_color", Colors.White);
		_badge.AddChild(_count);
		AddChild(_badge);
	}

	public void Sync(bool open, int unread) {
		SetPressedNoSignal(open);
		Palette.Paint(_key, open ? Palette.SelectedText : Palette.Muted);
		// Sized after its text is set, so the badge fits the count and sits on
		// the button's top-right corner.
		_badge.Visible = unread > 0;
		_count.Text = unread.ToString();
		_badge.Size = _badge.GetCombinedMinimumSize();
		_badge.Position = new Vector2(Size.X - _badge.Size.X + 4, -6);
		var beaconing = unread > 0 && !open;
		// The pulse is a cosine over time, blending Raised toward Pending.
		if (beaconing) {
			var phase = Time.GetTicksMsec() / 1000.0 / PulseSeconds;
			_lit.BgColor = Palette.Raised.Lerp(Palette.Pending, 0.35f + 0.65f * (0.5f - 0.5f * Mathf.Cos((float)(phase * Mathf.Tau))));
		}
		if (beaconing == _lighted) return;
		_lighted = beaconing;
		foreach (var slot in new[] { "normal", "hover" }) {
			if (beaconing) AddThemeStyleboxOverride(slot, _lit);
			else RemoveThemeStyleboxOverride(slot);
		}
	}
}
