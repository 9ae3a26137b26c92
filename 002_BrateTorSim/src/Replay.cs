using System.IO;
using System.Text.Json;

namespace BrateTor.Sim;

/// <summary>One command and the tick it applies on.</summary>
public sealed record ReplayEntry(int Tick, Command Command);

/// <summary>
/// A run's start save, every command it applied, and the tick it stopped at - replaying
/// <see cref="Commands"/> from <see cref="Start"/> up to <see cref="EndTick"/> reaches the
/// same city.
/// </summary>
public sealed record ReplayFile(SaveFile Start, int EndTick, ReplayEntry[] Commands);

/// <summary>Collects one run's commands as their ticks apply.</summary>
public sealed class ReplayRecorder
{
    private readonly SaveFile _start;
    private readonly List<ReplayEntry> _commands = [];

    /// <summary>
    /// The start is captured when the recorder is built, so it must exist before the first recorded
    /// tick.
    /// </summary>
    public ReplayRecorder(City city) => _start = Save.Capture(city);

    /// <summary>Records what one tick read, stamped with the tick it applies on.</summary>
    public void Record(int tick, IReadOnlyList<Command> commands)
    {
        foreach (Command command in commands)
        {
            // A tick's commands keep the order they were read in.
            _commands.Add(new ReplayEntry(tick, command));
        }
    }

    /// <summary>The run so far - leaving the recorder untouched.</summary>
    public ReplayFile Finish(City city) => new(_start, city.Tick, [.. _commands]);
}

public static class Replay
{
    /// <summary>Runs a replay from its start save up to the tick it was recorded to.</summary>
    public static City Run(ReplayFile replay, Tuning? tuning = null)
    {
        var city = Save.Restore(replay.Start, tuning);
        var commands = replay.Commands ?? [];
        // Ticks must never decrease. Commands sharing a tick replay in stored order.
        for (int index = 1; index < commands.Length; index++)
        {
            if (commands[index].Tick < commands[index - 1].Tick)
            {
                throw new InvalidDataException("replay commands are out of tick order");
            }
        }

        // A command at or after EndTick would never run, because the loop stops there.
        if (commands.Length > 0 && (commands[0].Tick < city.Tick || commands[^1].Tick >= replay.EndTick))
        {
            throw new InvalidDataException("replay command outside the replay's ticks");
        }

        int next = 0;
        var batch = new List<Command>();
        while (city.Tick < replay.EndTick)
        {
            batch.Clear();
            // Every command stamped with the current tick goes into one batch. Ticks without
            // commands still step with an empty batch.
            while (next < commands.Length && commands[next].Tick == city.Tick)
            {
                batch.Add(commands[next++].Command);
            }

            // Step must advance city.Tick, or this loop never ends.
            city.Step(batch);
        }

        return city;
    }

    public static void Write(ReplayFile replay, Stream stream) =>
        JsonSerializer.Serialize(stream, replay, SimJson.Options);

    /// <summary>Reads a replay, bringing older formats forward - see
    /// <see cref="SaveMigration"/>.</summary>
    public static ReplayFile Read(Stream stream) => SaveMigration.ReadReplay<ReplayFile>(stream);
}
