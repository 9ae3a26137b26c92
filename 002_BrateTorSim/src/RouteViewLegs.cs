using System.Linq;

namespace BrateTor.Sim;

public sealed partial record RouteView
{
    // a train group's trip runs home → station → station → work, one leg per stretch; a leg
    // is listed only where the selection touches it
    private IEnumerable<RouteLeg> FindLegs()
    {
        foreach (var g in Groups)
        {
            var home = LegEnd.Lot(g.Home, g.HomeAt);
            // A plant job has no lot, so the work end is left open.
            var work = g.AtPlant ? LegEnd.None : LegEnd.Lot(g.Job, g.JobAt);
            if (g.Train is not { } t)
            {
                // without a train the trip is one leg, door to door
                if (Focus is RouteFocus.Home or RouteFocus.Job or RouteFocus.Road)
                    yield return new RouteLeg(RouteKind.Commute, g.Mode == TripMode.Walk ? RouteMode.Walk : RouteMode.Car,
                        g.Size, g.Route, home, work);
                // A group without a train never reaches the station legs below.
                continue;
            }
            var board = LegEnd.Station(t.Board, t.BoardAt);
            var alight = LegEnd.Station(t.Alight, t.AlightAt);
            // The first stretch follows the group's own route. It is a drive only when the car was
            // parked at the station.
            var driving = new RouteLeg(RouteKind.Commute, t.Parked ? RouteMode.Car : RouteMode.Walk, g.Size, g.Route, home, board);
            var riding = new RouteLeg(RouteKind.Commute, RouteMode.Train, g.Size, t.Rail, board, alight);
            var onfoot = new RouteLeg(RouteKind.Commute, RouteMode.Walk, g.Size, t.Egress, alight, work);

            // Building is only compared in a station view. A station that is both the boarding and
            // the alighting stop lists all three legs.
            var atBoard = Focus == RouteFocus.Station && t.Board == Building;
            var atAlight = Focus == RouteFocus.Station && t.Alight == Building;
            // on a road, only the stretch that actually crosses the tile
            if (Focus == RouteFocus.Home || atBoard || Focus == RouteFocus.Road && g.Route.Contains(Tile))
                yield return driving;
            if (Focus == RouteFocus.Track || atBoard || atAlight) yield return riding;
            if (Focus == RouteFocus.Job || atAlight || Focus == RouteFocus.Road && t.Egress.Contains(Tile))
                yield return onfoot;
        }
        // Shopping legs are listed whatever the focus, because the shopper list was already
        // filtered to the selection.
        foreach (var r in Shoppers)
            yield return new RouteLeg(RouteKind.Shopping, r.Mode == TripMode.Walk ? RouteMode.Walk : RouteMode.Car,
                r.Count, r.Route, LegEnd.Lot(r.From, r.FromAt), LegEnd.Lot(r.To, r.ToAt));
        foreach (var r in Freight)
        {
            // Freight with no rail haul has no station, so its road leg ends nowhere.
            var to = r.Rail is null ? LegEnd.None : LegEnd.Station(r.To, r.ToAt);
            // the road haul shows everywhere but on bare track; the rail haul only at the
            // depot and on the track
            if (Focus != RouteFocus.Track)
                yield return new RouteLeg(RouteKind.Freight, RouteMode.Truck, r.Count, r.Route, LegEnd.Lot(r.From, r.FromAt), to);
            if (r.Rail is { } rail && Focus is RouteFocus.Depot or RouteFocus.Track)
                yield return new RouteLeg(RouteKind.Freight, RouteMode.FreightTrain, r.Count, rail, to, LegEnd.None);
        }
    }
}
