namespace BrateTor.Sim;

/// A stored depot way (parity's depot.patches: the chain's route findings): the tiling
/// leg picks the depot's import crate, the Dijkstra cost reports, dirty when its rail
/// changes.
public sealed record DepotWay(ushort Depot, int DepotAt, ExportPoint Point, int[] Rail, long Cost);
