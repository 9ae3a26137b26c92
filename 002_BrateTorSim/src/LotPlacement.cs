namespace BrateTor.Sim;

// A finished footprint and its bearing.  The straight headings come first and the diagonals
// from four on.
public readonly record struct LotPlacement(int X, int Y, int W, int H, Facing Facing)
{
    /// <summary>
    /// This relies on the Facing numbering, where the four diagonals take byte values 4 and up.
    /// </summary>
    public bool IsDiagonal => (byte)Facing >= 4;

    // A lot facing east or west fronts the road with its height.
    public int Frontage => Facing is Facing.East or Facing.West ? H : W;
    public int Area => W * H;

    // The way toward the road for a diagonal lot, and the way along it.
    public (int Dx, int Dy) TowardRoad() => Facing switch
    {
        Facing.NorthEast => (1, -1), Facing.SouthEast => (1, 1),
        Facing.SouthWest => (-1, 1), Facing.NorthWest => (-1, -1),
        _ => throw new InvalidOperationException("not a diagonal facing"),
    };

    /// <summary>
    /// This mirrors the toward-road step in y. NorthEast goes toward the road by (1, -1) and along
    /// it by (1, 1).
    /// </summary>
    public (int Dx, int Dy) AlongRoad() => (TowardRoad().Dx, -TowardRoad().Dy);

    // Where a diamond lot's row r starts: stepped back from the anchor, away from the road.
    public (int X, int Y) RowStart(int r)
    {
        var (dx, dy) = TowardRoad();
        // Rows step back in y on odd rows and in x on even rows. For NorthEast, rows 1, 2 and 3
        // start at (X, Y+1), (X-1, Y+1) and (X-1, Y+2).
        int c = r / 2;
        return (X - c * dx, Y - c * dy - (r % 2 == 1 ? dy : 0));
    }

    // The lot covering a tile at row r and place j: the anchor backed away from the row start
    // and along the row.
    public static LotPlacement Covering(int x, int y, int r, int j, int w, int h, Facing facing)
    {
        // With the anchor at (0, 0), RowStart gives row r's offset from the anchor. A straight
        // facing throws through TowardRoad.
        var probe = new LotPlacement(0, 0, w, h, facing);
        var (x0, y0) = probe.RowStart(r);
        var (dx, dy) = probe.AlongRoad();
        return probe with { X = x - x0 - j * dx, Y = y - y0 - j * dy };
    }

    // The lot whose front row holds the tile at place k: the anchor stepped back from the front
    // tile and along it.
    public static LotPlacement FacingRoad(int x, int y, int k, int w, int h, Facing facing)
    {
        var probe = new LotPlacement(0, 0, w, h, facing);
        var (dx, dy) = probe.AlongRoad();
        // This inverts FrontRow, whose tile at place k is the anchor plus one toward-road y step
        // plus k along steps.
        return probe with { X = x - k * dx, Y = y - probe.TowardRoad().Dy - k * dy };
    }

    // The footprint as reach reads it.
    public LotOutline Outline()
    {
        if (!IsDiagonal)
        {
            // Any facing not named here, South included, takes (0, -1).
            var (dx, dy) = Facing switch
            {
                Facing.North => (0, 1), Facing.East => (-1, 0), Facing.West => (1, 0), _ => (0, -1),
            };
            // A lot at (2, 3) that is 4 wide and 2 high centres at (4, 4).
            double cx = X + W / 2.0, cy = Y + H / 2.0;
            bool ns = dy != 0;
            return new LotOutline(cx, cy, ns ? 1 : 0, ns ? 0 : 1, dx, dy, (ns ? W : H) / 2.0, (ns ? H : W) / 2.0);
        }
        var (a, b) = TowardRoad();
        var (c0, d0) = AlongRoad();
        // This scales the diagonal steps of length sqrt(2) to length 1.
        const double c = 0.70710678118654752;             // sqrt(1/2)
        // The half extent along the long axis is (W - 1/2) / 2.
        double e = (W - 0.5) / 2.0, f = (H - 1) / 2.0;
        return new LotOutline(
            X + .5 + e * c0 - f * a / 2.0, Y + .5 + e * d0 - f * b / 2.0,
            c0 * c, d0 * c, -a * c, -b * c, W * System.Math.Sqrt(2) / 2.0, H * c / 2.0);
    }

    // The tiles a lot stands on.
    public IEnumerable<Tile> Tiles()
    {
        if (!IsDiagonal)
        {
            for (int y = Y; y < Y + H; y++)
                for (int x = X; x < X + W; x++)
                    yield return new Tile(x, y);
        }
        else
        {
            // H rows of W tiles, each running from its row start along the road, for W * H tiles.
            var (dx, dy) = AlongRoad();
            for (int r = 0; r < H; r++)
            {
                var (x0, y0) = RowStart(r);
                for (int j = 0; j < W; j++) yield return new Tile(x0 + j * dx, y0 + j * dy);
            }
        }
    }

    // The tiles along a diamond lot's front, one step from the anchor toward the road.
    public IEnumerable<Tile> FrontRow()
    {
        var (dx, dy) = AlongRoad();
        int fy = TowardRoad().Dy;
        for (int j = 0; j <= W; j++)
            yield return new Tile(X + j * dx, Y + fy + j * dy);
    }
}
