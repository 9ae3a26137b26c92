using System.Diagnostics;

// Each game runs the sim in real time: one at a time, so that a slow machine doesn't starve them.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrateTor.Game.Tests;

/// <summary>One run of the game in the host (stubs/GodotHost), as a person starts it: input lines in,
/// what it printed and how it ended out.</summary>
public sealed class Game
{
    public int ExitCode { get; private init; }
    public string Output { get; private init; } = "";
    public string Errors { get; private init; } = "";
    public string UserFolder { get; private init; } = "";

    /// <summary>A fresh user:// folder.</summary>
    public static string NewUserFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bratetor-game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs the game on the input; arguments before a "--" among them are the host's, the rest the game's.</summary>
    public static Game Run(string input, params string[] args) => RunIn(NewUserFolder(), input, args);

    public static Game RunIn(string userFolder, string input, params string[] args)
    {
        int split = Array.IndexOf(args, "--");
        var hostArgs = split < 0 ? [] : args[..split];
        var gameArgs = split < 0 ? args : args[(split + 1)..];
        string script = Path.Combine(userFolder, "..", Path.GetFileName(userFolder) + ".input");
        File.WriteAllText(script, input);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GodotHost.dll"));
        foreach (var a in hostArgs.Concat(["--input", script, "--user", userFolder, "--"]).Concat(gameArgs)) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(8)))
        {
            process.Kill(true);
            throw new TimeoutException("the game did not end:\n" + output.Result + errors.Result);
        }
        return new Game { ExitCode = process.ExitCode, Output = output.Result, Errors = errors.Result, UserFolder = userFolder };
    }

    /// <summary>What each "show" printed, in order.</summary>
    public List<List<string>> Shows
    {
        get
        {
            var shows = new List<List<string>>();
            List<string>? current = null;
            foreach (var line in Output.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line == "> show") shows.Add(current = new());
                else if (current != null && line.StartsWith("  ")) current.Add(line.Trim());
                else if (line.StartsWith("> ")) current = null;
            }
            return shows;
        }
    }

    public override string ToString() => $"exit {ExitCode}\n{Output}\n{Errors}";
}
