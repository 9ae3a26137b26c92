using System.Globalization;
using Godot;
using BrateTor.Sim;
using BrateTor.Game.Dev;
using BrateTor.Game.UI;

namespace BrateTor.Game;

public partial class Main : Node
{
	Node? _screen;
	bool _noSaves;           // --no-saves: never write saves back
	Action<string>? _showProblem;  // the screen open-town problems are shown on, for as long as it's "there"
	KeptTown? _kept;          // the last town the player left
	Action? _next;             // set by the dev console's "goto": turns a close into an open of that town
	LoadingScreen? _opening;   // the overlay shown until the town it reads is open
	private readonly MusicPlayer _music = new();   // the background music, whichever screen is up

	// The range the --ui-scale argument accepts.
	const float UiScaleMin = 0.5f, UiScaleMax = 4f;

	static string RegionsFolder => ProjectSettings.GlobalizePath("user://regions");

	public override void _Ready() {
		// Nothing is saved when the window closes on its own: closing is
		// answered instead, by the town's screen while one is open.
		GetTree().AutoAcceptQuit = false;

		var args = OS.GetCmdlineUserArgs();
		Settings.UiScaleOverride = ReadUiScale(args);
		Settings.PaletteOverride = ReadPalette(args);

		// Read once, for the console below.
		var pending = ReadRun(args);
		// The console is opt-in, so "--run" implies it.
		Settings.DevConsoleOverride = args.Contains("--dev") || pending.Count > 0;

		// --max-fps needs no code of its own (MaxFps is the engine's); this
		// records it so the settings screen says what the run is doing.
		if (Engine.MaxFps > 0) Settings.FrameRateOverride = Engine.MaxFps;
		KeyBindings.Load();
		Settings.Changed += ApplySettings;
		ApplySettings(); // before anything is drawn, so there is no flash at the old settings
		// A sibling of the screens rather than a screen's child, so the music
		// keeps playing while the interface changes.
		AddChild(_music);
		AddChild(new DevConsole { Screen = () => _screen, Pending = pending, OpenTown = OpenCheckpoint }); // last: it stays on top
		GD.Print("Video adapter: ", RenderingServer.GetVideoAdapterName());
		_noSaves = args.Contains("--no-saves");
		// The demonstration region is installed on the first run only.
		if (!_noSaves) DemoRegion.InstallIfFirstRun(RegionsFolder);
		// A machine that would render in software is asked before anything is drawn.
		if (SoftwareRenderDialog.Needed()) SoftwareRenderDialog.Show(this, () => ShowFirstScreen(args));
		else ShowFirstScreen(args);
	}

	// What is on screen first, as the command line asks.
	void ShowFirstScreen(string[] args) {
		// "--lot-browser [file]": a dev tool; with a file it opens straight onto it.
		int browser = Array.IndexOf(args, "--lot-browser");
		// The next argument is a file only if it exists and doesn't start with "--":
		// "--lot-browser --dev" opens with no file.
		if (browser >= 0) { ShowLotBrowser(browser + 1 < args.Length && !args[browser + 1].StartsWith("--") ? args[browser + 1] : null); return; }
		// The dev tool for the bundled music.
		if (args.Contains("--music-player")) { ShowMusicPlayer(); return; }
		// "--load <file>" opens that town straight away.
		int load = Array.IndexOf(args, "--load");
		// If the --load file can't be read, this falls through to --continue or the title screen.
		if (load >= 0 && load + 1 < args.Length && ReadCity(args[load + 1], out _) is { } city)
			Play(city, args[load + 1], () => ShowTitle(), StartView.Read(args), written: true);
		else if (args.Contains("--continue")) Continue(StartView.Read(args));
		else ShowTitle();
	}

	// The newest save game's town, opened as it was left.
	void Continue(StartView start) {
		var regions = RegionsFolder;
		// Finding the newest save game and reading its town is the work the
		// loading screen covers.
		var loading = new LoadingScreen {
			Work = () => {
				var game = SaveGames.Latest(regions);
				// Null both when there is no save game and when its town can't be read; either way
				// the title screen follows.
				return game is null || ReadTown(game.Folder, game.Path, out _) is not { } town
					? (object?)null : (game, town);
			}};
		loading.Done += result => {
			if (result is (SaveGame game, City town)) loading.Cover(() => {
				var screen = Play(town, game.Path, () => ShowRegion(game.Folder, game.Path), start, written: true);
				return () => screen.IsSettled;
			});
			else {
				GD.PushWarning("--continue found no town to open; showing the title screen");
				loading.QueueFree();
				ShowTitle();
			}
		};
		// Added beside the screens rather than through Show, so _screen and the music stay as they
		// were while it loads.
		AddChild(loading);
	}

	static List<string> ReadRun(string[] args) {
		// "--run <line>" for the dev console, repeatable, run in order once the
		// town has opened. A line quoted as a whole arrives as a single argument.
		var lines = new List<string>();
		// The ++i skips the consumed line, so "--run a --run b" gives ["a", "b"] and a line may
		// itself start with "--".
		for (int i = 0; i < args.Length; i++)
			if (args[i] == "--run") { if (i + 1 < args.Length) lines.Add(args[++i]); else GD.PushWarning("--run needs a dev console line, such as \"mail preview water\""); }
		return lines;
	}

	static string? ReadPalette(string[] args) {
		int at = Array.IndexOf(args, "--palette");
		if (at < 0) return null;
		// An unknown scheme id is warned about and ignored, leaving the saved palette in use.
		if (at + 1 < args.Length && Palette.Schemes.Any(s => s.Id == args[at + 1])) return args[at + 1];
		GD.PushWarning($"--palette needs one of {string.Join(", ", Palette.Schemes.Select(s => s.Id))}; using the setting");
		return null;
	}

	static float? ReadUiScale(string[] args) {
		int at = Array.IndexOf(args, "--ui-scale");
		if (at < 0) return null;
		// Invariant culture, so "1.5" parses the same under any locale; the range is inclusive, so
		// 0.5 and 4 pass and 0.4 doesn't.
		if (at + 1 < args.Length &&
		    float.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) &&
		    n is >= UiScaleMin and <= UiScaleMax)
			return n;
		GD.PushWarning($"--ui-scale needs a number from {UiScaleMin} to {UiScaleMax}; following the screen's scale");
		return null;
	}

	public override void _ExitTree() => Settings.Changed -= ApplySettings;

	// The settings that belong to the application rather than to one screen.
	void ApplySettings() {
		ApplyUiScale();
		// A --max-fps run keeps its own cap over the persisted one.
		Engine.MaxFps = Settings.FrameRateOverride ?? Settings.FrameRate;
		var window = GetWindow();
		bool full = window.Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen;
		// The mode is changed only when it disagrees with the setting; leaving fullscreen goes to
		// Maximized, not to a plain window.
		if (Settings.FullScreen && !full) window.Mode = Window.ModeEnum.Fullscreen;
		else if (!Settings.FullScreen && full) window.Mode = Window.ModeEnum.Maximized;
	}

	// A setting is an override of the screen it's on; absent, the interface
	// follows that screen's scale.
	void ApplyUiScale() {
		var window = GetWindow();
		// Command line first, then the saved setting, then the screen's own scale.
		window.ContentScaleFactor = Settings.UiScaleOverride
			?? Settings.UiScale
			?? DisplayServer.ScreenGetScale(window.CurrentScreen);
	}

	// F11 turns fullscreen on and off at any time — set through
	// Settings.FullScreen, so the Settings menu follows the keyboard and
	// ApplySettings does the actual window change.
	public override void _Input(InputEvent e) {
		// Echo is skipped so holding F11 toggles once, not repeatedly.
		if (e is InputEventKey key && key.Pressed && !key.Echo && (Key)key.Keycode == Key.F11) {
			GetViewport().SetInputAsHandled();
			Settings.FullScreen = !Settings.FullScreen;
		}
	}

	// A change of the backing screen's scale reaches the content scale only by
	// this: a setting that never asked to override the screen wants the new value.
	public override void _Notification(int what) {
		// GetWindow needs the node in the tree, hence the check.
		if (what == NotificationWMDpiChange && IsInsideTree()) ApplyUiScale();
		// What "Exit Game" and the window's own close both ask for: a town's
		// screen asks first, because leaving it is storing it.
		if (what == NotificationWMCloseRequest) {
			if (_screen is CityScreen city) city.CloseWindow();
			else GetTree().Quit();
		}
	}

	void Show(Node screen) {
		// The old screen is freed at the end of the frame; _screen already points at the new one.
		_screen?.QueueFree();
		_screen = screen;
		AddChild(screen);
		// Every screen change lands here, so this is where the music follows it.
		_music.Scene = screen switch {
			CityScreen => MusicScene.Town,
			TitleScreen { IsRevealed: false } => MusicScene.None,
			TitleScreen => MusicScene.Title,
			RegionScreen or NewRegionScreen => MusicScene.Region,
			// The dev tools have no music of their own.
			_ => MusicScene.None,
		};
	}

	// The bundled-prefab viewer, back to the tools it was opened from.
	void ShowLotBrowser(string? start) {
		var browser = new LotBrowser { Start = start };
		browser.Back += () => ShowTitle(openTools: true);
		Show(browser);
	}

	// The music player, back to the tools it was opened from.
	void ShowMusicPlayer() {
		var player = new MusicPlayerScreen();
		player.Back += () => ShowTitle(openTools: true);
		Show(player);
	}

	void ShowTitle(bool openTools = false) {
		var title = new TitleScreen {
			RegionsFolder = RegionsFolder,
			Kept = _kept,
			// Back out of a dev tool asks the tools to open again, so the
			// player lands where they came from.
			OpenTools = openTools
		};
		_showProblem = title.ShowProblem;
		title.Continue += game => PlayInRegion(game.Folder, game.Path);
		title.Region += () => ShowRegion();
		title.NewRegion += () => ShowNewRegion(fromList: false);
		title.Load += () => ShowRegion(withList: true);
		title.LotBrowser += () => ShowLotBrowser(null);
		title.MusicPlayer += ShowMusicPlayer;
		// The title's music starts once the screen is revealed, not at the
		// start of the boot.
		title.Revealed += () => { if (_screen == title) _music.Scene = MusicScene.Title; };
		Show(title);
	}

	void ShowRegion(string? region = null, string? town = null, bool withList = false) {
		var screen = new RegionScreen {
			RegionsFolder = RegionsFolder,
			StartRegion = region,
			StartTown = town,
			WithList = withList
		};
		_showProblem = screen.ShowProblem;
		screen.TownOpened += PlayInRegion;
		screen.Back += () => ShowTitle();
		screen.NewRegion += () => ShowNewRegion(fromList: true);
		Show(screen);
	}

	void ShowNewRegion(bool fromList) {
		var screen = new NewRegionScreen { RegionsFolder = RegionsFolder };
		screen.Back += () => { if (fromList) ShowRegion(withList: true); else ShowTitle(); };
		screen.Created += folder => ShowRegion(folder, withList: fromList);
		Show(screen);
	}

	void PlayInRegion(string folder, string path) {
		// One town opens at a time: a second request while one is being read is ignored.
		if (_opening is not null) return;
		var loading = _opening = new LoadingScreen {
			Over = true,
			Work = () => (object?)ReadTown(folder, path, out var problem) ?? problem
		};
		loading.Done += result => {
			// Cleared on success and failure alike, or every later open would be ignored.
			_opening = null;
			// The loading overlay is handed the new screen's IsSettled, so it has a way to tell
			// when the town screen has settled.
			if (result is BrateTor.Sim.City city) loading.Cover(() => {
				var screen = Play(city, path, () => ShowRegion(folder, path));
				return () => screen.IsSettled;
			});
			else {
				loading.QueueFree();
				// A failed read with no message still shows the problem line, with the problem
				// left empty.
				_showProblem?.Invoke(Strings.Get("screens.open_town_failed", ("problem", result as string ?? "")));
			}
		};
		AddChild(loading);
	}

	// When a save can't be read the player is told and the file is left as it was.
	static City? ReadCity(string path, out string? problem) {
		problem = null;
		try {
			var city = Save.ReadFile(path);
			// A town freshly read knows nothing of the borders it shares with
			// its neighbours; they are settled before it is drawn.
			BrateTor.Sim.RegionFolder.SettleCrossings(path, city);
			return city;
		} catch (Exception e) {
			GD.PushError($"can't load {path}: {e.Message}");
			problem = e.Message;
			return null;
		}
	}

	// A town in a region folder: the folder is brought up to date before the
	// town is read.
	static City? ReadTown(string folder, string path, out string? problem) {
		problem = null;
		try {
			// Only towns opened from a region folder upgrade it; --load and "goto" read the file
			// as it is.
			BrateTor.Sim.RegionFolder.Upgrade(folder);
			var read = Save.ReadFile(path);
			BrateTor.Sim.RegionFolder.SettleCrossings(path, read);
			return read;
		} catch (Exception e) {
			GD.PushError($"can't load {path}: {e.Message}");
			problem = e.Message;
			return null;
		}
	}

	// Called by the dev console's "goto": opens another town, never saving it back.
	void OpenCheckpoint(string path) {
		// Thrown for the dev console to report; nothing on screen changes when the read fails.
		var city = ReadCity(path, out var problem)
			?? throw new ConsoleError($"can't read {path}: {problem}");
		// Over a town, that town is left first and this one opens in its place.
		if (_screen is CityScreen current) {
			// Leave() raises Left on the current town, which runs this instead of that town's own
			// way out.
			_next = () => Play(city, path, () => ShowTitle(), written: false);
			current.Leave();
		} else {
			Play(city, path, () => ShowTitle(), written: false);
		}
	}

	CityScreen Play(BrateTor.Sim.City city, string path, Action after, StartView? start = null,
		bool written = true) {
		// Opening a town drops the kept one; a town becomes kept again only when a town with a
		// save path is left.
		_kept = null;
		_next = null;
		// A town opened by the dev console's "goto" (written: false) or under --no-saves gets no
		// save path, so it is never written back and never becomes the kept town.
		string? savePath = _noSaves || !written ? null : path;
		var screen = new CityScreen { City = city, SavePath = savePath, Start = start };
		screen.Left += (left, to) => {
			// The town is kept before anything else: it is what the title
			// screen offers to go back to.
			if (savePath is not null && left.Founded) _kept = new(savePath, File.GetLastWriteTimeUtc(savePath), left);
			// A town the dev console's "goto" is waiting to open comes first.
			var next = _next;
			// The goto's waiting open is read and cleared before it runs, so it opens once;
			// without a goto, leaving for the title shows the title and any other destination runs
			// the caller's "after".
			if (next is null) next = to == ExitTo.Title ? () => ShowTitle() : after;
			_next = null;
			next();
		};
		Show(screen);
		return screen;
	}
}
