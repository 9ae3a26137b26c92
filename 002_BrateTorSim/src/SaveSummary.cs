namespace BrateTor.Sim;

/// <summary>
/// The cheap part of a save file: everything a ledger can display without restoring a town.
/// </summary>
public sealed record SaveSummary(int Format, string Name, int Tick, Census Census, bool Founded);
