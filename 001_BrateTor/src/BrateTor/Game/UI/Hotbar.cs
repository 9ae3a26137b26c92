using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>One hotbar slot – a specific placement, not just a tool.</summary>
public readonly record struct Slot(Tool Tool, int Setting = 0, Facing Facing = Facing.South)
{
    /// <summary>What name a button carries: the tool, then its setting (and direction, for the tools
    /// that have one). A group is named by its group name.</summary>
    public string Describe()
    {
        // IsGroup only holds when GroupName is non-null, so the null-forgiving operator is sound
        // here.
        if (IsGroup) return Tools.GroupName(Tool)!;
        var parts = new List<string> { Name };
        if (Tools.Rotates(Tool)) parts.Add(Strings.Get(Facing switch
        {
            Facing.North => "tools.slot.faces.north",
            Facing.East => "tools.slot.faces.east",
            Facing.West => "tools.slot.faces.west",
            _ => "tools.slot.faces.south",
        }));
        return string.Join(", ", parts);
    }

    /// <summary>What a slot is named as a bare reference: the tool, plus its setting when it has one.</summary>
    public string Name
    {
        get
        {
            string setting = Tools.SettingName(Tool, Setting);
            // Tools without a setting give null and are named by their label alone, with no
            // trailing comma.
            return setting == null ? Tools.FullLabel(Tool) : Tools.FullLabel(Tool) + ", " + Strings.Lower(setting);
        }
    }

    /// <summary>One button standing for a group of tools: marked by a setting of -1 on a tool
    /// that belongs to a named group.</summary>
    public bool IsGroup => Setting == -1 && Tools.GroupName(Tool) != null;

    /// <summary>Which placements this slot stands for: just its own, or every one of its group.</summary>
    public bool Covers(Tool tool) => IsGroup ? Tools.GroupOf(Tool).Members.Contains(tool) : Tool == tool;
}

/// <summary>The hotbar: ten sets of ten slots, two of which are shown as the top and bottom rows.
/// Saved in user://settings.cfg.</summary>
public static class Hotbar
{
    public const int Sets = 10;
    public const int RowSlots = 10;
    public const int Rows = 2;
    /// <summary>
    /// Twenty shown slots: the ten of the top row come first, then the ten of the bottom row.
    /// </summary>
    public const int Slots = RowSlots * Rows;

    private const string SettingsPath = "user://settings.cfg";
    private const string Section = "hotbar";
    /// <summary>
    /// Files written before sets had two rows of six. Slot keys 1..6 fill set 1, 7..12 fill set 2,
    /// and slots 7..10 of both sets stay empty.
    /// </summary>
    private const int OldRowSlots = 6;

    /// <summary>hotbar_1..20, in order – one per shown slot. The editor and the
    /// settings both spell out these twenty actions; say it once.</summary>
    public static readonly string[] Actions = Enumerable.Range(1, Slots).Select(n => $"hotbar_{n}").ToArray();

    /// <summary>
    /// Load overwrites this, so read or write it only after All has loaded. RowSet and ShowSet
    /// force that load first.
    /// </summary>
    private static readonly int[] _rowSet = { 0, 1 };

    private static Slot?[][] _sets;
    private static Slot?[][] All => _sets ??= Load();

    /// <summary>One set's ten slots, in order.</summary>
    public static Slot?[] SetSlots(int set) => All[set];

    /// <summary>Which set row <paramref name="row"/> (0 top, 1 bottom) is showing right now.</summary>
    public static int RowSet(int row) { _ = All; return _rowSet[row]; }

    /// <summary>The slot at index 0..19, where the top row's ten come first.</summary>
    public static Slot? At(int index) => All[RowSet(index / RowSlots)][index % RowSlots];

    /// <summary>The twenty slots on screen now, in order.</summary>
    public static Slot?[] Shown => Enumerable.Range(0, Slots).Select(At).ToArray();

    /// <summary>Puts a slot (or clears it) into the currently-showing set's <paramref name="index"/> (0..19).</summary>
    public static void Set(int index, Slot? slot) => SetIn(RowSet(index / RowSlots), index % RowSlots, slot);

    /// <summary>
    /// Every change rewrites the settings file at once. There is no batching.
    /// </summary>
    public static void SetIn(int set, int index, Slot? slot) { All[set][index] = slot; Save(); }

    /// <summary>Two shown slots trade places.</summary>
    public static void Swap(int a, int b) => SwapIn(RowSet(a / RowSlots), a % RowSlots, RowSet(b / RowSlots), b % RowSlots);

    public static void SwapIn(int setA, int a, int setB, int b)
    {
        (All[setA][a], All[setB][b]) = (All[setB][b], All[setA][a]);
        Save();
    }

    /// <summary>Where slot <paramref name="index"/> of set <paramref name="set"/> shows right now, or -1
    /// if that set isn't showing at all.</summary>
    public static int ShownIndex(int set, int index)
    {
        // The two rows never show the same set, so at most one row matches.
        for (int row = 0; row < Rows; row++) if (RowSet(row) == set) return row * RowSlots + index;
        return -1;
    }

    /// <summary>What a drag carries: the placement, its setting, its facing, and where it comes from –
    /// the set and index, or -1 when it doesn't come from the hotbar.</summary>
    public static Variant DragData(Slot slot, int fromSet = -1, int fromIndex = -1) => new Godot.Collections.Dictionary
    {
        ["hotbar_tool"] = (int)slot.Tool,
        ["setting"] = slot.Setting,
        ["facing"] = (int)slot.Facing,
        ["from_set"] = fromSet,
        ["from"] = fromIndex,
    };

    /// <summary>True if the drag data came from a hotbar slot.</summary>
    public static bool FromDrag(Variant data, out Slot slot, out int fromSet, out int fromIndex)
    {
        slot = default;
        fromSet = fromIndex = -1;
        if (data.VariantType != Variant.Type.Dictionary) return false;
        var d = data.AsGodotDictionary();
        // Only this key is checked. The other keys are expected because DragData always writes
        // them together.
        if (!d.ContainsKey("hotbar_tool")) return false;
        slot = new Slot((Tool)d["hotbar_tool"].AsInt32(), d["setting"].AsInt32(), (Facing)(byte)d["facing"].AsInt32());
        (fromSet, fromIndex) = (d["from_set"].AsInt32(), d["from"].AsInt32());
        return true;
    }

    /// <summary>Back to the built-ins: road then street in the first set, the rest empty, with the
    /// first two sets showing.</summary>
    public static void Reset()
    {
        _sets = Defaults();
        _rowSet[0] = 0;
        _rowSet[1] = 1;
        Save();
    }

    private static Slot?[][] Defaults()
    {
        var sets = Enumerable.Range(0, Sets).Select(_ => new Slot?[RowSlots]).ToArray();
        sets[0][0] = new Slot(Tool.Road);
        sets[0][1] = new Slot(Tool.Street);
        return sets;
    }

    /// <summary>Puts set <paramref name="set"/> into shown row <paramref name="row"/> (0 top, 1 bottom).
    /// The other row moves out where <paramref name="set"/> was, so the two rows always hold two different
    /// sets: a set can't be in both – choosing the set a row is already showing changes nothing.</summary>
    public static void ShowSet(int row, int set)
    {
        // Loading after the change would let Load overwrite _rowSet and undo it.
        _ = All; // Make sure _rowSet is loaded before changing it.
        int other = 1 - row;
        // For example, rows showing sets 0 and 1 with ShowSet(0, 1) end up showing 1 and 0: the
        // rows trade.
        if (_rowSet[other] == set) _rowSet[other] = _rowSet[row];
        _rowSet[row] = set;
        Save();
    }

    private static Slot?[][] Load()
    {
        var cfg = new ConfigFile();
        // With no file or no hotbar section, the rows keep their initial 0 and 1.
        if (cfg.Load(SettingsPath) != Error.Ok || !cfg.HasSection(Section)) return Defaults();
        var loaded = Enumerable.Range(0, Sets).Select(_ => new Slot?[RowSlots]).ToArray();
        // Settings from before sets (12 slot keys in two rows of six) are still a readable hotbar:
        // they fill the first two sets.
        if (!cfg.HasSectionKey(Section, "set1") && cfg.HasSectionKey(Section, "slot1"))
        {
            for (int i = 0; i < 12; i++)
                loaded[i / OldRowSlots][i % OldRowSlots] = Parse((string)cfg.GetValue(Section, $"slot{i + 1}", ""));
            // The old format has no stored rows, so _rowSet keeps its initial 0 and 1.
            return loaded;
        }
        for (int set = 0; set < Sets; set++)
        {
            // A missing key gives an empty set. Names beyond the tenth are ignored.
            var names = (string[])cfg.GetValue(Section, $"set{set + 1}", new string[0]);
            for (int i = 0; i < Math.Min(RowSlots, names.Length); i++) loaded[set][i] = Parse(names[i]);
        }
        // A hand-edited file may name the same set for both rows – so never trust two stored rows to
        // hold two different sets. The keys are 1-based, the internal order 0-based.
        int top = Math.Clamp((int)cfg.GetValue(Section, "top", 1) - 1, 0, Sets - 1);
        // For example, a stored "top" of 3 means set index 2. Values such as 0 or 99 are clamped
        // into 0..9.
        int bottom = Math.Clamp((int)cfg.GetValue(Section, "bottom", 2) - 1, 0, Sets - 1);
        _rowSet[0] = top;
        // If both rows name set 10 (index 9), the bottom wraps to index 0.
        _rowSet[1] = bottom != top ? bottom : (top + 1) % Sets;
        return loaded;
    }

    private static void Save()
    {
        var cfg = new ConfigFile();
        // A failed load leaves the config empty, and saving then writes a new file.
        cfg.Load(SettingsPath); // Keep anything else in the file.
        // Erasing the section drops any stale keys, such as the old slotN ones, before rewriting
        // it.
        if (cfg.HasSection(Section)) cfg.EraseSection(Section);
        for (int set = 0; set < Sets; set++)
            cfg.SetValue(Section, $"set{set + 1}",
                All[set].Select(slot => slot is Slot s ? $"{s.Tool} {s.Setting} {s.Facing}" : "").ToArray());
        // The showing rows, 1-based like the set keys (see Load).
        cfg.SetValue(Section, "top", _rowSet[0] + 1);
        cfg.SetValue(Section, "bottom", _rowSet[1] + 1);
        var result = cfg.Save(SettingsPath);
        // A failed save only warns. The in-memory hotbar keeps the change.
        if (result != Error.Ok) GD.PushWarning($"Couldn't save the hotbar: {result}");
    }

    private static Slot? Parse(string text)
    {
        // An empty string gives no parts and so loads as an empty slot.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !Enum.TryParse(parts[0], out Tool tool) || tool == Tool.None
            || !int.TryParse(parts[1], out int setting) || !Enum.TryParse(parts[2], out Facing facing))
            return null;
        // A group is saved with setting -1 and loads as its lead tool, still a group; on a tool
        // outside any group, -1 means no setting.
        if (setting == -1)
        {
            var group = Tools.GroupOf(tool);
            // Whichever member was saved, the slot loads as the group's lead tool and keeps -1, so
            // IsGroup still holds.
            if (group != null) return new Slot(group.Lead, setting, facing);
        }
        // On a tool outside any group, -1 means no setting and becomes 0.
        if (setting == -1) setting = 0;
        return new Slot(tool, setting, facing);
    }
}
