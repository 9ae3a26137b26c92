namespace BrateTor.Game;

/// <summary>The part of the game the music follows: each scene has its own songs.</summary>
public enum MusicScene
{
    /// <summary>No scene yet: nothing plays.</summary>
    None,
    Title,
    Region,
    Town,
}
