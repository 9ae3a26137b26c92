using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

namespace BrateTor.Game;

/// <summary>
/// The player's preferences, remembered from one run to the next.
/// </summary>
public static class Settings
{
    public const string Path = "user://settings.cfg";

    const string Section = "settings";

    /// <summary>
    /// Interface scales the player can step between, stored as multipliers; null for the default (follow the screen's scale).
    /// </summary>
    public static readonly float?[] UiScales = [null, 0.75f, 1.0f, 1.25f, 1.5f, 1.75f, 2.0f];

    /// <summary>
    /// Music volume, in percent.
    /// </summary>
    public static readonly int[] MusicVolumes = [25, 50, 75, 100];

    /// <summary>
    /// The music's volume unless the player has chosen one.
    /// </summary>
    public const int DefaultMusicVolume = 50;

    /// <summary>
    /// Frame rates the player can choose; 0 follows the screen's refresh rate.
    /// </summary>
    public static readonly int[] FrameRates = [0, 60, 30, 20, 15];

    /// <summary>
    /// Every property reads the file on first use rather than in a static constructor. This flag
    /// makes that read happen once per run.
    /// </summary>
    static bool _loaded;

    /// <summary>
    /// The player's interface scale. Null follows the screen's scale.
    /// </summary>
    static float? _uiScale;

    /// <summary>
    /// The player's frame rate. 0 follows the screen's refresh rate.
    /// </summary>
    static int _frameRate;

    /// <summary>
    /// The interface scale for this run, chosen on the command line.
    /// </summary>
    public static float? UiScaleOverride { get; set; }


    /// <summary>
    /// The palette for this run: null to follow the player's setting, else a scheme's ID.
    /// </summary>
    public static string? PaletteOverride { get; set; }

    /// <summary>
    /// The frame rate for this run: null to follow the player's setting, 0 for following the screen's refresh rate, else a specific rate.
    /// </summary>
    public static int? FrameRateOverride { get; set; }

    /// <summary>
    /// Raised when the player's preferences change.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// The player's interface scale multiplier; null follows the screen's scale.
    /// </summary>
    public static float? UiScale
    {
        get
        {
            Load();
            return _uiScale;
        }
        set
        {
            // Load before assigning: Save writes every field, so a setter reached before any read
            // would otherwise overwrite the file's other values with defaults.
            Load();
            _uiScale = value;
            Save();
        }
    }

    /// <summary>
    /// Whether the window fills the screen rather than floating free. Full screen by default.
    /// </summary>
    public static bool FullScreen
    {
        get
        {
            Load();
            return _fullScreen;
        }
        set
        {
            Load();
            _fullScreen = value;
            Save();
        }
    }

    static bool _fullScreen = true;

    /// <summary>
    /// The player's palette: the scheme's ID, one of Palette.Schemes's.
    /// </summary>
    public static string Palette
    {
        get
        {
            Load();
            return _palette;
        }
        set
        {
            Load();
            _palette = value;
            Save();
        }
    }

    // The player's choice of palette.
    static string _palette = "mist";

    /// <summary>
    /// Whether the game walks a new player through its systems. On by default.
    /// </summary>
    public static bool Tutorial
    {
        get
        {
            Load();
            return _tutorial;
        }
        set
        {
            Load();
            _tutorial = value;
            Save();
        }
    }

    static bool _tutorial = true;

    /// <summary>
    /// The folder music is picked from; empty for none.
    /// </summary>
    public static string MusicFolder
    {
        get
        {
            Load();
            return _musicFolder;
        }
        set
        {
            Load();
            _musicFolder = value;
            Save();
        }
    }

    static string _musicFolder = "";

    /// <summary>
    /// Whether that music plays. On by default.
    /// </summary>
    public static bool MusicOn
    {
        get
        {
            Load();
            return _musicOn;
        }
        set
        {
            Load();
            _musicOn = value;
            Save();
        }
    }

    static bool _musicOn = true;

    /// <summary>
    /// How loud that music plays, a percent (MusicVolumes's steps).
    /// </summary>
    public static int MusicVolume
    {
        get
        {
            Load();
            return _musicVolume;
        }
        set
        {
            Load();
            _musicVolume = value;
            Save();
        }
    }

    static int _musicVolume = DefaultMusicVolume;

    /// <summary>
    /// The player's frame rate (FrameRates's steps). 0 follows the screen's refresh rate.
    /// </summary>
    public static int FrameRate
    {
        get
        {
            Load();
            return _frameRate;
        }
        set
        {
            Load();
            _frameRate = value;
            Save();
        }
    }

    /// <summary>
    /// Whether the developer console is allowed. Off by default.
    /// </summary>
    public static bool DevConsole
    {
        get
        {
            Load();
            return _devConsole;
        }
        set
        {
            Load();
            _devConsole = value;
            Save();
        }
    }

    static bool _devConsole;

    /// <summary>
    /// Whether the developer console opens at all this run: the player's setting, or the command line's.
    /// </summary>
    public static bool DevConsoleOn => DevConsoleOverride || DevConsole;

    /// <summary>
    /// Whether the developer console may be opened this run, chosen on the command line.
    /// </summary>
    public static bool DevConsoleOverride { get; set; }

    /// <summary>
    /// The groups open in the budget tree, remembered across runs. Unordered (a set).
    /// </summary>
    public static IReadOnlySet<string> BudgetOpen
    {
        get
        {
            Load();
            return _budgetOpen;
        }
    }

    static readonly HashSet<string> _budgetOpen = [];

    /// <summary>
    /// Remembers whether a group is open (on) or closed in the budget tree; a no-op if it's already that way.
    /// </summary>
    public static void SetBudgetOpen(string group, bool open)
    {
        Load();
        // Add and Remove report whether the set changed, so an unchanged group neither writes the
        // file nor raises Changed.
        if (open ? _budgetOpen.Add(group) : _budgetOpen.Remove(group))
        {
            Save();
        }
    }

    /// <summary>
    /// Which report the Reports button pops open with. Remembered across runs, budget by default.
    /// </summary>
    public static string ReportsView
    {
        get
        {
            Load();
            return _reportsView;
        }
        set
        {
            Load();
            // Unlike the other setters, an unchanged view skips the write and the Changed event.
            if (_reportsView == value)
            {
                return;
            }
            _reportsView = value;
            Save();
        }
    }

    public const string DefaultReportsView = "budget";
    static string _reportsView = DefaultReportsView;

    /// <summary>
    /// Reads the file the first time settings are asked for.
    /// </summary>
    static void Load()
    {
        if (_loaded)
        {
            return;
        }
        // Set before reading, so a missing or unreadable file is tried only once and defaults stay
        // for the rest of the run.
        _loaded = true;

        ConfigFile config = new();
        if (config.Load(Path) != Error.Ok)
        {
            return; // Nothing saved yet: defaults throughout.
        }

        string saved = (string)config.GetValue(Section, "ui_scale", "screen");
        if (saved != "screen")
        {
            // The invariant culture matches how Save writes the value, so "1.25" parses the same
            // under any locale. The exact Contains check works because the float is written from
            // and parsed back to the same step, for example 1.25f to "1.25" to 1.25f.
            if (float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)
                && UiScales.Contains(scale))
            {
                _uiScale = scale;
            }
            else
            {
                GD.PushWarning($"Unknown ui_scale {saved} in {Path}; following the screen's scale");
            }
        }

        // Only "windowed" gives a window; any other text, including an unknown value, means full
        // screen.
        _fullScreen = (string)config.GetValue(Section, "window_mode", "full_screen") != "windowed";

        string palette = (string)config.GetValue(Section, "palette", "mist");
        if (Game.UI.Palette.Schemes.Any(s => s.Id == palette))
        {
            _palette = palette;
        }
        else
        {
            GD.PushWarning($"Unknown palette {palette} in {Path}; using {"mist"}");
        }

        // Only "off" turns these off, while dev_console below turns on only for "on". An
        // unrecognised value therefore leaves each at its default.
        _tutorial = (string)config.GetValue(Section, "tutorial", "on") != "off";
        _musicFolder = (string)config.GetValue(Section, "music_folder", "");
        _musicOn = (string)config.GetValue(Section, "music", "on") != "off";
        string savedVolume = (string)config.GetValue(Section, "music_volume", DefaultMusicVolume.ToString(CultureInfo.InvariantCulture));
        if (int.TryParse(savedVolume, NumberStyles.Integer, CultureInfo.InvariantCulture, out int volume) && MusicVolumes.Contains(volume))
        {
            _musicVolume = volume;
        }
        else if (savedVolume == "0") // A volume of 0 means the music is off.
        {
            // This must come after the music read above, since it overrides it. The volume keeps
            // its default of 50, so turning the music back on plays at that level.
            _musicOn = false;
        }
        else
        {
            GD.PushWarning($"Unknown music_volume {savedVolume} in {Path}; using {DefaultMusicVolume}");
        }
        _devConsole = (string)config.GetValue(Section, "dev_console", "off") == "on";
        // Written as a sorted string array by Save; an absent key yields an empty array and no
        // open groups.
        foreach (string group in config.GetValue(Section, "budget_open", Array.Empty<string>()).AsStringArray())
        {
            _budgetOpen.Add(group);
        }
        // Taken as stored, with no check against the known views.
        _reportsView = (string)config.GetValue(Section, "reports_view", DefaultReportsView);

        string savedRate = (string)config.GetValue(Section, "frame_rate", "screen");
        if (savedRate != "screen")
        {
            // A stored "0" fails the rate > 0 test and only warns, which still follows the screen,
            // the same as "screen".
            if (int.TryParse(savedRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rate) && rate > 0 && FrameRates.Contains(rate))
            {
                _frameRate = rate;
            }
            else
            {
                GD.PushWarning($"Unknown frame_rate {savedRate} in {Path}; following the screen's refresh rate");
            }
        }
    }

    /// <summary>
    /// Writes the preferences back to the file (keeping anything else already there).
    /// </summary>
    static void Save()
    {
        ConfigFile config = new();
        // The load result is ignored: an absent file just starts empty, and other keys and
        // sections survive the rewrite.
        config.Load(Path); // Keep what's already there; fine if nothing is.

        config.SetValue(Section, "ui_scale", _uiScale?.ToString(CultureInfo.InvariantCulture) ?? "screen");
        if (config.HasSectionKey(Section, "window"))
        {
            config.EraseSectionKey(Section, "window"); // The old full-screen value: now covered by window_mode.
        }
        config.SetValue(Section, "window_mode", _fullScreen ? "full_screen" : "windowed");
        config.SetValue(Section, "palette", _palette);
        config.SetValue(Section, "tutorial", _tutorial ? "on" : "off");
        config.SetValue(Section, "music_folder", _musicFolder);
        config.SetValue(Section, "music", _musicOn ? "on" : "off");
        config.SetValue(Section, "music_volume", _musicVolume.ToString(CultureInfo.InvariantCulture));
        // The value 0 is written as "screen", the form Load expects for following the refresh
        // rate.
        config.SetValue(Section, "frame_rate", _frameRate > 0 ? _frameRate.ToString(CultureInfo.InvariantCulture) : "screen");
        config.SetValue(Section, "dev_console", _devConsole ? "on" : "off");
        // Sorted so the file's contents don't depend on the HashSet's iteration order.
        config.SetValue(Section, "budget_open", _budgetOpen.Order().ToArray());
        config.SetValue(Section, "reports_view", _reportsView);

        // A failed write only warns. The in-memory values still hold for this run, and Changed is
        // still raised.
        Error error = config.Save(Path);
        if (error != Error.Ok)
        {
            GD.PushWarning($"Couldn't save the settings: {error}");
        }

        Changed?.Invoke();
    }
}
