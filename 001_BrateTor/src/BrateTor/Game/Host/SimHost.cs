using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using BrateTor.Sim;

namespace BrateTor.Game.Host;

/// <summary>The sim, talking across a boundary.
///
/// The sim runs on a background thread and the game runs on the main one, so
/// what crosses between them has to be serialisable. Commands in, snapshots and
/// events out. And for this to be a boundary rather than a seam, a test has to be
/// able to cross it without Godot in the build — this class and <see cref="Snapshot"/>
/// are the two halves of it.
///
/// Speed is this layer's, not Godot's: Godot's own clock is an ordinary node's
/// _Process, and an engine scene is allowed to run at any frame rate.</summary>
public sealed class SimHost : IDisposable
{
    /// <summary>
    /// At most this many ticks run per pass. At X3 that is under half a second of game time.
    /// </summary>
    private const int MaxCatchUpTicks = 8;
    private const double AutosaveSeconds = 300;

    /// <summary>Requests arrive from the main thread, so they queue and are taken
    /// at a tick boundary.</summary>
    private abstract record Message;
    private sealed record CommandMsg(Command Command) : Message;
    private sealed record SpeedMsg(Speed Speed) : Message;
    private sealed record SaveMsg : Message;
    private sealed record AutosaveMsg : Message;
    private sealed record CopyMsg(string Path) : Message;
    private sealed record LoadMsg(string Path) : Message;
    private sealed record WatchMsg(Tile? Tile) : Message;
    private sealed record WatchJobsMsg(bool On) : Message;
    private sealed record StopMsg : Message;

    /// <summary>The sim's ticks per second at each <see cref="Speed"/>, and zero
    /// while the sim waits. Only the host speaks ticks; what the player chose is
    /// <see cref="Speed"/>.</summary>
    public static int TicksPerSecond(Speed speed) => speed switch
    {
        Speed.X1 => 2,
        Speed.X2 => 6,
        Speed.X3 => 18,
        _ => 0,
    };

    private readonly ConcurrentQueue<Message> _messages = new();
    private readonly ConcurrentQueue<SimEvent> _events = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private readonly string? _savePath;
    /// <summary>
    /// This is touched only on the sim thread. Commands reach it through _messages.
    /// </summary>
    private readonly List<Command> _commands = new();

    private Snapshot? _pending;
    private int _routesSent = -1;
    private int _factsSent = -1;
    private int _jobsSent = -1;
    private Tile? _watch;
    private bool _watchJobs;
    private bool _unsaved;
    private bool KeepsCity => _savePath != null && _city.Founded;
    private City _city;
    private Speed _speed;

    public SimHost(City city, string? savePath)
    {
        _city = city;
        _savePath = savePath;
        // An unfounded town starts paused in Waiting, and the loop lifts it to X1 once the town is
        // founded.
        _speed = city.Founded ? Speed.X1 : Speed.Waiting;
        _thread = new Thread(Run) { Name = "Sim", IsBackground = true };
    }

    public void Start()
    {
        // Before the thread, where nothing else runs yet.
        _city.CheckRoadOut();
        // The first full snapshot is already pending before the thread exists, so the display has
        // something on its first take.
        Publish(full: true);
        _thread.Start();
    }

    /// <summary>Enqueue a command for the next tick boundary.</summary>
    public void Enqueue(Command command) => Send(new CommandMsg(command));

    /// <summary>Queued like every other request, so it takes effect between ticks —
    /// and so what the player picks at a tick boundary is what the sim does next.</summary>
    public void SetSpeed(Speed speed) => Send(new SpeedMsg(speed));

    /// <summary>Keep the town, at the path it was opened from.
    /// Queued for a tick boundary — what was chosen then is what gets written.</summary>
    public void Save() => Send(new SaveMsg());
    /// <summary>The autosave — the same writing, with its own events.</summary>
    public void Autosave() => Send(new AutosaveMsg());

    /// <summary>Write a copy, to a chosen path, without becoming the open town.
    /// Queued, so what was chosen at a tick boundary is what gets written.</summary>
    public void SaveCopy(string path) => Send(new CopyMsg(path));

    /// <summary>Put another town in, whole, and forget the queued commands.
    /// Queued for a tick boundary like the rest.</summary>
    public void Load(string path) => Send(new LoadMsg(path));

    /// <summary>One lot's story, from the next tick on. A tile outside the map
    /// says no one is watching.</summary>
    public void WatchRoutes(Tile? tile) => Send(new WatchMsg(tile));
    /// <summary>The town's labour market, from the next tick on. It rides the
    /// snapshots for as long as it is asked for.</summary>
    public void WatchJobs(bool on) => Send(new WatchJobsMsg(on));

    /// <summary>The newest snapshot, or null if nothing new has been published
    /// since the last call — the consumer keeps applying the one it has.</summary>
    public Snapshot? TakeSnapshot() => Interlocked.Exchange(ref _pending, null);

    /// <summary>The next event the sim raised, if any.</summary>
    public bool TryTakeEvent(out SimEvent e) => _events.TryDequeue(out e);

    /// <summary>Direct access is only valid while the thread has been stopped —
    /// the tests drive the sim synchronously and never start one.</summary>
    public City City => _thread.IsAlive
        ? throw new InvalidOperationException("the sim thread still runs")
        : _city;

    public void Dispose()
    {
        // A thread that never started, or has already ended, gets no stop message. Joining is only
        // needed while it runs.
        if (_thread.IsAlive)
        {
            Send(new StopMsg());
            _thread.Join();
        }
        // This is disposed only after the thread has ended, because Run waits on it.
        _wake.Dispose();
    }

    private void Send(Message message)
    {
        _messages.Enqueue(message);
        _wake.Set();
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double nextTick = 0;
        double nextAutosave = AutosaveSeconds;

        while (true)
        {
            bool published = false;
            while (_messages.TryDequeue(out var message))
            {
                switch (message)
                {
                    case StopMsg:
                        // Messages queued behind the stop are never processed.
                        return;
                    case CommandMsg c:
                        _commands.Add(c.Command);
                        break;
                    case SpeedMsg s:
                        // Speed only, no clock rebase: the clock starts running
                        // again only when the tick rate goes from zero to something.
                        if (TicksPerSecond(_speed) == 0 && TicksPerSecond(s.Speed) > 0)
                            nextTick = clock.Elapsed.TotalSeconds;
                        published |= _speed != s.Speed;
                        _speed = s.Speed;
                        break;
                    case SaveMsg:
                        SaveCity();
                        break;
                    // A requested autosave writes whether or not anything changed. Only the timed
                    // one checks _unsaved.
                    case AutosaveMsg:
                        AutosaveCity();
                        break;
                    case CopyMsg c:
                        CopyCity(c.Path);
                        break;
                    case WatchMsg w:
                        _watch = w.Tile;
                        // Setting this to -1 makes the next publish send routes for the newly
                        // watched tile, even if the commuters have not changed.
                        _routesSent = -1;
                        published = true;
                        break;
                    case WatchJobsMsg w:
                        _watchJobs = w.On;
                        _jobsSent = -1;
                        // Switching the market off needs no snapshot, because the next ones simply
                        // stop carrying it.
                        published |= w.On;
                        break;
                    case LoadMsg l:
                        if (LoadCity(l.Path))
                        {
                            // The loaded town's ticks are paced from now, not from where the old
                            // town's schedule had reached.
                            nextTick = clock.Elapsed.TotalSeconds;
                            _city.CheckRoadOut();
                            Publish(full: true);
                        }
                        break;
                }
            }

            if (_commands.Count > 0)
            {
                // Applied as given: a pick the city no longer fits comes back
                // refused rather than adjusted.
                foreach (var command in _commands) _city.Apply(command);
                _commands.Clear();
                // The pick itself is the change, not only what it may have set off.
                _city.RunStaleChecks();
                _unsaved = true;
                published = true;
                // With no ticks running the facts step does not move, so the
                // labour market is sent again by hand.
                if (TicksPerSecond(_speed) == 0) _jobsSent = -1;
            }

            // Waiting ends once there is a town to run.
            if (_speed == Speed.Waiting && _city.Founded)
            {
                _speed = Speed.X1;
                nextTick = clock.Elapsed.TotalSeconds;
                published = true;
            }

            // Ticks are paced by their own clock and capped per pass, so one slow
            // frame or one long pause cannot turn into a burst of them.
            int rate = TicksPerSecond(_speed);
            if (rate > 0)
            {
                double now = clock.Elapsed.TotalSeconds;
                int ran = 0;
                while (now >= nextTick && ran < MaxCatchUpTicks)
                {
                    _city.Step(null);
                    _unsaved = true;
                    // Advancing from the previous due time, rather than from now, keeps the
                    // cadence steady. At X1 that is exactly one tick every 0.5 s.
                    nextTick += 1.0 / rate;
                    ran++;
                    published = true;
                }
                // Behind is behind: skipping ahead replaces the missed ticks.
                if (now >= nextTick) nextTick = now;
            }

            if (clock.Elapsed.TotalSeconds >= nextAutosave)
            {
                // The periodic write, only when something changed and there is
                // a file to keep it in.
                if (_unsaved && KeepsCity) AutosaveCity();
                // The timer restarts even when nothing was written, so a skipped autosave waits
                // another full five minutes.
                nextAutosave = clock.Elapsed.TotalSeconds + AutosaveSeconds;
            }

            if (published)
            {
                // Events are forwarded only on passes that publish, so they arrive together with
                // the snapshot they belong to.
                foreach (var e in _city.DrainEvents()) _events.Enqueue(e);
                Publish(full: false);
            }

            // Sleep until the next tick is due, the next save, or new work —
            // whichever comes first.
            double due = rate > 0 ? Math.Min(nextTick, nextAutosave) : nextAutosave;
            // This converts to milliseconds and clamps at zero, so an overdue tick waits 0 ms.
            // While the rate is zero, only a message or the autosave wakes the thread.
            _wake.WaitOne(Math.Max(0, (int)((due - clock.Elapsed.TotalSeconds) * 1000)));
        }
    }

    private void Publish(bool full)
    {
        var shot = Snapshot.Capture(_city, _speed, full);
        // A lot's story rides only when the commuters have changed, and only
        // for a watched tile that lies on the map.
        if (full || _routesSent != _city.Commuters.Version)
        {
            var map = _city.Map;
            shot.Routes = _watch is { } tile && map.InBounds(tile.X, tile.Y)
                ? RouteView.At(map, _city.Lots, _city.Commuters,
                    map.Index(tile.X, tile.Y), _city.ShopRoutes, _city.Freight)
                : RouteView.None;
            shot.Commutes = _city.Commuters.ByAnchor();
            _routesSent = _city.Commuters.Version;
        }
        // The town's facts, once every thirty ticks rather than every tick, and
        // whenever the snapshot is a full one.
        int factsStep = (_city.Tick + 30 - 1) / 30;
        if (full || factsStep != _factsSent)
        {
            shot.Facts = TownFacts.Of(_city);
            _factsSent = factsStep;
        }
        // The labour market, on the facts' cadence, but only while it is watched.
        if (_watchJobs && (full || factsStep != _jobsSent))
        {
            shot.JobReach = JobReach.Of(_city);
            _jobsSent = factsStep;
        }
        // A snapshot not yet taken is folded into the new one.
        var pending = Interlocked.Exchange(ref _pending, null);
        if (pending != null) shot.MergeOlder(pending);
        Interlocked.Exchange(ref _pending, shot);
    }

    private void SaveCity()
    {
        try
        {
            WriteSave();
            _events.Enqueue(new TownSaved());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _events.Enqueue(new HostError(HostFailure.Save, e.Message));
        }
    }

    private void AutosaveCity()
    {
        try
        {
            // No start event when there is nowhere to save to: the write then
            // does nothing either.
            if (KeepsCity) _events.Enqueue(new AutosaveStarted());
            WriteSave();
            _events.Enqueue(new TownAutoSaved());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _events.Enqueue(new AutosaveFailed(e.Message));
        }
    }

    private void CopyCity(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // GetDirectoryName returns empty for a bare file name, and then there is no folder to
            // create.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            BrateTor.Sim.Save.WriteFile(_city, path);
            // A null message marks a successful copy.
            _events.Enqueue(new CopySaved(path, null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _events.Enqueue(new CopySaved(path, e.Message));
        }
    }

    /// <summary>The keeping, to the file the sim opened — or nothing, where there
    /// is no file to keep.</summary>
    private void WriteSave()
    {
        // With no path or no founded town, nothing is written and _unsaved stays set.
        if (!KeepsCity) return;
        BrateTor.Sim.Save.WriteFile(_city, _savePath!);
        RegionFolder.PublishCrossings(_savePath!, _city);
        _unsaved = false;
        // This runs only after a successful write. If the write throws, the old autosave is kept.
        DeleteOldAutosave();
    }

    /// <summary>The old autosave beside the file goes once the file is written.
    /// No file there is not a failure.</summary>
    private void DeleteOldAutosave()
    {
        // File.Delete does not throw for a missing file. Other I/O failures here are swallowed so
        // that a successful save still reports success.
        try { File.Delete(BrateTor.Sim.Save.OldAutosavePath(_savePath!)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private bool LoadCity(string path)
    {
        try
        {
            var city = BrateTor.Sim.Save.ReadFile(path, null);
            RegionFolder.SettleCrossings(path, city);
            _city = city;
            // Queued commands are cleared only when the load succeeds, so a failed load leaves the
            // current town and its queue as they were.
            _commands.Clear();
            _unsaved = false;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or SaveFormatException or JsonException)
        {
            _events.Enqueue(new HostError(HostFailure.Load, e.Message));
            return false;
        }
    }
}
