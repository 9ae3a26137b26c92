namespace BrateTor.Sim;

/// <summary>
/// Scores every tile and lot for homes, shops and offices. Homes weigh land value, nearby
/// services, noise, parks, trees and crime. Shops weigh pollution, noise, passing traffic,
/// jams, frontage, customers and plazas. Offices weigh pollution, activity and nearby shop jobs.
/// </summary>
public static class DesirabilityPass
{
    public static void Run(Map map, LotTable lots, ShopRouteTable routes, int population, Tuning t, SchoolRouteTable? schools = null, ClinicRouteTable? clinics = null, BuildingTable? buildings = null)
    {
        // The service graces depend only on population, so they are computed once for the whole
        // pass.
        var grace = ShopGrace(population, t);
        var near = new NearbyHomes(map, lots, routes);
        var schoolGrace = schools == null ? 0d : Schools.Grace(population, t);
        // A school grace above zero means schools was passed. With grace zero no table is built,
        // every school share reads as 1, and schools cost nothing.
        var nearSchools = schoolGrace > 0 ? NearbyHomes.ForSchools(map, lots, schools!) : null;
        var clinicGrace = clinics == null ? 0d : Clinics.Grace(population, t);
        var nearClinics = clinicGrace > 0 ? NearbyHomes.ForClinics(map, lots, clinics!) : null;
        // The same radius bounds every service-share box.
        var span = t.ShopEstimateRadius;
        // Building noise, park reach and plaza reach per tile; without buildings each is zero.
        var noise = buildings == null ? new double[map.TileCount] : Neighborhood.Noise(map, buildings, t);
        var parks = buildings == null ? new double[map.TileCount] : Neighborhood.Parks(map, buildings, t);
        var plaza = buildings == null ? new double[map.TileCount] : Neighborhood.Plazas(map, buildings, t);
        var trees = Neighborhood.TreeCover(map, t.TreeRange);
        var customers = new Customers(map, lots, t);
        var shoppers = new ShopJobs(map, lots, t);
        // The tile pass runs before the lot pass, so the lot pass's footprint values replace
        // whatever this loop wrote for tiles that belong to lots.
        for (var i = 0; i < map.TileCount; i++)
        {
            // Water is silent; a road is heard by its own volume, other ground by the
            // volume of the road in front of it.
            map.Noise[i] = map.Terrain[i] == (byte)Terrain.Water
                ? (byte)0
                : Clamp(Neighborhood.Heard(noise[i], Neighborhood.Loudness(Roads.IsRoad(map, i) ? map.Volume[i] : Neighborhood.FrontVolume(map, i), t), 1, t));
            var bare = IsBare(map, i);
            // Bare ground scores both for homes and for shops, as does an empty lot of the
            // matching zone.
            var housing = bare || map.Zone[i] == (byte)Zone.Housing && map.Lot[i] == 0;
            var retail = bare || map.Zone[i] == (byte)Zone.Retail && map.Lot[i] == 0;
            var x = i % map.Width;
            var y = i / map.Width;
            if (housing)
            {
                // Bare ground has no density yet and scores as the lowest one.
                var estimate = Value(map.LandValue[i], near.Share(x, y, span), grace, t, nearSchools?.Share(x, y, span) ?? 1, schoolGrace, nearClinics?.Share(x, y, span) ?? 1, clinicGrace);
                var density = bare ? 1 : map.Density[i];
                var env = new Neighbors(noise[i], parks[i], Neighborhood.Loudness(Neighborhood.FrontVolume(map, i), t), density, map.Crime[i], trees[i]);
                map.Noise[i] = Clamp(env.Heard(t));
                map.Desirability[i] = Clamp(estimate + env.Term(Wealth.Low, t));
                map.DesirabilityMid[i] = Clamp(estimate + env.Term(Wealth.Mid, t));
            }
            else if (map.Lot[i] == 0 || map.Zone[i] != (byte)Zone.Housing)
            {
                // Tiles on a housing lot are left for the lot pass; every other tile not scored
                // above reads zero.
                map.Desirability[i] = 0;
                map.DesirabilityMid[i] = 0;
            }
            if (retail)
            {
                var scratch = new ShopPlace(map.LandValue[i], map.Pollution[i], noise[i], Neighborhood.FrontVolume(map, i), Neighborhood.FrontTraffic(map, i), Neighborhood.FrontKind(map, i), customers.Low(x, y), customers.Mid(x, y), plaza[i]);
                map.RetailDesirability[i] = Clamp(scratch.Value(Wealth.Low, t));
                map.RetailDesirabilityMid[i] = Clamp(scratch.Value(Wealth.Mid, t));
            }
            else if (map.Lot[i] == 0 || map.Zone[i] != (byte)Zone.Retail)
            {
                map.RetailDesirability[i] = 0;
                map.RetailDesirabilityMid[i] = 0;
            }
            // Offices are scored only on empty office-zoned tiles. Bare ground scores for homes
            // and shops but not for offices.
            if (map.Zone[i] == (byte)Zone.Office && map.Lot[i] == 0)
                map.OfficeDesirability[i] = Clamp(new OfficePlace(map.LandValue[i], map.Pollution[i], map.Activity[i], shoppers.Near(x, y)).Value(t));
            else if (map.Lot[i] == 0 || map.Zone[i] != (byte)Zone.Office)
                map.OfficeDesirability[i] = 0;
        }

        foreach (var lot in lots.All)
        {
            if (lot.Zone != Zone.Housing)
            {
                // A workplace hears one mean noise level over its whole footprint.
                var noised = Clamp(Neighborhood.Heard(Neighborhood.Mean(map, lot, noise), Neighborhood.Loudness(Neighborhood.FrontVolume(map, lot), t), 1, t));
                foreach (var scratch in lot.Tiles()) map.Noise[map.Index(scratch.X, scratch.Y)] = noised;
            }
            if (lot.Zone == Zone.Office)
            {
                var estimate = Clamp(new OfficePlace(Densities.LandValue(map, lot), Neighborhood.Mean(map, lot, map.Pollution), ActivityPass.Of(map, lot), shoppers.Near(lot.X, lot.Y)).Value(t));
                foreach (var scratch in lot.Tiles()) map.OfficeDesirability[map.Index(scratch.X, scratch.Y)] = estimate;
                continue;
            }
            if (lot.Zone == Zone.Retail)
            {
                // A shop is scored once on its footprint's averages and stamped on every tile.
                var estimate = new ShopPlace(Densities.LandValue(map, lot), Neighborhood.Mean(map, lot, map.Pollution), Neighborhood.Mean(map, lot, noise), Neighborhood.FrontVolume(map, lot), Neighborhood.FrontTraffic(map, lot), Neighborhood.FrontKind(map, lot), customers.Low(lot.X, lot.Y), customers.Mid(lot.X, lot.Y), Neighborhood.Mean(map, lot, plaza));
                byte retailLow = Clamp(estimate.Value(Wealth.Low, t)), retailMid = Clamp(estimate.Value(Wealth.Mid, t));
                foreach (var scratch in lot.Tiles())
                {
                    var i = map.Index(scratch.X, scratch.Y);
                    map.RetailDesirability[i] = retailLow;
                    map.RetailDesirabilityMid[i] = retailMid;
                }
                continue;
            }
            // Zones other than housing, office and retail stop here once their noise is set.
            if (lot.Zone != Zone.Housing) continue;
            // An occupied home reads its own route service, an empty one the share of the
            // homes around it. For schools a home counts when it has students.
            var homed = lots.HouseholdsOn(lot.Id).Count > 0;
            var nearest = homed ? routes.ServiceOf(lot.Id) : near.Share(lot.X, lot.Y, span);
            var schoolShare = nearSchools == null ? 1 : Schools.StudentsOn(lots, lot.Id) > 0 ? schools!.ServiceOf(lot.Id) : nearSchools.Share(lot.X, lot.Y, span);
            var clinicShare = nearClinics == null ? 1 : homed ? clinics!.ServiceOf(lot.Id) : nearClinics.Share(lot.X, lot.Y, span);
            var value = Value(Densities.LandValue(map, lot), nearest, grace, t, schoolShare, schoolGrace, clinicShare, clinicGrace);
            // Density and crime come from the anchor tile; noise, parks and trees are footprint
            // means.
            var neighbors = new Neighbors(Neighborhood.Mean(map, lot, noise), Neighborhood.Mean(map, lot, parks), Neighborhood.Loudness(Neighborhood.FrontVolume(map, lot), t), map.Built[map.Index(lot.X, lot.Y)], map.Crime[map.Index(lot.X, lot.Y)], Neighborhood.Mean(map, lot, trees));
            var low = Clamp(value + neighbors.Term(Wealth.Low, t));
            var mid = Clamp(value + neighbors.Term(Wealth.Mid, t));
            var noised2 = Clamp(neighbors.Heard(t));
            foreach (var scratch in lot.Tiles())
            {
                var i = map.Index(scratch.X, scratch.Y);
                map.Desirability[i] = low;
                map.DesirabilityMid[i] = mid;
                // The whole Lot hears the same.
                map.Noise[i] = noised2;
            }
        }
    }

    /// <summary>
    /// A tile with nothing on it or claimed for it: no zone, not water, no building, claim,
    /// site, road or track.
    /// </summary>
    public static bool IsBare(Map map, int i) => map.Zone[i] == (byte)Zone.None && map.Terrain[i] != (byte)Terrain.Water && map.Building[i] == 0 && map.Claim[i] == 0 && map.SiteZone[i] == (byte)Zone.None && !Roads.IsRoad(map, i) && !Rails.IsTrack(map, i);

    /// <summary>A tile's shop desirability in the asker's register.</summary>
    public static byte RetailAt(Map map, int i, Wealth level) => level == Wealth.Mid ? map.RetailDesirabilityMid[i] : map.RetailDesirability[i];

    /// <summary>Rounds a score into the 0-255 range.</summary>
    static byte Clamp(double value) => (byte)(Math.Clamp(value, 0, 255) + 0.5);

    /// <summary>
    /// An empty lot's estimate: land value less the missing services, without the
    /// surroundings' terms.
    /// </summary>
    public static byte Of(double landValue, double shopShare, double grace, Tuning t, double schoolShare = 1, double schoolGrace = 0, double clinicShare = 1, double clinicGrace = 0) => Clamp(Value(landValue, shopShare, grace, t, schoolShare, schoolGrace, clinicShare, clinicGrace));

    /// <summary>
    /// Each missing service costs its weight times its grace times the unserved share. With a shop
    /// weight of 40, grace 0.5 and share 0.25, 40 × 0.5 × 0.75 = 15 comes off land value. A share
    /// of 1 or a grace of 0 costs nothing.
    /// </summary>
    static double Value(double landValue, double shopShare, double grace, Tuning t, double schoolShare, double schoolGrace, double clinicShare, double clinicGrace) => landValue - t.DesirabilityNoShop * grace * (1 - shopShare) - t.DesirabilityNoSchool * schoolGrace * (1 - schoolShare) - t.DesirabilityNoClinic * clinicGrace * (1 - clinicShare);

    /// <summary>
    /// How fully a missing shop counts at a population: rising from the start mark to the
    /// full mark, or a step at the full mark when the marks don't rise.
    /// </summary>
    public static double ShopGrace(int population, Tuning t) => t.ShopGraceFull > t.ShopGraceStart
        ? Math.Clamp((double)(population - t.ShopGraceStart) / (t.ShopGraceFull - t.ShopGraceStart), 0, 1)
        : population < t.ShopGraceFull ? 0 : 1;

    /// <summary>Desirability's term in a lot's score, centered on the middle: 0-255 maps to ±½weight.</summary>
    public static double Term(byte desirability, Tuning t) => t.DesirabilityWeight * (desirability / 255.0 - 0.5);

    /// <summary>The anchor tile's desirability, low-income register.</summary>
    public static byte At(Map map, Lot lot) => map.Desirability[map.Index(lot.X, lot.Y)];

    /// <summary>The anchor tile's desirability in the asker's register.</summary>
    public static byte At(Map map, Lot lot, Wealth level) => At(map, map.Index(lot.X, lot.Y), level);

    /// <summary>A tile's desirability in the asker's register.</summary>
    public static byte At(Map map, int i, Wealth level) => level == Wealth.Mid ? map.DesirabilityMid[i] : map.Desirability[i];

    /// <summary>
    /// A place's score for a shop: land value less pollution and noise, plus passing
    /// volume, less jams past free flow, plus customers in the catchment, plazas and the
    /// frontage of the road in front.
    /// </summary>
    public readonly record struct ShopPlace(double LandValue, double Pollution, double Noise, double Volume, double Traffic, RoadKind Front, double CustomersLow, double CustomersMid, double Plaza = 0)
    {
        public double Value(Wealth level, Tuning t)
        {
            // This value is used as an index, so RetailNoise holds the low weight at 0 and the mid
            // weight at 1.
            var mid = level == Wealth.Mid ? 1 : 0;
            var passing = t.RetailVolumeFull <= 0 ? 0 : Math.Min(1.0, Volume / t.RetailVolumeFull);
            // Traffic up to 128 counts as free flow; above that the jam rises to 1 at 255. Traffic
            // 191 gives 63 / 127, about 0.5.
            var jam = Math.Clamp((Traffic - 128) / 127, 0, 1);
            // RetailFrontage is read at the road kind's value less one; None adds nothing.
            var frontage = Front == RoadKind.None ? 0 : t.RetailFrontage[(int)Front - 1];
            var demand = mid == 1 ? CustomersMid : CustomersLow;
            // With no full mark set, customers count in full. Passing volume above does the
            // opposite and counts nothing without a full mark.
            var customers = t.RetailCustomersFull <= 0 ? 1.0 : Math.Min(1.0, demand / t.RetailCustomersFull);
            return LandValue - t.RetailPollution * Pollution / 255 - t.RetailNoise[mid] * Noise + t.RetailPassing * passing - t.RetailJam * jam + t.RetailCustomers * customers + t.RetailPlaza * Plaza + frontage;
        }
    }

    /// <summary>
    /// A place's score for offices: land value less pollution, plus activity and the shop
    /// jobs nearby, each scaled up to its full mark.
    /// </summary>
    public readonly record struct OfficePlace(double LandValue, double Pollution, double Activity, double ShopJobs)
    {
        public double Value(Tuning t)
        {
            // Without a full mark, activity and shop jobs each count in full.
            var activity = t.OfficeActivityFull <= 0 ? 1.0 : Math.Min(1.0, Activity / t.OfficeActivityFull);
            var shops = t.OfficeShopsFull <= 0 ? 1.0 : Math.Min(1.0, ShopJobs / t.OfficeShopsFull);
            return LandValue - t.OfficePollution * Pollution / 255 + t.OfficeActivity * activity + t.OfficeShops * shops;
        }
    }

    /// <summary>
    /// Working Shops behind a SummedAreaTable, read once before the per-lot scores: a lot's
    /// count is a rectangle read, not a per-lot visit to every other shop.
    /// </summary>
    sealed class ShopJobs
    {
        readonly int _width, _height, _radius;
        readonly int[] _jobs;

        public ShopJobs(Map map, LotTable lots, Tuning t)
        {
            _width = map.Width;
            _height = map.Height;
            // Shop jobs use the retail catchment as their radius, the same as customers do.
            _radius = t.RetailCatchment;
            // The table has one padding row and one padding column of zeros, so a lot anchored at
            // (x, y) lands at (y+1)*(width+1)+x+1 and the running sums below never index before
            // the start. A shop counts only at its anchor tile, however large its footprint.
            _jobs = new int[(_width + 1) * (_height + 1)];
            foreach (var lot in lots.All)
                if (lot.Zone == Zone.Retail) _jobs[(lot.Y + 1) * (_width + 1) + lot.X + 1] += Sectors.LotJobs(map, lot, t);
            var stride = _width + 1;
            for (var row = 1; row <= _height; row++)
                for (var col = 1; col <= _width; col++)
                {
                    var i = row * stride + col;
                    // Each cell becomes the total of everything above and to its left, inclusive.
                    // That is its own value plus the cell to the left and the cell above, less
                    // their overlap, which was counted twice.
                    _jobs[i] += _jobs[i - 1] + _jobs[i - stride] - _jobs[i - stride - 1];
                }
        }

        public int Near(int x, int y)
        {
            var x0 = Math.Max(0, x - _radius);
            var y0 = Math.Max(0, y - _radius);
            var x1 = Math.Min(_width, x + _radius + 1);
            var y1 = Math.Min(_height, y + _radius + 1);
            var stride = _width + 1;
            // The box runs from x-radius to x+radius in each direction and is cut at the map edge;
            // its four corners give its total. With radius 2 at x = 0 on a 10-wide map, x0 = 0 and
            // x1 = 3, so columns 0 to 2 are counted.
            return _jobs[y1 * stride + x1] - _jobs[y0 * stride + x1] - _jobs[y1 * stride + x0] + _jobs[y0 * stride + x0];
        }
    }

    /// <summary>
    /// Households behind a SummedAreaTable, counted per register, so a catchment is one
    /// rectangle read.
    /// </summary>
    sealed class Customers
    {
        readonly int _width, _height, _radius;
        readonly double[] _low, _mid;

        public Customers(Map map, LotTable lots, Tuning t)
        {
            _width = map.Width;
            _height = map.Height;
            _radius = t.RetailCatchment;
            _low = new double[(_width + 1) * (_height + 1)];
            _mid = new double[_low.Length];
            foreach (var lot in lots.All)
            {
                if (lot.Zone != Zone.Housing) continue;
                var i = (lot.Y + 1) * (_width + 1) + lot.X + 1;
                foreach (var house in lots.HouseholdsOn(lot.Id))
                {
                    _low[i] += 1;
                    // The mid register counts a mid household fully and a low one at
                    // RetailMidLowShare. The low register counts every household as one. With a
                    // share of 0.5, four low and two mid households give 6 for low and 4 for mid.
                    _mid[i] += house.Level == Wealth.Mid ? 1 : t.RetailMidLowShare;
                }
            }
            var stride = _width + 1;
            for (var row = 1; row <= _height; row++)
                for (var col = 1; col <= _width; col++)
                {
                    var i = row * stride + col;
                    _low[i] += _low[i - 1] + _low[i - stride] - _low[i - stride - 1];
                    _mid[i] += _mid[i - 1] + _mid[i - stride] - _mid[i - stride - 1];
                }
        }

        public double Low(int x, int y) => Sum(_low, x, y);
        public double Mid(int x, int y) => Sum(_mid, x, y);

        double Sum(double[] sums, int x, int y)
        {
            var x0 = Math.Max(0, x - _radius);
            var y0 = Math.Max(0, y - _radius);
            var x1 = Math.Min(_width, x + _radius + 1);
            var y1 = Math.Min(_height, y + _radius + 1);
            var stride = _width + 1;
            return sums[y1 * stride + x1] - sums[y0 * stride + x1] - sums[y1 * stride + x0] + sums[y0 * stride + x0];
        }
    }

    /// <summary>
    /// A home's surroundings: building noise, park reach, the loudness of the road in front,
    /// density, crime (0-255) and tree cover. Parks and trees lift the score, heard noise
    /// and crime lower it, each weighed by the register.
    /// </summary>
    public readonly record struct Neighbors(double Noise, double Parks, double Loudness, int Density, double Crime = 0, double Trees = 0)
    {
        public double Heard(Tuning t) => Neighborhood.Heard(Noise, Loudness, Density, t);

        public double Term(Wealth level, Tuning t)
        {
            var tuning = level == Wealth.Mid;
            var noise = tuning ? t.NoiseMid : 1;
            // The mid register scales parks and trees by ParkMid and heard noise by NoiseMid; the
            // low register weighs them as given. Crime is taken over 255 and weighed by how much
            // the register minds it.
            return (tuning ? t.ParkMid : 1) * (t.DesirabilityPark * Parks + t.DesirabilityTrees * Trees) - noise * Heard(t) - Police.Minds(level, t) * t.DesirabilityCrime * Crime / 255;
        }
    }

    /// <summary>
    /// Counted homes and the service they get behind a SummedAreaTable: a place's share is
    /// the mean service of the counted homes around it, or the town's mean where none are near.
    /// </summary>
    internal sealed class NearbyHomes
    {
        readonly int _width, _height;
        readonly int[] _homes;
        readonly double[] _service;
        readonly double _town;

        public NearbyHomes(Map map, LotTable lots, ShopRouteTable routes)
            : this(map, lots, lot => lots.HouseholdsOn(lot.Id).Count > 0, routes.ServiceOf)
        {
        }

        public static NearbyHomes ForSchools(Map map, LotTable lots, SchoolRouteTable routes) =>
            new NearbyHomes(map, lots, lot => Schools.StudentsOn(lots, lot.Id) > 0, routes.ServiceOf);

        public static NearbyHomes ForClinics(Map map, LotTable lots, ClinicRouteTable routes) =>
            new NearbyHomes(map, lots, lot => lots.HouseholdsOn(lot.Id).Count > 0, routes.ServiceOf);

        NearbyHomes(Map map, LotTable lots, Func<Lot, bool> counts, Func<ushort, double> serviceOf)
        {
            _width = map.Width;
            _height = map.Height;
            _homes = new int[(_width + 1) * (_height + 1)];
            _service = new double[_homes.Length];
            var homes = 0;
            var total = 0.0;
            foreach (var lot in lots.All)
            {
                // Each counted home is entered once at its anchor tile, with its service summed
                // alongside it, so a box's mean is its total service over its home count.
                if (lot.Zone != Zone.Housing || !counts(lot)) continue;
                var i = (lot.Y + 1) * (_width + 1) + lot.X + 1;
                _homes[i]++;
                homes++;
                var service = serviceOf(lot.Id);
                _service[i] += service;
                total += service;
            }
            var stride = _width + 1;
            for (var row = 1; row <= _height; row++)
                for (var col = 1; col <= _width; col++)
                {
                    var i = row * stride + col;
                    _homes[i] += _homes[i - 1] + _homes[i - stride] - _homes[i - stride - 1];
                    _service[i] += _service[i - 1] + _service[i - stride] - _service[i - stride - 1];
                }
            // With no counted homes the town mean is 1, so every place reads as fully served and
            // no service penalty applies.
            _town = homes == 0 ? 1 : total / homes;
        }

        public double Share(int x, int y, int radius)
        {
            var homes = Count(_homes, x, y, radius);
            // Where no counted home lies in the box, the town's mean stands in. Three homes served
            // 1, 0.5 and 0 give 0.5.
            return homes == 0 ? _town : Count(_service, x, y, radius) / homes;
        }

        int Count(int[] sums, int x, int y, int radius)
        {
            var (a, b, c, d) = Corners(x, y, radius);
            return sums[a] - sums[b] - sums[c] + sums[d];
        }

        double Count(double[] sums, int x, int y, int radius)
        {
            var (a, b, c, d) = Corners(x, y, radius);
            return sums[a] - sums[b] - sums[c] + sums[d];
        }

        (int, int, int, int) Corners(int x, int y, int radius)
        {
            var x0 = Math.Max(0, x - radius);
            var y0 = Math.Max(0, y - radius);
            var x1 = Math.Min(_width, x + radius + 1);
            var y1 = Math.Min(_height, y + radius + 1);
            var stride = _width + 1;
            return (y1 * stride + x1, y0 * stride + x1, y1 * stride + x0, y0 * stride + x0);
        }
    }
}
