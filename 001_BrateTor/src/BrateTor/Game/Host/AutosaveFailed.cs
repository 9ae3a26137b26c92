namespace BrateTor.Game.Host;

using BrateTor.Sim;

/// <summary>
/// A periodic autosave's background write raised a fault. It never touches world state (autosaving changes
/// no outcome) and it is deliberately fire-and-forget from the tick loop, so a failure must not go
/// unobserved: a game that silently stops autosaving is one a crash costs an hour of, with no warning. The
/// Presentation surfaces the detail (<c>scenes/game_log.gd</c> pushes a message, where it lands in the
/// game log). One-shot like every <see cref="SimEvent"/>, so it appears on exactly one frame and recurs
/// only if the write fails again.
/// </summary>
/// <param name="Detail">Why the write failed: the original exception's own message. Presentation-only.</param>
public sealed record AutosaveFailed(string Detail) : SimEvent;
