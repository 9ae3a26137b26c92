namespace BrateTor.Sim;

/// <summary>One train's route and load.</summary>
/// <param name="Rail">Its route, as track indices in order.</param>
/// <param name="Load">What it carries.</param>
/// <param name="Freight">Whether it carries goods.</param>
public sealed record TrainRun(int[] Rail, int Load, bool Freight);
