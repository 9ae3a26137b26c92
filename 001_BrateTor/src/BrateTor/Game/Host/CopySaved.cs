namespace BrateTor.Game.Host;

using BrateTor.Sim;

/// <summary>
/// The outcome of writing a copy, crossing the same <see cref="SimEvent"/> channel as every other
/// presentation nudge so the Presentation can act on it without touching world state. One-shot like every
/// <see cref="SimEvent"/>, so it appears on exactly one frame.
/// </summary>
/// <param name="Path">The path the copy was written to.</param>
/// <param name="Failure">Why the write failed, or <c>null</c> when the copy was saved at
/// <paramref name="Path"/>.</param>
public sealed record CopySaved(string Path, string Failure) : SimEvent;
