using Godot;
using System;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;
using static BrateTor.Game.UI.Tools;
using static Godot.Control;

namespace BrateTor.Game.UI;

/// <summary>The city's screen overlay. It holds the status card with the city's read-outs and the speed controls, the launch
/// buttons that open each panel, the pointer readout, notices and the game's menu.</summary>
public partial class Hud : CanvasLayer
{
	public required SimHost Host { get; init; }
	public required Mirror Mirror { get; init; }
	public required ToolController Tools { get; init; }
	public required OverlayLayer Overlay { get; init; }
	public required MapViewMode Mode { get; init; }
	public required MapView Map { get; init; }
	public required MapCamera Camera { get; init; }

	/// <summary>The tile whose panel is open, for the renderer to draw bright.</summary>
	public Tile? Inspected => _inspect.Tile;

	/// <summary>The mail drawer, for the mail screen to lay its letters out in.</summary>
	public MailWindow Mail => _mail;

	/// <summary>The view is turning; <c>-1</c> is left, <c>1</c> is right.</summary>
	public event Action<int> ViewTurned;
	public event Action ViewSwitched;
	public event Action<ExitTo?> Leaving;
	public event Action<ExitTo> Exit;

	const double SavingSeconds = 1.5;

	const int MailWidth = 680;
	const int MailHeight = 400;
	const int MailLeastWidth = 440;
	const int MailLeastHeight = 240;
	const int ReportsWidth = 560;
	const int ReportsHeight = 640;
	const int ReportsLeastWidth = 460;
	const int ReportsLeastHeight = 240;
	const float StatusMapSide = 116;
	const float ViewButtonHeight = 28;

	// The status card's read-outs: the name, the date, the money and the population.
	Label _name, _date, _funds, _population;
	const float EarningsArrowDrop = 2; // How far the arrow on the city's earnings sits below the text's middle.
	Label _earnings;
	Glyph _earningsArrow;

	// The indicator that says the autosave is being written.
	Control _saving;
	double _savingFor;
	bool _savingDone = true;

	bool _welcomeChecked;

	// A warning or a choice, which hangs in the middle of the city on top of whatever other panel is open.
	Control _notice;
	Speed _noticeResume = Speed.X1;

	const float NoticeWidth = 360;

	// The demand chart, the overlay list and the game's menu, with the speed to put back when the menu closes.
	DemandChart _demand;
	OverlayPanel _overlayPanel;
	GameMenu _menu;
	Speed _menuResume = Speed.X1;

	const int Margin = 8;

	// The status card: the view buttons under its mini-map, the row the panels dock into, and the speed buttons. Speed 0 is the
	// pause button, so the array is indexed by the speed's number.
	Button _turnLeft, _turnRight, _switchView;
	Control _status;
	MiniMap _statusMap;
	HBoxContainer _dock;
	/// <summary>
	/// Index 0 is the pause button and 1 to 3 are the speeds, matching the speed's number.
	/// </summary>
	readonly Button[] _speedButtons = new Button[4];

	/// <summary>Enables the turn buttons only in the isometric view, and sets the switch button's icon and tip to the other view.</summary>
	public void ShowView(MapViewMode mode)
	{
		var isometric = mode == MapViewMode.Isometric;
		// The view only turns in the isometric view, so both turn buttons are off in the top-down
		// one.
		_turnLeft.Disabled = _turnRight.Disabled = !isometric;
		_switchView.Icon = ToolIcons.Texture(isometric
			? "M4 4h16v16H4zM4 12h16M12 4v16"
			: "M12 5l10 7l-10 7l-10-7zM7 8.5l10 7M17 8.5l-10 7", 16);
		// The switch button shows the view it switches to, not the one showing.
		_switchView.TooltipText = Strings.Get(isometric ? "hud.view.top_down" : "hud.view.isometric");
	}

	// The building panel and the toolbar of launch buttons.
	BuildPanel _build;
	Toolbar _toolbar;

	// The readout under the pointer and the panel shown for a clicked tile, and where the clicked panel was put. The readout is
	// hidden while the panel is open, since it says the same thing.
	InspectPanel _inspect;
	PanelContainer _hover;
	Vector2 _inspectAt;
	double _hoverFor;
	string _hoverShown = "";

	// How long the pointer has to rest before its readout appears.
	const double HoverDelay = 0.3;
	const float HoverOffset = 16; // The gap between the pointer and the readout it raises.
	object _hoverKey;

	// The legend for the routes the ShowRoute tool watches, and the window listing what to do about a picked vehicle.
	RouteLegend _routeLegend;
	RoutePopup _routePopup;
	Tile? _routeTile;

	// The reports sheet.
	ReportsWindow _reports;

	// The box asking for the city's name and the speed to put back when it closes, and the speed the pause key goes back to.
	Control _naming;
	LineEdit _townName;
	Button _nameTown;
	/// <summary>
	/// Kept by the pause key and the pause button together, so either resumes at the last running
	/// speed.
	/// </summary>
	Speed _resumeSpeed = Speed.X1;
	Speed _namingResume = Speed.X1;

	MailWindow _mail;
	TutorialPanel _tutorial;
	AlertZots _alerts;

	// The overlay that was showing before a tool forced its own, put back when the tool goes.
	Overlay? _overlayBeforeTool;

	public override void _Ready()
	{
		var theme = BuildTheme();

		_build = new BuildPanel { Mirror = Mirror, Controller = Tools };
		_status = new PanelContainer { GrowVertical = GrowDirection.Begin };

		// Every launch button opens its panel through the toolbar.
		_toolbar = new Toolbar
		{
			Controller = Tools,
			Build = _build,
			Status = _status,
			ToggleReports = () => { _mail.Visible = false; _reports.Toggle(); },
			ReportsOpen = () => _reports.Visible,
			ToggleOverlays = ToggleOverlays,
			OverlaysOpen = () => _overlayPanel.Visible,
			ToggleMail = () => { _reports.Visible = false; _mail.Toggle(); },
			MailOpen = () => _mail.Visible,
			Unread = () => _mail.Unread,
			OpenMenu = OpenMenu,
		};

		FillStatus();
		AddChild(_status);

		AddChild(_toolbar.MakeLaunchButtons());

		// The docked panels run in one row anchored to the bottom left, starting where the toolbar says the panels begin.
		_dock = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, GrowVertical = GrowDirection.Begin };
		_dock.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
		_dock.OffsetLeft = _toolbar.PanelsLeft;
		_dock.AddThemeConstantOverride("separation", 8);
		AddChild(_dock);

		// Closing the legend stops watching the routes.
		_routeLegend = new RouteLegend { Filter = Map.Routes.Filter };
		// Clearing the tile also lets the route popup see there is no tile to follow.
		_routeLegend.Closed += () =>
		{
			_routeTile = null;
			Host.WatchRoutes(null);
		};
		Dock(_routeLegend);
		AddChild(_toolbar);
		AddChild(_build);

		// The list of overlays, hidden until its launch button opens it.
		_overlayPanel = new OverlayPanel { Mirror = Mirror, Overlay = Overlay, Map = Map, Camera = Camera, Visible = false };
		_overlayPanel.OverlayPicked += mode => SetOverlay(mode);
		AddChild(_overlayPanel);

		// Only one card is open at a time: opening the building panel closes the overlays, the mail and the reports, and opening
		// the overlays closes the mail and the reports.
		_build.VisibilityChanged += () =>
		{
			// Hiding the building panel changes nothing else; only opening it closes the other
			// cards.
			if (!_build.Visible) return;

			_overlayPanel.Visible = false;
			// The mail and reports windows are made after this handler is attached, so they may
			// still be null when it first runs.
			if (_mail != null) _mail.Visible = false;
			if (_reports != null) _reports.Visible = false;
		};
		_overlayPanel.VisibilityChanged += () =>
		{
			if (!_overlayPanel.Visible) return;

			if (_mail != null) _mail.Visible = false;
			if (_reports != null) _reports.Visible = false;
		};

		// The reports sheet of the city's statistics, which closes the building panel and the overlays when it opens.
		_reports = new ReportsWindow { Key = "reports", DefaultSize = new Vector2(560, 640), LeastSize = new Vector2(460, 240) };
		AddChild(_reports);
		_reports.VisibilityChanged += () =>
		{
			if (!_reports.Visible) return;

			_build.Close();
			_overlayPanel.Visible = false;
		};

		// The mail window, which also closes the building panel and the overlays when it opens.
		_mail = new MailWindow { Host = Host, Mirror = Mirror, Key = "mail", DefaultSize = new Vector2(680, 400), LeastSize = new Vector2(440, 240) };
		AddChild(_mail);
		_mail.VisibilityChanged += () =>
		{
			if (!_mail.Visible) return;

			_build.Close();
			_overlayPanel.Visible = false;
		};

		// The naming box, hidden until the bratetor is placed.
		_naming = BuildNamingPanel();
		AddChild(_naming);

		// The first-run arrows, moved to the back so the other panels draw over them.
		_tutorial = new TutorialPanel { Host = Host, Mirror = Mirror };
		AddChild(_tutorial);
		// Index 0 is drawn first, so every other panel on this layer paints over the arrows.
		MoveChild(_tutorial, 0);

		// The zots for the city's unread alerts, which can point the camera at an alert and resume the city.
		_alerts = new AlertZots
		{
			Mirror = Mirror,
			LookAt = flat => Camera.CenterOn(Map.ToView(flat)),
			Resume = TogglePause,
		};
		AddChild(_alerts);

		// The panel for a clicked tile, closed until the inspect tool clicks one.
		_inspect = new InspectPanel();
		AddChild(_inspect);

		// Everything added so far wears the game's theme; the menu and the pointer panels below are given it as they are made.
		foreach (Node child in GetChildren())
			if (child is Control control) control.Theme = theme;

		_menu = new GameMenu();
		_menu.SaveRequested += () => Leaving?.Invoke(null);
		_menu.Exit += to => Exit?.Invoke(to);
		_menu.Closed += CloseMenu;
		AddChild(_menu);

		// The readout under the pointer, which takes no clicks.
		_hover = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore, Theme = theme };
		var hoverBox = Palette.Box(Palette.Raised, Palette.Line, 4);
		hoverBox.ContentMarginLeft = hoverBox.ContentMarginRight = 10;
		hoverBox.ContentMarginTop = hoverBox.ContentMarginBottom = 7;
		_hover.AddThemeStyleboxOverride("panel", hoverBox);
		AddChild(_hover);
		// Moving the readout to the menu's index puts it just before the menu, so the menu draws
		// on top of it.
		MoveChild(_hover, _menu.GetIndex()); // The menu paints over it.

		// The panel that lists the vehicles on the tile the ShowRoute tool clicks, also under the menu.
		_routePopup = new RoutePopup { Filter = Map.Routes.Filter, Theme = theme };
		AddChild(_routePopup);
		// The popup takes the readout's index, so it sits just before the readout and so also
		// under the menu.
		MoveChild(_routePopup, _hover.GetIndex());

		// Clicking a tile with the inspect tool opens its panel where the pointer is, or closes the open one.
		Tools.Inspected += tile =>
		{
			// A click while a panel is open only closes it; the next click opens the tile clicked.
			if (_inspect.Visible)
			{
				_inspect.Close();
				return;
			}

			// The point is taken once, at the click, so the panel stays there each frame instead
			// of following the pointer.
			_inspectAt = _inspect.GetViewport().GetMousePosition();
			_inspect.Open(tile);
		};
		Tools.RouteShown += ShowRoutes;
		Tools.ToolChanged += OnToolChanged;
	}

	/// <summary>Watches the routes through the tile a route tool clicked, and opens the legend.</summary>
	public void ShowRoutes(Tile tile)
	{
		_routeTile = tile;
		Host.WatchRoutes(tile);
		_routeLegend.Open();
	}

	void OnToolChanged(Tool tool)
	{
		// Leaving the inspect tool closes the tile's panel, and leaving the route tool closes the legend.
		if (tool != Tool.Inspect) _inspect.Close();

		if (tool != Tool.ShowRoute) _routeLegend.Close();

		// A tool that forces an overlay swaps the picture, and leaving it puts back the one that was showing before. Switching
		// between such tools keeps the first remembered one.
		if (ForcedOverlay(tool) is { } forced)
		{
			// Only the first forced overlay records the mayor's picture, so moving from one
			// forcing tool to another still returns to what showed before either.
			_overlayBeforeTool ??= Overlay.Mode;
			// Passing false keeps the forced overlay out of the mayor's last pick and leaves the
			// list showing no choice.
			SetOverlay(forced, false);
		}
		else if (_overlayBeforeTool is { } mode)
		{
			_overlayBeforeTool = null;
			SetOverlay(mode);
		}
	}

	void UpdateHover(Mirror m, double delta)
	{
		InspectView view = null;
		object key = null;
		if (!_inspect.Visible && Tools.InspectHover is { } tile)
		{
			view = InspectFacts.Of(m, tile, InspectPanel.Debug);
			// The key is compared with Equals, so the lot's id, the building's corner as a value
			// tuple, or the tile stays equal while the pointer moves within one lot or building,
			// and the delay keeps running instead of starting over.
			if (view is { Hovers: true }) key = view.Lot is { } lot ? lot.Id : view.Building is { } b ? (b.X, b.Y) : tile;
		}

		if (!Equals(key, _hoverKey))
		{
			_hoverKey = key;
			_hoverFor = 0;
			_hover.Visible = false;
		}

		if (key == null) return;

		_hoverFor += delta;
		if (_hoverFor < HoverDelay) return;

		// The card is only rebuilt when what it reports changes, so a fresh one cannot replace the lines under the pointer.
		string signature = InspectCard.Signature(view);
		if (signature != _hoverShown || _hover.GetChildCount() == 0)
		{
			_hoverShown = signature;
			foreach (Node child in _hover.GetChildren())
			{
				// The old card is taken out at once as well as queued for freeing, so the child
				// count and the new card's size are right in this frame rather than after the
				// frame ends.
				_hover.RemoveChild(child);
				child.QueueFree();
			}

			_hover.AddChild(InspectCard.Hover(view));
			// A zero size lets the panel shrink to the new card's minimum; otherwise it would keep
			// the size of a larger card shown before.
			_hover.Size = Vector2.Zero;
		}

		_hover.Visible = true;
		PlaceNear(_hover, _hover.GetViewport().GetMousePosition());
	}

	/// <summary>Puts a pointer readout beside the pointer, on whichever side has room, so it never hangs off the screen.</summary>
	static void PlaceNear(Control control, Vector2 point)
	{
		// A hidden control keeps the position it had.
		if (!control.Visible) return;

		var size = control.GetCombinedMinimumSize();
		var view = control.GetViewportRect().Size;
		// For example, with the pointer at x 900, a card 200 wide and a screen 1024 wide, 900 + 16
		// + 200 = 1116 does not fit, so the card goes to the left at 900 - 16 - 200 = 684.
		float left = point.X + HoverOffset + size.X <= view.X ? point.X + HoverOffset : point.X - HoverOffset - size.X;
		float top = point.Y + HoverOffset + size.Y <= view.Y ? point.Y + HoverOffset : point.Y - HoverOffset - size.Y;

		// Math.Clamp throws when its minimum is above its maximum, so the upper bound is held at
		// zero or more for a control wider or taller than the screen, which then sits at the left
		// or top edge.
		control.Position = new Vector2(Math.Clamp(left, 0, Math.Max(0, view.X - size.X)), Math.Clamp(top, 0, Math.Max(0, view.Y - size.Y)));
		control.Size = size;
	}

	/// <summary>Puts a floating panel above the launch buttons. A panel that has not been placed yet starts at its default size,
	/// its height clipped to the room above the buttons.</summary>
	void PlaceAboveCard(FloatingPanel panel)
	{
		// A panel the mayor has already placed keeps its own size.
		if (panel.Placed == null) panel.Size = new Vector2(panel.DefaultSize.X, Math.Min(panel.DefaultSize.Y, _toolbar.RoomAboveLaunch));

		panel.PlaceAt(_toolbar.AboveLaunch(panel.Size));
	}

	/// <summary>Adds a panel to the docked row, aligned to the row's bottom.</summary>
	void Dock(Control panel)
	{
		panel.SizeFlagsVertical = SizeFlags.ShrinkEnd;
		_dock.AddChild(panel);
	}

	/// <summary>Opens the list of overlays with the showing one or the mayor's last pick, or closes it and turns the overlay off.</summary>
	void ToggleOverlays() => SetOverlay(_overlayPanel.Visible
		? Render.Overlay.None
		: Overlay.Mode != Render.Overlay.None ? Overlay.Mode : _lastOverlay);

	/// <summary>Closes the overlay panel if one is showing, telling the caller whether there was one to close.</summary>
	public bool CloseOverlays()
	{
		if (!_overlayPanel.Visible) return false;

		SetOverlay(Render.Overlay.None);
		return true;
	}

	public override void _Process(double delta)
	{
		var m = Mirror;

		ShowName(m.Name);
		_date.Text = Names.Date(m.Date);
		_funds.Text = Money(m.Funds);
		Palette.Paint(_funds, m.Funds < 0 ? Palette.Alarm : Palette.Text);
		_population.Text = Strings.Get("hud.population", ("population", m.Census.Population));
		ShowEarnings(m);

		// In debt, the balance's tip says how many months the city has been in debt and how many are left before bankruptcy.
		int untilBroke = Math.Max(0, m.Tuning.BankruptMonths - m.NegativeMonths);
		// For example, with a limit of 12 months and 3 months in debt the tip says 9 months are
		// left; the Max keeps the count at zero once the limit is passed.
		_funds.TooltipText = m.Funds < 0 && m.NegativeMonths > 0
			? Strings.Plural("hud.funds.debt.tip", untilBroke,
				("months", m.NegativeMonths),
				("left", untilBroke))
			: "";

		// The indicator stays at least SavingSeconds, and longer when the save has not ended, so a
		// quick save is still seen: a save ending after 0.2 seconds still shows for 1.5.
		if (_saving.Visible)
		{
			_savingFor += delta;
			if (_savingDone && _savingFor >= SavingSeconds) _saving.Visible = false;
		}

		_demand.SetDemand(m);

		// A speed button follows the speed when something else changes it, such as the pause key.
		for (int speed = 0; speed < _speedButtons.Length; speed++) _speedButtons[speed].SetPressedNoSignal((byte)m.Speed == speed);

		_toolbar.Refresh(m);

		// The open overlay and building panels sit above their launch buttons.
		if (_overlayPanel.Visible) _toolbar.PlaceAboveLaunch(_overlayPanel);
		if (_build.Visible) _toolbar.PlaceAboveLaunch(_build);

		// Once the milestones are known, the welcome letter opens by itself if it has not been read.
		if (!_welcomeChecked && m.Milestones.Length > 0)
		{
			_welcomeChecked = true;
			if (m.Milestones.Contains("welcome") && !m.MailRead.Contains("welcome") && !_mail.Visible) _mail.Toggle();
		}

		// The open mail and reports sit above the launch buttons.
		if (_mail.Visible) PlaceAboveCard(_mail);
		if (_reports.Visible) PlaceAboveCard(_reports);

		// The docked row sits just above the status card.
		float drop = Margin + _status.Size.Y + Margin;
		_dock.OffsetBottom = -drop;
		_dock.OffsetLeft = _toolbar.PanelsStart;

		_tutorial.Refresh();
		// The arrows start below the alert zots, however many are shown.
		_tutorial.OffsetTop = Margin + _alerts.Shown;

		// The readout stands still where it was clicked, so the mayor can read it without chasing it.
		_inspect.Refresh(m);
		PlaceNear(_inspect, _inspectAt);

		// The tile the open panel describes is marked on the map.
		Tools.InspectPinned = _inspect.Visible ? _inspect.Tile : null;

		UpdateHover(m, delta);

		// The route tool's panel follows its tile on the screen.
		_routePopup.Refresh(m, _routeTile);
		if (_routePopup.Visible) _routePopup.PlaceAbove(Map.ToScreen(_routePopup.Spot));

		_reports.Refresh(m);

		_mail.Refresh();
	}

	public override void _UnhandledInput(InputEvent e)
	{
		if (e.IsActionPressed("pause"))
		{
			TogglePause();
			// Marking the key handled stops the pause key from reaching other nodes as well.
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>Answers an event from the simulation or the host: asks for the town's name, shows failures, tracks the autosave,
	/// and offers the way out when the city goes bankrupt.</summary>
	public void ShowEvent(SimEvent e)
	{
		switch (e)
		{
		case CommandAccepted { Command: PlaceCmd { Kind: BuildingKind.BrateTor } }:
			// Placing the bratetor asks for the town's name.
			OpenNamingPanel();
			break;

		// This case must stay above the general HostError case: the first matching case wins, so a
		// load failure would otherwise be reported as a save failure.
		case HostError { What: HostFailure.Load } error:
			ShowNotice(Strings.Get("hud.error.load", ("detail", error.Detail)));
			break;

		case HostError error:
			ShowNotice(Strings.Get("hud.error.save", ("detail", error.Detail)));
			break;

		case AutosaveStarted:
			_saving.Visible = true;
			_savingFor = 0;
			_savingDone = false;
			break;

		case TownAutoSaved:
			_savingDone = true;
			break;

		// A failed autosave also counts as done, or the indicator would never hide.
		case AutosaveFailed error:
			_savingDone = true;
			ShowNotice(Strings.Get("hud.error.autosave", ("detail", error.Detail)));
			break;

		case WentBankrupt:
			ShowNotice(
				Strings.Get("hud.bankrupt.title"),
				Strings.Plural("hud.bankrupt.body", Mirror.Tuning.BankruptMonths, ("months", Mirror.Tuning.BankruptMonths)),
				[(Strings.Get("hud.bankrupt.leave"), () => Leave(ExitTo.Region)), (Strings.Get("hud.bankrupt.stay"), null)]);
			break;
		}
	}

	/// <summary>The city could not be saved when it closed, so the mayor picks between quitting and staying.</summary>
	public void CloseFailed(string detail, Action quit)
	{
		// A failed save on closing also ends any autosave indicator still showing.
		_savingDone = true;

		ShowNotice(null,
			Strings.Get("hud.error.close", ("detail", detail)),
			[(Strings.Get("hud.error.close.quit"), quit), (Strings.Get("hud.error.close.stay"), null)]);
	}

	/// <summary>Shows a notice in the middle of the city with only an OK button.</summary>
	void ShowNotice(string text) =>
		ShowNotice(null, text, [(Strings.Get("hud.notice.ok"), null)]);

	/// <summary>Shows a notice with a button for each choice; a choice with no action carries on at the speed the city had.</summary>
	void ShowNotice(string title, string text, params (string Label, Action Then)[] buttons)
	{
		// A notice that replaces an open one keeps the speed the first one remembered, which is
		// paused from then on.
		if (_notice != null)
			CloseNotice();
		else
		{
			// Only the first notice stops the city and remembers the speed, so a stack of them still puts it back to what it was.
			_noticeResume = Mirror.Speed;
			Host.SetSpeed(Speed.Paused);
		}

		// The notice is made after the theme was handed out in _Ready, so it takes one itself, the
		// status card's when the menu has none.
		var cover = new ColorRect { Color = new Color(0, 0, 0, 0.35f), Theme = _menu.Theme ?? _status.Theme };
		cover.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		// Centred both ways, so the box grows to hold its buttons and its wrapped text.
		var panel = new PanelContainer();
		panel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
		panel.GrowHorizontal = GrowDirection.Both;
		panel.GrowVertical = GrowDirection.Both;
		cover.AddChild(panel);

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 10);
		panel.AddChild(box);

		if (title != null)
		{
			var heading = new Label { Text = title, ThemeTypeVariation = "StrongLabel" };
			heading.AddThemeFontSizeOverride("font_size", 20);
			box.AddChild(heading);
		}

		box.AddChild(new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(NoticeWidth, 0) });

		var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
		row.AddThemeConstantOverride("separation", 8);
		box.AddChild(row);

		foreach ((string label, Action then) in buttons)
		{
			var button = new Button { Text = label };
			button.FocusMode = Control.FocusModeEnum.None;
			button.Pressed += () =>
			{
				// A choice with an action leaves the speed to that action, so the city stays
				// paused unless the action changes it; only a choice with no action puts the
				// remembered speed back.
				CloseNotice();
				if (then != null)
					then();
				else
					Host.SetSpeed(_noticeResume);
			};
			row.AddChild(button);
		}

		_notice = cover;
		AddChild(cover);
	}

	void CloseNotice()
	{
		if (_notice == null) return;

		// Removing the cover at once lets a notice shown straight afterwards, such as one raised
		// by a button's action, be added in the same frame without the old cover still lying over
		// it.
		RemoveChild(_notice);
		_notice.QueueFree();
		_notice = null;
	}

	/// <summary>Opens the game's menu, pausing the city and holding the camera while it is open.</summary>
	public void OpenMenu()
	{
		// The naming box has no cancel and holds its own speed to put back, so the menu is not
		// opened over it.
		if (_menu.Visible || _naming.Visible) return;

		// The speed before the menu is kept so closing it carries on where the city was, not at
		// full pause.
		_menuResume = Mirror.Speed;
		Host.SetSpeed(Speed.Paused);
		Camera.Held = true;
		_menu.Open();
	}

	void CloseMenu()
	{
		Camera.Held = false;
		Host.SetSpeed(_menuResume);
	}

	/// <summary>Closes this city for the mayor to go elsewhere, holding the menu until its save is confirmed, so a failed save
	/// leaves the city where it was rather than loses it.</summary>
	public void Leave(ExitTo to)
	{
		// The menu stays held until the host answers, through Saved or LeaveFailed.
		_menu.SetLeaving(true);
		Leaving?.Invoke(to);
	}

	/// <summary>Tells the menu the city was saved.</summary>
	public void Saved() => _menu.Saved();

	/// <summary>The city could not be left, so the menu takes picks again.</summary>
	public void LeaveFailed() => _menu.SetLeaving(false);

	// The box asking for the town's name, hidden until the bratetor is placed.
	Control BuildNamingPanel()
	{
		var cover = new ColorRect { Color = new Color(0, 0, 0, 0.35f), Visible = false };
		cover.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		var panel = new PanelContainer();
		panel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
		panel.GrowHorizontal = GrowDirection.Both;
		panel.GrowVertical = GrowDirection.Both;
		cover.AddChild(panel);

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 8);
		panel.AddChild(box);

		box.AddChild(new Label { Text = Strings.Get("hud.naming.title") });

		// Names are cut at 24 characters as they are typed.
		_townName = new LineEdit { MaxLength = 24, CustomMinimumSize = new Vector2(260, 0) };

		// There is no cancel; the button stays disabled while the text is not a valid city name.
		_townName.TextChanged += text => _nameTown.Disabled = !Validation.IsCityName(text);
		// Enter submits through FinishNaming, which checks the name again.
		_townName.TextSubmitted += _ => FinishNaming();
		box.AddChild(_townName);

		_nameTown = new Button { Text = Strings.Get("hud.naming.button") };
		// The button takes no focus, so the text field keeps it and Enter still submits.
		_nameTown.FocusMode = Control.FocusModeEnum.None;
		_nameTown.Pressed += FinishNaming;

		box.AddChild(_nameTown);

		return cover;
	}

	void OpenNamingPanel()
	{
		_namingResume = Mirror.Speed;
		Host.SetSpeed(Speed.Paused);

		// Setting Text from code does not raise TextChanged, so the button's state is set here
		// from the name as it stands.
		_townName.Text = Mirror.Name;
		_nameTown.Disabled = !Validation.IsCityName(Mirror.Name);

		_naming.Visible = true;
		_townName.GrabFocus();
		_townName.SelectAll();
	}

	void FinishNaming()
	{
		// The button is held off until the name fits, but the Enter key skips it, so the names it will not take are caught here as well.
		if (!Validation.IsCityName(_townName.Text)) return;

		Host.Enqueue(new NameCityCmd(_townName.Text));

		// Letting go of the field hands the keys back to the game, such as the pause key.
		_townName.ReleaseFocus();
		_naming.Visible = false;
		Host.SetSpeed(_namingResume);
	}

	/// <summary>Pauses the city, or carries on at the last speed the mayor chose.</summary>
	void TogglePause()
	{
		if (Mirror.Speed == Speed.Paused)
		{
			Host.SetSpeed(_resumeSpeed);
			return;
		}

		// Waiting is never remembered, so the pause key only resumes to a speed the city was
		// actually running at.
		if (Mirror.Speed != Speed.Waiting) _resumeSpeed = Mirror.Speed;
		Host.SetSpeed(Speed.Paused);
	}

	// The overlay the mayor last chose, shown again when the overlay list opens with no overlay on.
	Overlay _lastOverlay = Render.Overlay.Traffic;

	/// <summary>Sets what is drawn over the map, and tells the panel shown for it. <paramref name="panel"/> is false when a tool
	/// forces an overlay on: the picture changes, the list the mayor chose from does not, since what the tool draws disappears with
	/// the tool.</summary>
	void SetOverlay(Overlay mode, bool panel = true)
	{
		// The host only watches the city's jobs while the jobs overlay is on.
		bool jobs = mode == Render.Overlay.Jobs;
		// The host is told only when the jobs overlay turns on or off, not on every change between
		// other overlays.
		if (jobs != (Overlay.Mode == Render.Overlay.Jobs)) Host.WatchJobs(jobs);

		Overlay.SetMode(mode);

		// A forced overlay, or none, is not remembered as the mayor's choice.
		if (mode != Render.Overlay.None && panel) _lastOverlay = mode;

		// A forced overlay shows nothing picked in the list, so the mayor's choice there is not
		// replaced.
		_overlayPanel.ShowOverlay(panel ? mode : Render.Overlay.None);
		// An open overlay list closes the building panel, keeping one card open at a time.
		if (_overlayPanel.Visible) _build.Close();
	}

	/// <summary>The city changed, so the overlay panel and the mini-map catch up.</summary>
	public void MapChanged(MirrorChanges changes)
	{
		_overlayPanel.MapChanged(changes);
		_statusMap.MapChanged(changes);
	}

	/// <summary>The game's theme: its fonts, and its panels, buttons, text fields, popup menus, tooltips and sliders in the game's
	/// palette.</summary>
	internal static Theme BuildTheme()
	{
		var medium = Palette.LoadFont("Medium");
		var semiBold = Palette.LoadFont("SemiBold");

		var theme = new Theme { DefaultFont = medium };
		theme.SetFont("font", "Button", semiBold); // every button is semi-bold, so nothing names its variation

		// A semi-bold label for headings.
		theme.SetTypeVariation("StrongLabel", "Label");
		theme.SetFont("font", "StrongLabel", semiBold);

		// Panels are the panel colour with a thin line border.
		theme.SetStylebox("panel", "PanelContainer", Palette.Box(Palette.Panel, Palette.Line, 4));

		// Labels use the game's text colour.
		theme.SetColor("font_color", "Label", Palette.Text);

		// Each button state fills with its own colour without a border, and its text and icon take the matching colour.
		theme.SetStylebox("normal", "Button", Palette.Box(Palette.Raised, default, 4));
		theme.SetStylebox("hover", "Button", Palette.Box(Palette.Hover, default, 4));
		theme.SetStylebox("pressed", "Button", Palette.Box(Palette.Selected, default, 4));
		theme.SetStylebox("hover_pressed", "Button", Palette.Box(Palette.Selected, default, 4));
		theme.SetStylebox("disabled", "Button", Palette.Box(Palette.Panel, Palette.Line, 4));
		theme.SetStylebox("focus", "Button", new StyleBoxEmpty()); // No focus box round a button that was just clicked; hover and pressed already say what a button is
		foreach ((string state, Color color) in (ReadOnlySpan<(string, Color)>)
		[
			("normal", Palette.Text),
			("hover", Palette.Text),
			("focus", Palette.Text),
			("pressed", Palette.SelectedText),
			("hover_pressed", Palette.SelectedText),
			("disabled", Palette.Muted),
		])
		{
			// Godot names a button's normal text colour font_color and the others
			// font_state_color; for example hover sets font_hover_color and icon_hover_color.
			theme.SetColor(state == "normal" ? "font_color" : "font_" + state + "_color", "Button", color);
			theme.SetColor("icon_" + state + "_color", "Button", color);
		}

		// Text fields in the game's light colours, outlined in the selection colour when focused.
		theme.SetStylebox("normal", "LineEdit", Palette.Box(Palette.Raised, Palette.Line, 4));
		theme.SetStylebox("focus", "LineEdit", Palette.Box(Colors.Transparent, Palette.Selected, 4)); // The outline alone, so a focused box is picked out without the light fill washing its text out.
		theme.SetStylebox("read_only", "LineEdit", Palette.Box(Palette.Panel, Palette.Line, 4));
		theme.SetColor("font_color", "LineEdit", Palette.Text);
		theme.SetColor("font_placeholder_color", "LineEdit", Palette.Muted);
		theme.SetColor("caret_color", "LineEdit", Palette.Text);
		theme.SetColor("selection_color", "LineEdit", new Color(Palette.Selected) { A = .4f });

		// Popup menus, so they read as part of the game's screen rather than a dark box over it.
		theme.SetStylebox("panel", "PopupMenu", Palette.Box(Palette.Panel, Palette.Line, 4));
		theme.SetStylebox("hover", "PopupMenu", Palette.Box(Palette.Selected, default, 4));
		theme.SetColor("font_color", "PopupMenu", Palette.Text);
		theme.SetColor("font_hover_color", "PopupMenu", Palette.SelectedText);
		theme.SetColor("font_disabled_color", "PopupMenu", Palette.Muted);

		// A tooltip is a card like the panels, instead of Godot's dark floating box.
		theme.SetStylebox("panel", "TooltipPanel", Palette.Box(Palette.Raised, Palette.Line, 4));
		theme.SetColor("font_color", "TooltipLabel", Palette.Text);

		// Sliders take their groove from the line colour and their filled part from the selection colour.
		var track = Palette.Box(Palette.Line, default, 2);
		track.ContentMarginTop = track.ContentMarginBottom = 2;
		var fill = Palette.Box(Palette.Selected, default, 2);
		fill.ContentMarginTop = fill.ContentMarginBottom = 2;
		theme.SetStylebox("slider", "HSlider", track);
		theme.SetStylebox("grabber_area", "HSlider", fill);
		theme.SetStylebox("grabber_area_highlight", "HSlider", fill);

		return theme;
	}

	/// <summary>The status card at the bottom left: the city's name with the autosave indicator, then the mini-map with the view
	/// buttons beside the stats, the demand chart and the speed buttons.</summary>
	void FillStatus()
	{
		_status.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
		_status.OffsetLeft = Margin;
		_status.OffsetBottom = -Margin;

		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 6);
		_status.AddChild(column);

		// The city's name, with its autosave indicator beside it.
		var naming = new HBoxContainer();
		naming.AddThemeConstantOverride("separation", 4);
		column.AddChild(naming);
		// The small minimum width lets the name shrink and trim with an ellipsis instead of
		// widening the card.
		_name = new Label { ThemeTypeVariation = "StrongLabel", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(40, 0) };
		naming.AddChild(_name);

		// An indicator that the autosave is being written.
		var saving = new HBoxContainer { Visible = false, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		saving.AddThemeConstantOverride("separation", 4);
		saving.AddChild(new TextureRect { Texture = ToolIcons.Texture("M3 3h13l5 5v13H3zM7 3v5h8V3M7 21v-7h10v7", 16), Modulate = Palette.Muted, StretchMode = TextureRect.StretchModeEnum.KeepCentered });
		var savingLabel = new Label { Text = Strings.Get("hud.saving") };
		Palette.Paint(savingLabel, Palette.Muted);
		saving.AddChild(savingLabel);
		naming.AddChild(saving);
		_saving = saving;

		// Pause, then speeds 1 to 3.
		var speeds = new HBoxContainer();
		speeds.AddThemeConstantOverride("separation", 3);

		var group = new ButtonGroup();
		for (int n = 0; n < _speedButtons.Length; n++)
		{
			// A for-loop variable is shared by every pass, so each button copies its own number
			// here; a lambda that captured n would see 4 on every press.
			int speed = n;
			var button = new Button
			{
				Text = n == 0 ? "||" : Strings.Get("hud.speed", ("speed", n)),
				ToggleMode = true,
				ButtonGroup = group,
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = n == 0 ? Strings.Get("hud.speed.pause.tip") : Strings.Get("hud.speed.tip", ("speed", n)),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				CustomMinimumSize = new Vector2(0, ViewButtonHeight),
			};
			// The pause button toggles, so pressing it while paused carries on at the remembered
			// speed rather than staying paused.
			button.Pressed += () => { if (speed == 0) TogglePause(); else Host.SetSpeed((Speed)speed); };
			_speedButtons[n] = button;
			speeds.AddChild(button);
		}

		var specs = new HBoxContainer();
		specs.AddThemeConstantOverride("separation", 12);
		column.AddChild(specs);

		_statusMap = new MiniMap { Mirror = Mirror, Overlay = Overlay, Map = Map, Camera = Camera, Side = StatusMapSide, ShowsOverlay = false };

		var map = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkEnd };
		map.AddThemeConstantOverride("separation", 4);
		specs.AddChild(map);
		map.AddChild(_statusMap);
		map.AddChild(BuildViewButtons());

		// The city's date, money, latest earnings and population, one under the other.
		var lines = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		lines.AddThemeConstantOverride("separation", 2);
		_date = AddStat(lines);

		_funds = AddStat(lines);
		_funds.MouseFilter = MouseFilterEnum.Pass;

		// The city's latest earnings or losses with an arrow by it, read from the budget it posted at the turn of the month.
		var earningsRow = new HBoxContainer();
		earningsRow.AddThemeConstantOverride("separation", 4);
		lines.AddChild(earningsRow);
		_earnings = AddStat(earningsRow);
		_earningsArrow = new Glyph { CustomMinimumSize = new Vector2(10, 10), Drop = EarningsArrowDrop };
		earningsRow.AddChild(_earningsArrow);
		_earnings.TooltipText = Strings.Get("hud.earnings.tip");
		_earnings.MouseFilter = Control.MouseFilterEnum.Pass;

		_population = AddStat(lines);

		// The minimum width keeps the stats from jumping about as their text changes length.
		lines.CustomMinimumSize = new Vector2(104, 0);

		// The stats and the demand chart side by side, with the speed buttons under them.
		var readouts = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		readouts.AddThemeConstantOverride("separation", 4);
		specs.AddChild(readouts);

		var stripes = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		stripes.AddThemeConstantOverride("separation", 12);
		readouts.AddChild(stripes);
		stripes.AddChild(lines);

		_demand = new DemandChart { SizeFlagsVertical = SizeFlags.ShrinkCenter };
		stripes.AddChild(_demand);

		readouts.AddChild(speeds);
	}

	/// <summary>The three buttons under the mini-map: turn the view left, switch between the isometric and top-down views, and
	/// turn the view right.</summary>
	Control BuildViewButtons()
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 3);

		Button Add(string icon, string tooltip)
		{
			var button = new Button { Icon = ToolIcons.Texture(icon, 16), IconAlignment = HorizontalAlignment.Center };
			button.FocusMode = Control.FocusModeEnum.None;
			button.TooltipText = tooltip;
			button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			button.CustomMinimumSize = new Vector2(0, ViewButtonHeight);
			row.AddChild(button);
			return button;
		}

		_turnLeft = Add("M3 12a9 9 0 1 0 9-9a9.75 9.75 0 0 0-6.74 2.74L3 8M3 3v5h5", Strings.Get("hud.view.turn_left"));
		_switchView = Add("M4 4h16v16H4zM4 12h16M12 4v16", "");
		_turnRight = Add("M21 12a9 9 0 1 1-9-9c2.52 0 4.93 1 6.74 2.74L21 8M21 3v5h-5", Strings.Get("hud.view.turn_right"));

		_turnLeft.Pressed += () => ViewTurned?.Invoke(-1);
		_switchView.Pressed += () => ViewSwitched?.Invoke();
		_turnRight.Pressed += () => ViewTurned?.Invoke(1);

		ShowView(Mode);
		return row;
	}

	/// <summary>The net of the last posted month in money, with an up or down arrow in the gain or alarm colour, or a muted
	/// placeholder until the city has posted a month.</summary>
	void ShowEarnings(Mirror m)
	{
		if (m.BudgetHistory.Count == 0)
		{
			_earnings.Text = Strings.Get("hud.earnings.none");
			Palette.Paint(_earnings, Palette.Muted);
			_earningsArrow.Shape = Glyph.Shapes.None;
			return;
		}

		// The last entry is the month posted most recently.
		long net = m.BudgetHistory[^1].Net;
		// The amount is shown without its sign; the arrow and colour say whether it was a gain or
		// a loss.
		_earnings.Text = Strings.Get("hud.earnings", ("net", Money(Math.Abs(net))));
		Color colour = net > 0 ? Palette.Gain : net < 0 ? Palette.Alarm : Palette.Text;
		Palette.Paint(_earnings, colour);
		_earningsArrow.Shape = net > 0 ? Glyph.Shapes.Up : net < 0 ? Glyph.Shapes.Down : Glyph.Shapes.None;
		_earningsArrow.Color = colour;
	}

	void ShowName(string name)
	{
		// The text and tooltip are set only when the name changes, since this runs every frame.
		if (name == _name.Text) return;

		// The tooltip carries the whole name, for a name too long to fit its share of the card.
		_name.Text = name;
		_name.TooltipText = name;
	}

	/// <summary>Adds a stat's own line at the stats' font size.</summary>
	static Label AddStat(Container column)
	{
		var label = new Label();
		label.AddThemeFontSizeOverride("font_size", 15);
		column.AddChild(label);
		return label;
	}
}
