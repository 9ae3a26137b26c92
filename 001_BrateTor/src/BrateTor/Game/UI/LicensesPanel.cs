/*
 * Shows a full-screen overlay: a dimmed backdrop, then a centred panel with the names from
 * Licenses.All on the left and the chosen entry's text on the right, plus a back button. Selecting
 * a name calls Pick, which reads that entry's text and shows an error message in its place if
 * reading throws. The panel does not close itself; both the back button and ui_cancel only raise
 * Back for the owner to handle. Licenses.All needs at least one entry, since _Ready picks index 0.
 */
using System;
using Godot;

namespace BrateTor.Game.UI;

// The open-source licences of the code used, with the text of the one picked.
public partial class LicensesPanel : Control {
	// one listing and the text of the picked item, big enough to read rather than a popup
	private const float Share = 0.8f, ListWidth = 280f;
	// the font the text is set in, and so is anything sized for it
	private const int TextFontSize = 16;

	public event Action Back;
	RichTextLabel _text;

	public override void _Ready() {
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = Menu.BuildTheme();
		AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.5f), AnchorRight = 1f, AnchorBottom = 1f });
		// With Share 0.8 the inset is 0.1, so the panel spans anchors 0.1 to 0.9, which is 80% of
		// the screen each way.
		const float inset = (1f - Share) / 2;
		var panel = new PanelContainer { AnchorLeft = inset, AnchorTop = inset, AnchorRight = 1f - inset, AnchorBottom = 1f - inset };
		panel.AddThemeStyleboxOverride("panel", Menu.PanelBox());
		AddChild(panel);

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", TextFontSize);
		panel.AddChild(box);
		var title = new Label { Text = Strings.Get("screens.licenses.title"), ThemeTypeVariation = "StrongLabel", HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 24);
		box.AddChild(title);

		var columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		columns.AddThemeConstantOverride("separation", TextFontSize);
		box.AddChild(columns);

		var list = new ItemList { CustomMinimumSize = new Vector2(ListWidth, 0) };
		list.AddThemeStyleboxOverride("panel", WithMargins(Palette.Box(Palette.Raised, Palette.Line, 4)));
		// An empty focus style means the focused list draws no outline.
		list.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		list.AddThemeStyleboxOverride("selected", Palette.Box(Palette.Selected, null, 4));
		list.AddThemeStyleboxOverride("selected_focus", Palette.Box(Palette.Selected, null, 4));
		list.AddThemeStyleboxOverride("hovered", Palette.Box(Palette.Hover, null, 4));
		list.AddThemeColorOverride("font_color", Palette.Text);
		list.AddThemeColorOverride("font_hovered_color", Palette.Text);
		list.AddThemeColorOverride("font_selected_color", Palette.SelectedText);
		// A transparent guide colour hides the lines between items.
		list.AddThemeColorOverride("guide_color", Colors.Transparent);
		list.AddThemeConstantOverride("v_separation", 6);
		// List indices match Licenses.All indices, which lets Pick use the selected index
		// directly.
		foreach (var entry in Licenses.All) list.AddItem(entry.Name, null, true);
		list.ItemSelected += (index) => Pick((int)index);
		columns.AddChild(list);

		var textPanel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		textPanel.AddThemeStyleboxOverride("panel", WithMargins(Palette.Box(Palette.Raised, Palette.Line, 4)));
		// BBCode is off so licence text containing brackets is shown literally.
		_text = new RichTextLabel {
			BbcodeEnabled = false,
			ScrollActive = true,
			SelectionEnabled = true,
			FocusMode = FocusModeEnum.Click,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
		};
		_text.AddThemeColorOverride("default_color", Palette.Text);
		_text.AddThemeFontOverride("normal_font", Palette.MonoFont());
		_text.AddThemeFontSizeOverride("normal_font_size", TextFontSize);
		textPanel.AddChild(_text);
		columns.AddChild(textPanel);

		var back = new Button {
			Text = Strings.Get("screens.back"),
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
			CustomMinimumSize = new Vector2(100, 0),
		};
		back.Pressed += () => Back?.Invoke();
		box.AddChild(back);

		// ItemList.Select does not emit ItemSelected, so the first entry is shown by calling Pick
		// directly.
		list.Select(0);
		Pick(0);
		list.GrabFocus();
	}

	private void Pick(int index) {
		var entry = Licenses.All[index];
		string text;
		// Reading the text can throw; the failure is logged and its message is shown in place of
		// the text.
		try {
			text = entry.Text();
		} catch (Exception e) {
			GD.PushError("can't read the license for " + entry.Name + ": " + e.Message);
			text = Strings.Get("screens.licenses.unreadable", ("problem", e.Message));
		}
		_text.Text = Strings.Get("screens.licenses.header", ("name", entry.Name), ("license", entry.License)) + "\n\n" + text;
		// The previous entry may have been scrolled, so the view returns to the top.
		_text.ScrollToLine(0);
	}

	public override void _UnhandledInput(InputEvent e) {
		if (!e.IsActionPressed("ui_cancel")) return;
		// Marking the event handled stops ui_cancel from also reaching handlers behind the
		// overlay.
		GetViewport().SetInputAsHandled();
		Back?.Invoke();
	}

	/// <summary>
	/// Changes and returns the same box it is given, so each caller passes a box of its own.
	/// </summary>
	private static StyleBoxFlat WithMargins(StyleBoxFlat box) {
		box.ContentMarginLeft = box.ContentMarginRight = 12;
		box.ContentMarginTop = box.ContentMarginBottom = 10;
		return box;
	}
}
