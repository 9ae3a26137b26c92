/*
 * Plays background music by scene from a music library. Three tracks, each with its own
 * AudioStreamPlayer child, hold the title, region and town songs, and only the track for the
 * current Scene is meant to sound. Setting Scene or changing settings runs Apply, which rescans
 * when the music folder changed and otherwise fades the other tracks out before the current one
 * resumes or starts. Song lists and song data are read on the thread pool and handed back to the
 * main thread with CallDeferred. A shared generation counter drops results from an older scan, or
 * from after the node left the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace BrateTor.Game;

/// <summary>Plays the mod's songs: one title song, one region song, then the town folder's songs
/// shuffled, every song once before any repeats.</summary>
public partial class MusicPlayer : Node
{
    /// <summary>
    /// Length of the volume fade when a track stops being wanted; the current scene's track waits
    /// this long before it starts.
    /// </summary>
    private const double FadeSeconds = 0.6;

    private readonly Dictionary<MusicScene, Track> _tracks;

    private MusicLibrary? _library;
    /// <summary>
    /// Bumped by each rescan and on leaving the tree; background work captures it and discards its
    /// result once it no longer matches.
    /// </summary>
    private int _generation;
    private MusicScene _scene;
    /// <summary>
    /// Starts empty, so the first Apply only scans when a music folder is set.
    /// </summary>
    private string _folder = "";

    public MusicPlayer()
    {
        // Title and region tracks restart their song from the beginning when the player comes back
        // to them; the town track resumes where it was paused.
        _tracks = new()
        {
            [MusicScene.Title] = new Track(this, rewind: true),
            [MusicScene.Region] = new Track(this, rewind: true),
            [MusicScene.Town] = new Track(this, rewind: false),
        };
    }

    public MusicScene Scene
    {
        get => _scene;
        set
        {
            _scene = value;
            Apply();
        }
    }

    public override void _Ready()
    {
        foreach (var track in _tracks.Values)
            AddChild(track.Player);
        Settings.Changed += Apply;
        Apply();
    }

    public override void _ExitTree()
    {
        Settings.Changed -= Apply;
        _generation++;
        foreach (var track in _tracks.Values)
            track.Release();
    }

    private void Apply()
    {
        // A changed folder replaces every song; the Apply run when Rescan's results arrive picks
        // up the scene, so nothing more is done here.
        if (Settings.MusicFolder != _folder)
        {
            _folder = Settings.MusicFolder;
            Rescan();
            return;
        }
        foreach (var (scene, track) in _tracks)
            if (scene != _scene)
                track.Apply(wanted: false);
        // Hold off the switch while another track fades out, so the songs don't play over each
        // other; the end of that fade applies again.
        if (_tracks.TryGetValue(_scene, out var current))
            current.Apply(wanted: true, wait: OthersFading(current));
    }

    private void Rescan()
    {
        // Incrementing first invalidates any scan or song load still running for the old folder;
        // Reset empties every track so nothing plays meanwhile.
        var generation = ++_generation;
        foreach (var track in _tracks.Values)
            track.Reset([]);
        _library = null;
        var folder = _folder;
        if (folder == "")
            return;
        // The continuation is applied only if no newer scan or exit has happened and the zip could
        // be opened.
        _ = Task.Run(() => FindSongs(folder)).ContinueWith(found => Callable.From(() =>
        {
            if (generation != _generation || found.Result is not var (library, tracks))
                return;
            _library = library;
            foreach (var (scene, songs) in tracks)
                _tracks[scene].Reset(songs);
            Apply();
        }).CallDeferred());
    }

    /// <summary>The songs in <paramref name="folder"/> from the zip's manifest, or <c>null</c>
    /// when it can't be opened. A scene with no readable files comes back with no songs; the
    /// warning is given here, where the file can be named.</summary>
    private static (MusicLibrary Library, Dictionary<MusicScene, List<string>> Tracks)? FindSongs(
        string folder)
    {
        MusicLibrary library;
        try
        {
            library = MusicLibrary.Open(folder);
        }
        catch (Exception e)
        {
            GD.PushWarning($"Can't read the music zip {folder}: {e.Message}");
            return null;
        }
        var manifest = MusicManifest.Read(library, GD.PushWarning);
        var town = new List<string>();
        try
        {
            // A failure partway leaves town as the empty list, so the title and region songs still
            // load.
            town = [.. library.FilesUnder(manifest.TownFolder).Where(IsSong)];
            if (town.Count == 0)
                GD.PushWarning("No MP3, Ogg, or WAV files in the town music folder "
                    + library.Describe(manifest.TownFolder));
        }
        catch (Exception e)
        {
            GD.PushWarning("Can't read the town music folder "
                + library.Describe(manifest.TownFolder) + ": " + e.Message);
        }
        return (library, new Dictionary<MusicScene, List<string>>
        {
            [MusicScene.Title] = OneSong(library, manifest.TitleSong, "title"),
            [MusicScene.Region] = OneSong(library, manifest.RegionSong, "region"),
            [MusicScene.Town] = town,
        });
    }

    private static List<string> OneSong(MusicLibrary library, string? song, string what)
    {
        if (song is null)
            return [];
        // The manifest's song is used only if it exists as a file with a song extension; otherwise
        // that scene gets no songs.
        if (library.IsFile(song) && IsSong(song))
            return [song];
        GD.PushWarning($"The {what} music {library.Describe(song)} isn't an MP3, Ogg, or WAV file there");
        return [];
    }

    private bool OthersFading(Track track) => _tracks.Values.Any(t => !ReferenceEquals(t, track) && t.Fading);

    private static bool IsSong(string path) => MusicCatalog.IsSong(path);

    /// <summary>The song at <paramref name="path"/>, read from <paramref name="library"/> into
    /// memory. A file its own format doesn't decode becomes <c>null</c>.</summary>
    public static AudioStream? Read(MusicLibrary library, string path)
    {
        try
        {
            var data = library.Read(path);
            // The decoder is chosen from the lower-cased extension, so SONG.OGG and song.ogg both
            // load; any other extension gives null.
            var stream = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp3" => (AudioStream?)AudioStreamMP3.LoadFromBuffer(data),
                ".ogg" => AudioStreamOggVorbis.LoadFromBuffer(data),
                ".wav" => AudioStreamWav.LoadFromBuffer(data),
                _ => null,
            };
            if (stream is null)
                GD.PushWarning("Can't play the song " + library.Describe(path) + "; skipping it");
            return stream;
        }
        catch (Exception e)
        {
            GD.PushWarning($"Can't play the song {library.Describe(path)}: {e.Message}; skipping it");
            return null;
        }
    }

    /// <summary>One scene's player and shuffled songs.</summary>
    private sealed class Track
    {
        private readonly MusicPlayer _owner;
        private readonly bool _rewind;
        private readonly Random _random = new();
        private readonly Queue<string> _queue = new();
        private List<string> _songs = [];
        /// <summary>
        /// Kept so Shuffle can stop it from opening the next lap.
        /// </summary>
        private string? _last;
        /// <summary>
        /// Set while a song is being read, so PlayNext can't start a second load before the first
        /// lands.
        /// </summary>
        private bool _loading;
        private bool _wanted;
        /// <summary>
        /// Set when the track goes from wanted to unwanted, and consumed by the next real resume so
        /// a rewinding track restarts its song.
        /// </summary>
        private bool _left;
        private Tween? _fade;

        public AudioStreamPlayer Player { get; } = new() { Bus = "Master" };

        public Track(MusicPlayer owner, bool rewind)
        {
            _owner = owner;
            _rewind = rewind;
            Player.Finished += SongEnded;
        }

        private bool ShouldPlay => _wanted && Settings.MusicOn && _songs.Count > 0;

        /// <summary>
        /// Clearing _loading lets a new folder's songs start even while a read for the old one is
        /// still out; that read is discarded by the generation check.
        /// </summary>
        public void Reset(List<string> songs)
        {
            _fade?.Kill();
            _fade = null;
            Player.Stop();
            Player.Stream = null;
            _songs = songs;
            _queue.Clear();
            _last = null;
            _loading = false;
        }

        public bool Fading => _fade != null;

        public void Apply(bool wanted, bool wait = false)
        {
            if (_wanted && !wanted)
                _left = true;
            _wanted = wanted;
            if (!ShouldPlay)
            {
                FadeOut();
                return;
            }
            // While another track fades, the switch waits; the fade's end calls the owner's Apply,
            // which comes back here with wait false, and _left is kept until then.
            if (wait)
                return;
            _fade?.Kill();
            _fade = null;
            // Restores volume a fade may have lowered; a setting of 60 gives 0.6.
            Player.VolumeLinear = Settings.MusicVolume / 100f;
            var left = _left;
            _left = false;
            // No stream means no song was loaded yet, or the last one ended while unwanted, so a
            // new one is picked.
            if (Player.Stream is null)
                PlayNext();
            else if (left && _rewind)
            {
                // Play with no position starts the song over from the beginning.
                Player.StreamPaused = false;
                Player.Play();
            }
            else
                Player.StreamPaused = false;
        }

        /// <summary>Gives up the current song's memory, so the library behind it can be closed.</summary>
        public void Release()
        {
            _fade?.Kill();
            Player.Stop();
            if (Player.Stream is { } stream)
            {
                Player.Stream = null;
                stream.Dispose();
            }
        }

        private void FadeOut()
        {
            if (_fade != null)
                return;
            // Nothing audible to fade, so pausing at once is enough.
            if (!Player.Playing || Player.StreamPaused)
            {
                Player.StreamPaused = true;
                return;
            }
            // The tween runs on the owner node; its end pauses the song and applies again so a
            // waiting track can start.
            _fade = _owner.CreateTween();
            _fade.TweenProperty(Player, "volume_linear", 0f, FadeSeconds);
            _fade.TweenCallback(Callable.From(() =>
            {
                Player.StreamPaused = true;
                _fade = null;
                _owner.Apply();
            }));
        }

        private void SongEnded()
        {
            // When the track shouldn't play, the ended song is cleared so the next Apply picks a
            // new one rather than replaying it.
            if (ShouldPlay)
                PlayNext();
            else
                Player.Stream = null;
        }

        private void PlayNext()
        {
            // ShouldPlay also ensures _songs isn't empty, so Shuffle always fills the queue before
            // the dequeue.
            if (!ShouldPlay || _loading || _owner._library is not { } library)
                return;
            if (_queue.Count == 0)
                Shuffle();
            var path = _queue.Dequeue();
            _last = path;
            _loading = true;
            var generation = _owner._generation;
            _ = Task.Run(() => Read(library, path)).ContinueWith(read => Callable.From(() =>
            {
                if (generation != _owner._generation)
                    return;
                _loading = false;
                if (read.Result is not { } stream)
                {
                    // Drop it from later laps and try the next song
                    _songs.Remove(path);
                    // If every song fails to load, _songs ends up empty and ShouldPlay stops the
                    // retries.
                    PlayNext();
                    return;
                }
                GD.Print("Music: " + Path.GetFileName(path));
                Player.Stream = stream;
                Player.Play();
                // The song is started and paused at once when it must stay quiet, so a later Apply
                // only needs to unpause it.
                if (!ShouldPlay || _owner.OthersFading(this))
                    // Not wanted now, or another track is still fading out
                    Player.StreamPaused = true;
            }).CallDeferred());
        }

        private void Shuffle()
        {
            // Sorting by random keys gives a fresh order each lap; with _last B and order B, A, C,
            // the swap below gives C, A, B.
            var order = _songs.OrderBy(_ => _random.Next()).ToList();
            // Last song of one lap is never the first of the next
            if (order.Count > 1 && order[0] == _last)
                (order[0], order[^1]) = (order[^1], order[0]);
            foreach (var song in order)
                _queue.Enqueue(song);
        }
    }
}
