namespace BrateTor.Game.Render;

/// <summary>How the map is seen: flat from above, or in isometric view as raised blocks.</summary>
public enum MapViewMode { TopDown, Isometric }
