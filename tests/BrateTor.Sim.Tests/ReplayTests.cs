/*
 * Tests replay recording and playback. Record steps a city tick by tick and hands each tick's
 * commands to a ReplayRecorder before applying them; RoundTrip writes the result to a memory
 * stream and reads it back. A replayed run must reach the same StateHash as the city that was
 * recorded. Old replays are brought forward on read, and entries out of tick order or past the end
 * are refused.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace BrateTor.Sim.Tests;

public class ReplayTests
{
    private static ReplayFile Record(City city, int ticks, Dictionary<int, Command[]> script)
    {
        var recorder = new ReplayRecorder(city);
        while (city.Tick < ticks)
        {
            // Every tick is recorded, with an empty array when the script has nothing for it, and
            // Record runs before Step with the tick the commands will run at.
            Command[] commands = script.GetValueOrDefault(city.Tick, []);
            recorder.Record(city.Tick, commands);
            city.Step(commands);
        }
        return recorder.Finish(city);
    }

    private static ReplayFile RoundTrip(ReplayFile replay)
    {
        var stream = new MemoryStream();
        Replay.Write(replay, stream);
        // Rewind, so Read starts from the first byte written.
        stream.Position = 0;
        return Replay.Read(stream);
    }

    [Fact]
    public void RecordedRunReplaysToTheSameState()
    {
        City city = SaveTests.Blank();
        var script = new Dictionary<int, Command[]>
        {
            [0] = SaveTests.Founding(),
            [3] = [new SetTaxRateCmd(Zone.Housing, 9), new NameCityCmd("Elsewhere")],
            [40] = [new ZoneCmd(new Rect(20, 25, 8, 2), Zone.Housing, Density.Single), new DezoneCmd(new Rect(6, 25, 2, 2))],
            [41] = [new BulldozeCmd(new Rect(30, 24, 2, 1)), new DevStopFiresCmd(), new DevSendMailCmd("zoning")],
            [90] = [new ClearTreesCmd([new Tile(10, 10)]), new TerraformCmd(LandOp.Raise, new Rect(40, 40, 2, 2))],
        };

        ReplayFile replay = RoundTrip(Record(city, 150, script));

        // Empty ticks add no entries: the replay holds one entry per scripted command, 4 + 2 + 2 +
        // 3 + 2 = 13 here.
        Assert.Equal(script.Values.Sum(c => c.Length), replay.Commands.Length);
        // Run rebuilds a city from the replay's starting save and reapplies every command at its
        // tick; the hash must match the recorded city.
        Assert.Equal(StateHash.Of(city), StateHash.Of(Replay.Run(replay)));
    }

    [Fact]
    public void OldReplayGetsItsDensitiesRenamed()
    {
        // One tick is enough: the replay holds just this zoning command at tick 0, whose density
        // field is rewritten below.
        ReplayFile replay = Record(SaveTests.Blank(), 1,
            new() { [0] = [new ZoneCmd(new Rect(6, 20, 4, 4), Zone.Housing, Density.Single)] });
        var stream = new MemoryStream();
        Replay.Write(replay, stream);
        JsonNode json = JsonNode.Parse(stream.ToArray())!;
        // Format 60 makes Read treat the replay as old, so it renames the old density value
        // "medium" to WalkUp.
        json["start"]!["format"] = 60;
        json["commands"]![0]!["command"]!["density"] = "medium";

        ReplayFile read = Replay.Read(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json.ToJsonString())));

        Assert.Equal(Density.WalkUp, Assert.IsType<ZoneCmd>(read.Commands[0].Command).Density);
    }

    [Fact]
    public void ReplayOutsideItsTicksIsRefused()
    {
        SaveFile start = Save.Capture(SaveTests.Blank());
        Command pause = new DevStopFiresCmd();

        // Entries must come in tick order (5 then 2 fails) and lie before the replay's end tick
        // (an entry at 10 with end 10 fails).
        Assert.Throws<InvalidDataException>(() => Replay.Run(new ReplayFile(start, 10, [new(5, pause), new(2, pause)])));
        Assert.Throws<InvalidDataException>(() => Replay.Run(new ReplayFile(start, 10, [new(10, pause)])));
    }
}
