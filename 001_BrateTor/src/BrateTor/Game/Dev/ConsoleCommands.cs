using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using BrateTor.Sim;
using BrateTor.Game.Host;
using BrateTor.Game.UI;

namespace BrateTor.Game.Dev;

/// <summary>The commands the console knows, and what each does. Most act on the screen that was open when the console opened.</summary>
public static class ConsoleCommands
{
    /// <summary>The screen that was open when the console opened: whoever uses the console sets this, to what was already
    /// produced when it opened.</summary>
    internal static Func<Node> Screen { get; set; } = () => null;

    /// <summary>The group names and what each is for, in the order to list them, for parsing a group and the help's listing of them.</summary>
    private static readonly (string Name, string Help)[] Groups =
    [
        ("text", "reloads the player text"),
        ("mail", "lists, previews, and sends letters"),
        ("hud", "shows notices as if they happened"),
        ("checkpoint", "saves, loads, and lists copies of a town to test with"),
        ("fire", "starts and stops fires"),
        ("activity", "shows people using places, on demand"),
        ("layer", "hides and shows the map's layers, to see what each costs"),
        ("hotbar", "changes the player's hotbar"),
    ];

    /// <summary>Every command, in the order the help lists them. The names with a space in them are the group commands as they're
    /// written, still each its own entry here with its own usage and place in the listing.</summary>
    public static readonly IReadOnlyList<ConsoleCommand> All =
    [
        new("help", "help [command]", "lists the commands, or the ones in a group, or tells how to use one", Help,
            () => Groups.Select(g => g.Name)),
        new("clear", "clear", "empties the console", (_, _) => "", null),
        new("text reload", "text reload", "reads every .po file again from disk", TextReload, null),
        new("mail list", "mail list", "lists every letter and whether it's been sent and read", MailList, null),
        new("mail preview", "mail preview <id>", "shows a letter in the mail, sent or not, or news.N, without marking it read", MailPreview,
            () => Milestones.Letters),
        new("mail send", "mail send <id>", "sends a letter again, unread and dated today (changes the town)", MailSend,
            () => Milestones.Letters),
        new("mail news", "mail news <kind>", "sends a news letter with sample values, as if it happened (changes the town)",
            MailNews, () => NewsKinds),
        new("hud show", "hud show <what>", "shows a notice or Saving as if it happened, without changing the town", HudShow, () => HudShows),
        new("checkpoint save", "checkpoint save <name>", "writes a copy of the town to user://checkpoints/<name>.city, leaving its save alone",
            CheckpointSave, Checkpoints.Names),
        new("checkpoint load", "checkpoint load <name>", "saves and leaves the town open, then plays a checkpoint with nothing written",
            CheckpointLoad, Checkpoints.Names),
        new("checkpoint list", "checkpoint list", "lists the checkpoints, with each town's name, date, and people", CheckpointList, null),
        new("fire start", "fire start [x y]", "sets the lot open in Inspect, or the one at x y, on fire, as if one broke out (changes the town)",
            FireStart, null),
        new("fire stop", "fire stop", "puts every fire out, and sends the engines home (changes the town)", FireStop, null),
        new("activity start", "activity start [x y]", "starts a busy spell now at the place open in Inspect, or the one at x y, or every one with neither",
            ActivityStart, null),
        new("activity stop", "activity stop", "ends the spells started from the console", ActivityStop, null),
        new("stats", "stats [on|off]", "shows or hides the frame's rendering numbers in the top right corner; with neither, flips them",
            Stats, () => OnOff),
        new("settings", "settings [group]", "opens the Settings panel over the title screen, on a group if given", SettingsOpen, () => SettingsPanel.GroupIds),
        new("layer list", "layer list", "lists the map's layers, indented under their groups, marking the hidden ones", LayerList, null),
        new("layer hide", "layer hide <name>", "hides a map layer or group until the town is opened again", LayerHide, LayerNames),
        new("layer show", "layer show <name|all>", "shows a hidden map layer or group again, or every one the console hid",
            LayerShow, () => LayerNames().Prepend("all")),
        new("hotbar reset", "hotbar reset", "puts the hotbar back as on a fresh install: Road and Street in set 1, every other slot empty",
            HotbarReset, null),
    ];

    /// <summary>Splits a line into the command whose name matches the most leading words, or null if none does, and the words
    /// after that name.</summary>
    public static (ConsoleCommand Command, string[] Args) Parse(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ConsoleCommand best = null;
        int length = 0;
        foreach (ConsoleCommand command in All)
        {
            string[] name = command.Name.Split(' ');
            // Skipping names no longer than the best so far makes the longest match win. Skipping
            // names longer than the line keeps words[i] in range below.
            if (name.Length <= length || name.Length > words.Length) continue;
            // Only the typed words are lower-cased, so every name in All has to be written in
            // lower case to ever match.
            if (name.Select((word, i) => word == words[i].ToLowerInvariant()).All(x => x))
            {
                best = command;
                length = name.Length;
            }
        }
        // With no match, length stays 0, so the whole line comes back as the args with a null
        // command; an empty line gives (null, []). For example, "Mail Send welcome" matches "mail
        // send" at length 2 and leaves ["Welcome"], in its typed case.
        return (best, words[length..]);
    }

    /// <summary>What a group's help message is, or null if the word names no group: each of the group's commands' usage, with
    /// what it's for.</summary>
    public static string GroupHelp(string group)
    {
        group = group.ToLowerInvariant();
        // Group names in Groups are lower case, so the word is lower-cased before the lookup.
        if (!Groups.Any(g => g.Name == group)) return null;
        // A command belongs to a group when the first word of its name is the group's name.
        return Table(All.Where(c => c.Name.Split(' ')[0] == group)
            .Select(c => (c.Usage, c.Help)));
    }

    /// <summary>Lists the commands, with a row for each group, or a group's commands, or tells how to use one command.</summary>
    private static string Help(ConsoleContext a, string[] args)
    {
        // A single group name lists that group's commands. Any other words are parsed as a
        // command, further down.
        if (args.Length == 1 && GroupHelp(args[0]) is string group) return group;
        if (args.Length == 0)
            return Table(All.Where(c => !c.Name.Contains(' ')).Select(c => (c.Usage, c.Help))
                .Concat(Groups.Select(g => (g.Name + " ...", g.Help))))
                + "\nhelp <group> lists a group's commands, as help mail" +
                "\n` or Esc closes the console; Up and Down go through what was typed; Tab completes";
        // The args are joined and parsed like a typed line, so "help mail send" gives the usage of
        // mail send, and extra words after a name are ignored.
        if (Parse(string.Join(' ', args)).Command is { } command) return command.Usage + ": " + command.Help;
        return "no command " + string.Join(' ', args);
    }

    /// <summary>The text rows, so every help entry shows what it's for at the same column.</summary>
    private static string Table(IEnumerable<(string Words, string Help)> rows)
    {
        var all = rows.ToList();
        // Max throws on an empty sequence. Every caller passes at least one row, since each group
        // in Groups has a command in All.
        int width = all.Max(r => r.Words.Length);
        // Each row is padded to the longest usage plus two spaces. With "checkpoint save <name>"
        // (22 characters) as the longest, every help text starts at column 24.
        return string.Join('\n', all.Select(r => r.Words.PadRight(width) + "  " + r.Help));
    }

    private static string TextReload(ConsoleContext a, string[] args)
        => Strings.Reload() is { Count: > 0 } read
            ? "read " + string.Join(", ", read.Select(Path.GetFileName))
            : "no text read";

    private static readonly string[] NewsKinds = ["debt", "fires", "crossings", "water"];
    private static readonly string[] HudShows = ["save", "load", "autosave", "close", "bankrupt", "saving"];
    private static readonly string[] OnOff = ["on", "off"];

    private static string MailList(ConsoleContext ctx, string[] args)
    {
        var hud = ctx.Town.Hud;
        var mirror = hud.Mirror;
        string list = string.Join('\n', Milestones.Letters.Select(id =>
        {
            // A letter missing from Milestones has not been sent. Once sent, MailRead decides
            // between read and unread.
            string state = !mirror.Milestones.Contains(id) ? "not sent"
                : mirror.MailRead.Contains(id) ? "read" : "unread";
            // A negative population marks a letter with no population to reach. Those are tagged
            // as tutorial letters or new-town letters instead.
            int population = Milestones.Population(id, mirror.Tuning);
            // Both notes are 13 characters wide ("{population,6} people" is 6 + 7), so the state
            // column lines up whatever the letter's note is.
            string note = population >= 0 ? $"{population,6} people"
                : Milestones.TutorialLetters.Contains(id) ? "  (tutorial) " : "  (new town) ";
            return $"{id,-8} {note}  {state}";
        }));
        return list + $"\n{hud.Mail.Unread} unread";
    }

    private static string MailPreview(ConsoleContext ctx, string[] args)
    {
        // a news id is `news.N`, which LetterId's letter table rejects, so it's checked here against the news there is.
        string id;
        if (args.Length == 1 && NewsLetter.IndexOf(args[0]) is var index and >= 0)
        {
            // index is a place in Mirror.News, so it has to be below its Length. With three news
            // letters, news.3 is refused.
            if (index >= ctx.Town.Hud.Mirror.News.Length) throw new ConsoleError("no news letter " + args[0]);
            id = args[0];
        }
        else id = LetterId(args);
        ctx.Town.Hud.Mail.Preview(id);
        return "showing " + id;
    }

    private static string MailSend(ConsoleContext ctx, string[] args)
    {
        string id = LetterId(args);
        ctx.Town.Host.Enqueue(new DevSendMailCmd(id));
        ctx.Town.Hud.Mail.Unsend(id);
        return "sent " + id + "; the town is now marked dev-touched";
    }

    private static string MailNews(ConsoleContext ctx, string[] args)
    {
        string kind = OneOf(args, NewsKinds, "kind of news");
        var screen = ctx.Town;
        var tuning = screen.Hud.Mirror.Tuning;
        var host = screen.Host;
        host.Enqueue(kind switch
        {
            "debt" => new DevSendNewsCmd(NewsKind.Debt, [-1250, tuning.BankruptMonths - 1]),
            "fires" => new DevSendNewsCmd(NewsKind.Fires, [2, 1, 0, 1]),
            "crossings" => new DevSendNewsCmd(NewsKind.Crossings, [2, 1]),
            _ => new DevSendNewsCmd(NewsKind.Water, [3]),
        });
        return "sent " + kind + " news; the town is now marked dev-touched";
    }

    /// <summary>Sets a lot on fire: the one at a tile given as two integer words, or, with none, the lot Inspect has open.</summary>
    private static string FireStart(ConsoleContext ctx, string[] args)
    {
        var screen = ctx.Town;
        (int At, int Y) tile;
        // Two words that aren't both integers fall through to the usage error, the same as any
        // other count but zero.
        if (args.Length == 2 && int.TryParse(args[0], out int x) && int.TryParse(args[1], out int y)) tile = (x, y);
        else if (args.Length != 0) throw new ConsoleError("takes a tile's x and y, or nothing to use the lot open in Inspect");
        else if (screen.Hud.Inspected is { } picked) tile = (picked.X, picked.Y);
        else throw new ConsoleError("needs a lot open in Inspect, or a tile's x and y");

        var mirror = screen.Hud.Mirror;
        // InBounds is checked first so that Index is never given a tile off the map. The || also
        // stops LotAt running for such a tile.
        if (!mirror.InBounds(tile.At, tile.Y) || mirror.LotAt(mirror.Index(tile.At, tile.Y)) is not { } lot)
            throw new ConsoleError($"no lot at ({tile.At}, {tile.Y})");
        // Every check runs before anything is queued, so a refused fire leaves the town untouched
        // and unmarked.
        if (Fire.IsBurning(mirror.Map, lot)) throw new ConsoleError($"the lot at ({lot.X}, {lot.Y}) is already burning");
        if (!Fire.Burns(lot.Zone)) throw new ConsoleError($"a {lot.Zone} lot can't burn: only homes, shops, factories, and offices");
        if (!FirePass.CanCatch(mirror.Map, lot)) throw new ConsoleError($"the lot at ({lot.X}, {lot.Y}) isn't in use, so it can't catch fire");

        screen.Host.Enqueue(new DevStartFireCmd(tile.At, tile.Y));
        return $"set the lot at ({lot.X}, {lot.Y}) on fire; the town is now marked dev-touched";
    }

    private static string FireStop(ConsoleContext ctx, string[] args)
    {
        if (args.Length != 0) throw new ConsoleError("takes no arguments");
        var screen = ctx.Town;
        var mirror = screen.Hud.Mirror;
        // This counts from the mirror before the stop command is queued, so the number is what was
        // burning when it was typed.
        int out_ = mirror.Lots.All.Count(l => Fire.IsBurning(mirror.Map, l));
        // Nothing is queued when nothing burns, so the town isn't marked dev-touched for a no-op.
        if (out_ == 0) return "nothing is burning";
        screen.Host.Enqueue(new DevStopFiresCmd());
        return $"put out {out_} burning {(out_ == 1 ? "lot" : "lots")}; the town is now marked dev-touched";
    }

    /// <summary>A busy spell right now, to see what it looks like at a place: the one under the open Inspect panel's lot, or the
    /// one at a tile, or every place with a spell this knows how to show.</summary>
    private static string ActivityStart(ConsoleContext ctx, string[] args)
    {
        var screen = ctx.Town;
        (int At, int Y)? tile = null;
        // Unlike fire start, having no args and nothing open in Inspect isn't an error here. tile
        // stays null, and every skatepark gets a spell.
        if (args.Length == 2 && int.TryParse(args[0], out int x) && int.TryParse(args[1], out int y)) tile = (x, y);
        else if (args.Length == 0 && screen.Hud.Inspected is { } picked) tile = (picked.X, picked.Y);
        else if (args.Length != 0)
            throw new ConsoleError("takes a tile's x and y, or nothing to use the place open in Inspect or every place");

        var mirror = screen.Hud.Mirror;
        // only skateparks have a spell to start so far.
        if (tile is (int tx, int ty))
        {
            // InBounds is checked before Index, as in FireStart.
            if (!mirror.InBounds(tx, ty)
                || mirror.BuildingAt(mirror.Index(tx, ty)) is not { Kind: BuildingKind.Skatepark } building)
                throw new ConsoleError($"no place with an activity at ({tx}, {ty}): only skateparks have one so far");
            screen.MapView.Skaters.Start([building.Id]);
            return $"started skaters at the skatepark at ({building.X}, {building.Y}); run the game to see them move";
        }
        // Only skateparks are collected, since they are the only places with a spell to start.
        var places = mirror.Buildings.Where(b => b.Kind == BuildingKind.Skatepark).Select(b => (int)b.Id).ToList();
        if (places.Count == 0) return "no place in town has an activity to show";
        screen.MapView.Skaters.Start(places);
        return $"started skaters at {places.Count} {(places.Count == 1 ? "skatepark" : "skateparks")}; run the game to see them move";
    }

    private static string ActivityStop(ConsoleContext ctx, string[] args)
    {
        if (args.Length != 0) throw new ConsoleError("takes no arguments");
        // Stop reports how many spells it ended, and it only knows the ones started from the
        // console.
        int ended = ctx.Town.MapView.Skaters.Stop();
        return ended == 0 ? "no spells were started from the console" : $"ended {ended} {(ended == 1 ? "spell" : "spells")}";
    }

    /// <summary>Opens the Settings panel over the title screen, on the first group or the one given.</summary>
    private static string SettingsOpen(ConsoleContext ctx, string[] args)
    {
        // This uses ctx.Screen rather than ctx.Town, since it works only from the title screen.
        if (ctx.Screen is not TitleScreen title) throw new ConsoleError("needs the title screen");
        // With no group given, the panel opens on the first of GroupIds.
        string group = args.Length == 0 ? SettingsPanel.GroupIds[0] : OneOf(args, SettingsPanel.GroupIds, "group");
        title.OpenSettings(group);
        return "settings open on " + group;
    }

    /// <summary>Puts the hotbar back the way a fresh install has it.</summary>
    private static string HotbarReset(ConsoleContext ctx, string[] args)
    {
        Hotbar.Reset();
        return "hotbar reset: Road and Street in set 1, sets 1 and 2 shown";
    }

    /// <summary>Shows or hides the rendering numbers; with no argument, flips them.</summary>
    private static string Stats(ConsoleContext ctx, string[] args)
    {
        // With no argument, the console's current state is flipped. Otherwise only "on" or "off"
        // gets past OneOf.
        bool next = args.Length == 0 ? !ctx.Console.StatsShown : OneOf(args, OnOff, "choice") == "on";
        ctx.Console.ShowStats(next);
        return next ? "showing stats" : "stats off";
    }

    /// <summary>Every CanvasItem under the map, in draw order: its children and theirs, each with how deep it nests, so the list
    /// shows them indented under their group. Nodes whose name starts with @ are skipped.</summary>
    private static List<(CanvasItem Layer, int Depth)> Layers(Godot.Node map)
    {
        var found = new List<(CanvasItem, int)>();
        void Walk(Godot.Node node, int depth)
        {
            foreach (Godot.Node child in node.GetChildren())
            {
                // Godot gives nodes added without a name a generated one starting with @, so only
                // named layers show up here.
                if (child is not CanvasItem item || child.Name.ToString().StartsWith('@')) continue;
                found.Add((item, depth));
                // Only two levels are listed: the map's children at depth 0 and theirs at depth 1.
                // A child that isn't a CanvasItem is skipped along with everything under it.
                if (depth < 1) Walk(child, depth + 1);
            }
        }
        Walk(map, 0);
        return found;
    }

    /// <summary>The lower-cased names autocomplete offers for layer hide and layer show, in draw order; empty outside a town.</summary>
    private static IEnumerable<string> LayerNames() => Screen() is CityScreen town
        ? Layers(town.MapView).Select(l => l.Layer.Name.ToString().ToLowerInvariant())
        : [];

    private static CanvasItem Layer(ConsoleContext ctx, string[] args)
    {
        if (args.Length != 1) throw new ConsoleError("needs one layer's name; layer list lists them");
        // Layers lists a group before its children, so if a group and a layer share a name, the
        // group is the one picked.
        return Layers(ctx.Town.MapView).Select(l => l.Layer)
                   .FirstOrDefault(l => l.Name.ToString().Equals(args[0], StringComparison.OrdinalIgnoreCase))
            ?? throw new ConsoleError("no layer " + args[0] + "; layer list lists them");
    }

    private static string LayerList(ConsoleContext ctx, string[] args)
        => string.Join('\n', Layers(ctx.Town.MapView)
            .Select(l => $"{new string(' ', l.Depth * 2)}{l.Layer.Name}{(l.Layer.Visible ? "" : "  (hidden)")}"));

    private static string LayerHide(ConsoleContext ctx, string[] args)
    {
        var layer = Layer(ctx, args);
        layer.Visible = false;
        // The layer is added only once, so `layer show all` reports it once however often it was
        // hidden.
        if (!Hidden.Contains(layer)) Hidden.Add(layer);
        return $"hid {layer.Name}";
    }

    private static string LayerShow(ConsoleContext ctx, string[] args)
    {
        if (args.Length == 1 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            // Hidden can hold layers freed since they were hidden, and IsInstanceValid drops those
            // before Visible is read. Ones already shown some other way are left out of the
            // report. The list is copied before Clear, so every stale entry goes too.
            var shown = Hidden.Where(l => GodotObject.IsInstanceValid(l) && !l.Visible).ToList();
            Hidden.Clear();
            foreach (var layer in shown) layer.Visible = true;
            return shown.Count == 0 ? "no layer was hidden from the console" : "showed " + string.Join(", ", shown.Select(l => l.Name));
        }
        var wanted = Layer(ctx, args);
        wanted.Visible = true;
        // Showing one layer takes it off Hidden, so a later `layer show all` doesn't name it
        // again.
        Hidden.Remove(wanted);
        return $"showed {wanted.Name}";
    }

    /// <summary>The layers the console hid, for `layer show all`; freed ones are skipped there.</summary>
    private static readonly List<CanvasItem> Hidden = new();

    private static string HudShow(ConsoleContext ctx, string[] args)
    {
        string which = OneOf(args, HudShows, "thing to show");
        var town = ctx.Town;
        var hud = town.Hud;
        switch (which)
        {
            case "save": hud.ShowEvent(new HostError(HostFailure.Save, "Disk full")); break;
            case "load": hud.ShowEvent(new HostError(HostFailure.Load, "the save is from a newer version")); break;
            case "autosave": hud.ShowEvent(new AutosaveFailed("Disk full")); break;
            // The callback given here quits the game if the notice runs it.
            case "close": hud.CloseFailed("Disk full", () => town.GetTree().Quit()); break;
            case "bankrupt": hud.ShowEvent(new WentBankrupt()); break;
            // Started then saved, in this order, to play the Saving notice through from start to
            // end.
            case "saving":
                hud.ShowEvent(new AutosaveStarted());
                hud.ShowEvent(new TownAutoSaved());
                break;
        }
        return "showing " + which;
    }

    /// <summary>Writes a copy of the town the way a save does, leaving the town open and its own save alone.</summary>
    private static string CheckpointSave(ConsoleContext ctx, string[] args)
    {
        string name = CheckpointName(args);
        var town = ctx.Town;
        string path = Checkpoints.PathOf(name);
        // Existence is checked before SaveCopy, which creates the file, so the message can tell a
        // new checkpoint from a replaced one.
        bool exists = File.Exists(path);
        town.Host.SaveCopy(path);
        return (exists ? "replacing checkpoint " : "saving checkpoint ") + name;
    }

    /// <summary>Opens a checkpoint and plays it, with nothing it plays written anywhere.</summary>
    private static string CheckpointLoad(ConsoleContext ctx, string[] args)
    {
        string name = CheckpointName(args);
        string path = Checkpoints.PathOf(name);
        // A missing file is reported here as a console error, before Open is asked to do anything.
        if (!File.Exists(path)) throw new ConsoleError("no checkpoint " + name + "; checkpoint list lists them");
        ctx.Open(path);
        return "opening checkpoint " + name + "; nothing played is written";
    }

    /// <summary>Every checkpoint with its town's name, date, and population; a file that can't be read shows as such rather
    /// than hiding.</summary>
    private static string CheckpointList(ConsoleContext a, string[] args)
    {
        var names = Checkpoints.Names().ToList();
        if (names.Count == 0) return "no checkpoints in " + Checkpoints.Folder;
        int width = names.Max(n => n.Length);
        string lines = string.Join('\n', names.Select(name =>
        {
            try
            {
                var summary = Save.ReadSummary(Checkpoints.PathOf(name));
                // A town that was never founded has no name worth showing, so a placeholder stands
                // in.
                string called = summary.Founded ? summary.Name : "(not founded)";
                return $"{name.PadRight(width)}  {called}, {Names.Date(GameDate.FromTick(summary.Tick))}, {summary.Census.Population:N0} people";
            }
            catch (Exception e) when (e is IOException or InvalidDataException or SaveFormatException or System.Text.Json.JsonException)
            {
                return name.PadRight(width) + "  can't be read: " + e.Message;
            }
        }));
        return lines + "\nin " + Checkpoints.Folder;
    }

    /// <summary>The one checkpoint name a command needs, lower-cased and checked to be a valid name.</summary>
    private static string CheckpointName(string[] args)
    {
        if (args.Length != 1) throw new ConsoleError("needs one checkpoint name");
        // The name is lower-cased before it is checked and used as a path, so "Spring" and
        // "spring" are the same checkpoint file.
        string lower = args[0].ToLowerInvariant();
        if (!Checkpoints.IsName(lower)) throw new ConsoleError($"{args[0]} isn't a name: use letters, digits, and dashes");
        return lower;
    }

    /// <summary>The one of several words a group command needs, checked against what it may be; the lower-cased word, which
    /// every command that takes one already cares about being.</summary>
    private static string OneOf(string[] args, string[] choices, string what)
    {
        string list = string.Join(", ", choices);
        if (args.Length != 1) throw new ConsoleError($"needs one {what}: {list}");
        // Choices must be lower case to match. The error repeats the word as it was typed.
        string lower = args[0].ToLowerInvariant();
        return Array.Exists(choices, c => c == lower) ? lower : throw new ConsoleError($"no {what} {args[0]}; they are {list}");
    }

    /// <summary>The one word a mail command needs, checked against the letters there are: the words are lower case, and an unknown
    /// one gets a message naming the ones there are.</summary>
    private static string LetterId(string[] args)
    {
        if (args.Length != 1) throw new ConsoleError("needs one letter's id: " + string.Join(", ", Milestones.Letters));
        // The id is lower-cased before the lookup, so the keys of MailWindow.Letters are matched
        // in lower case only.
        string id = args[0].ToLowerInvariant();
        if (MailWindow.Letters.ContainsKey(id)) return id;
        throw new ConsoleError($"no letter {args[0]}; the ids are " + string.Join(", ", Milestones.Letters));
    }
}
