namespace BrateTor.Game.Dev;

/// <summary>An error a console command reports to the player.</summary>
public sealed class ConsoleError(string message) : Exception(message);

/// <summary>Where the commands look for things: the screen the console was opened over, the console itself, and how a command opens a town by name.</summary>
public sealed class ConsoleContext(Godot.Node screen, Action<string>? open = null, DevConsole? console = null)
{
    public Godot.Node Screen { get; } = screen;
    /// <summary>
    /// Checked at construction, so a context without a console can never exist.
    /// </summary>
    public DevConsole Console { get; } = console ?? throw new ConsoleError("needs the console");
    /// <summary>
    /// This fallback throws only when invoked. The context still builds where no opener is given,
    /// and only commands that open a town fail.
    /// </summary>
    public Action<string> Open { get; } = open ?? (_ => throw new ConsoleError("can't open a town from here"));

    /// <summary>
    /// Checked on each access rather than at construction, so commands that don't touch the town
    /// run over any screen.
    /// </summary>
    public CityScreen Town => Screen as CityScreen ?? throw new ConsoleError("needs a town open");
}

/// <summary>One console command: its name, usage and help text. Run returns its output text and throws <see cref="ConsoleError"/> for errors the player needs to see. Args is an optional source of argument values.</summary>
public sealed record ConsoleCommand(string Name, string Usage, string Help,
    Func<ConsoleContext, string[], string> Run, Func<IEnumerable<string>>? Args = null);
