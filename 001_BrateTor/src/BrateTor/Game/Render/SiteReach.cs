using System.Collections.Generic;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// What moving a placed line would do, computed before it happens: the tiles it would claim
/// and the tiles it would release.
/// </summary>
public sealed record SiteReach(IReadOnlyList<Tile> Claim, IReadOnlyList<Tile> Release);
