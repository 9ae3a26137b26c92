namespace BrateTor.Game.Render;

/// <summary>The map overlays, by what they colour the tiles with. None shows the plain map.</summary>
public enum Overlay
{
    None, Power, Water, RoadAccess, Pollution, Noise, Police, Crime, Fire, LandValue, Traffic, Resources,
    Desirability, Jobs, Happiness, School, Healthcare, Wealth, Topography, Density,
}

/// <summary>Which ways the traffic overlay counts: cars on roads, people on foot, or trains.</summary>
public enum TrafficWay { Car, Foot, Rail }

/// <summary>What the traffic overlay shows: how full the ways are, or how many go along them.</summary>
public enum TrafficView { Congestion, Volume }

/// <summary>The desirability overlay's views: for low and mid homes, then for low and mid shops.</summary>
public enum DesirabilityView { Low, Mid, RetailLow, RetailMid }
