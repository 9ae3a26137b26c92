namespace BrateTor.Game.Render;

/// <summary>How the map is seen: flat from above, in isometric view, or as raised blocks.</summary>
public enum MapViewMode { TopDown, Isometric, Cube }
