namespace BrateTor.Sim;

// One recorded trip.
public sealed record RouteTrip(
    ushort From, int FromAt, ushort To, int ToAt, int Count, int Cost, int[] Route,
    TripMode Mode = TripMode.Car, int[]? Rail = null);
