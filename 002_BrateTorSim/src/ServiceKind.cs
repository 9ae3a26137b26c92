namespace BrateTor.Sim;

/// <summary>What the service routing needs to know about one kind of service: where
/// its targets stand, which are open, how much room each has, who uses it and how
/// its routes are checked and made.</summary>
internal sealed class ServiceKind<TRoute> where TRoute : ServiceRoute
{
  /// <summary>
  /// This is indexed by map tile and lists the targets standing on that tile.
  /// </summary>
  public required List<int>[] TargetsAt { get; init; }
  public required HashSet<int> Open { get; init; }
  /// <summary>
  /// This is keyed by target; the school pass gives an entry for every school.
  /// </summary>
  public required Dictionary<int, int> Room { get; init; }
  /// <summary>
  /// This gives the number of users at a home lot; 0 means none.
  /// </summary>
  public required Func<ushort, int> Users { get; init; }
  public required int Reach { get; init; }
  public required double CrowdedWeight { get; init; }
  public int? SwitchTiles { get; init; }
  public required Func<TRoute, bool> Current { get; init; }
  public required Func<Lot, int, TRoute> Make { get; init; }
}

/// One routing pass's tally.
internal readonly record struct ServiceCount(int Served, int Crowded, long CostSum);
