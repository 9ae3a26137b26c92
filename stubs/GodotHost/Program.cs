// Stands in for the Godot engine's executable: it reads the engine's own options, maps res:// and user://,
// makes the root window and the scene tree, adds the game's Main, and runs frames in real time until the
// game quits. A person's input comes in as lines (see Player.cs).
//
//   GodotHost [--input FILE] [--user DIR] [--res DIR] [--size WxH] [--max-fps N] [--adapter NAME] [-- game args]
using System.Reflection;
using Godot;

namespace GodotHost;

public static class Program
{
    /// <summary>How long a game may take to quit once its window has been closed.</summary>
    static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(30);

    public static int Main(string[] args)
    {
        string? input = null, user = null, res = null;
        var size = new Vector2I(1280, 720);
        int split = Array.IndexOf(args, "--");
        var own = split < 0 ? args : args[..split];
        for (int i = 0; i < own.Length; i++)
        {
            string Next() => i + 1 < own.Length ? own[++i] : throw new ArgumentException(own[i] + " needs a value");
            switch (own[i])
            {
                case "--input": input = Next(); break;
                case "--user": user = Next(); break;
                case "--res": res = Next(); break;
                case "--size":
                    var wh = Next().Split('x');
                    size = new Vector2I(int.Parse(wh[0]), int.Parse(wh[1]));
                    break;
                case "--max-fps": Engine.MaxFps = int.Parse(Next()); break;
                case "--adapter": RenderingServer.HostVideoAdapterName = Next(); break;
                default:
                    Console.Error.WriteLine($"host: unknown option {own[i]} (game arguments go after --)");
                    return 2;
            }
        }
        OS.HostUserArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
        ProjectSettings.HostResourceRoot = Path.GetFullPath(res ?? DefaultResourceRoot());
        user ??= Path.Combine(Path.GetTempPath(), "godothost-user-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(user);
        ProjectSettings.HostUserRoot = Path.GetFullPath(user);
        Console.Error.WriteLine($"host: res:// = {ProjectSettings.HostResourceRoot}, user:// = {ProjectSettings.HostUserRoot}");

        var lines = input == null ? Lines.FromConsole() : Lines.FromFile(input);
        return Run(size, lines);
    }

    static int Run(Vector2I size, Lines lines)
    {
        var tree = new SceneTree();
        tree.Root.Size = size;
        // As the engine does, what the game throws while starting is printed, and the frames go on.
        try { tree.Root.AddChild(new BrateTor.Game.Main { Name = "Main" }); }
        catch (Exception e) { GD.PushError(e.ToString()); }

        var player = new Player(tree, lines);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        int code = 0;
        while (true)
        {
            if (!player.Step())
            {
                if (player.Failed) { code = 3; break; }
                // The person is done: the window is closed, as when they close it.
                if (player.ClosedAt == null) player.Close();
            }
            if (player.ClosedAt is { } since && DateTime.UtcNow - since > CloseGrace)
            {
                Console.Error.WriteLine("host: the game did not quit after its window was closed");
                code = 4;
                break;
            }
            double now = clock.Elapsed.TotalSeconds;
            if (tree._Process(now - last)) break;
            last = now;
            double frame = 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60);
            double wait = last + frame - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        tree._Finalize();
        Console.Out.Flush();
        return code != 0 ? code : OS.ExitCode;
    }

    /// <summary>001_BrateTor/, where the game's project.godot is: beside the sources this host was built from.</summary>
    static string DefaultResourceRoot()
    {
        var built = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GameFolder")?.Value;
        if (built != null && File.Exists(Path.Combine(built, "project.godot"))) return built;
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        {
            var game = Path.Combine(dir.FullName, "001_BrateTor");
            if (File.Exists(Path.Combine(game, "project.godot"))) return game;
        }
        return Directory.GetCurrentDirectory();
    }
}

/// <summary>The person's input lines, from a file or, as they come, from standard input.</summary>
public sealed class Lines
{
    readonly System.Collections.Concurrent.BlockingCollection<string> _queue = new();

    public static Lines FromFile(string path)
    {
        var lines = new Lines();
        foreach (var line in File.ReadAllLines(path)) lines._queue.Add(line);
        lines._queue.CompleteAdding();
        return lines;
    }

    public static Lines FromConsole()
    {
        var lines = new Lines();
        new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line) lines._queue.Add(line);
            lines._queue.CompleteAdding();
        }) { IsBackground = true }.Start();
        return lines;
    }

    /// <summary>The next line if one is there; ended when there will be no more.</summary>
    public bool TryTake(out string line, out bool ended)
    {
        ended = false;
        if (_queue.TryTake(out line!)) return true;
        ended = _queue.IsCompleted;
        return false;
    }
}
