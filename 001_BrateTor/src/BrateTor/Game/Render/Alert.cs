namespace BrateTor.Game.Render;

/// <summary>The alerts shown as pins at the screen's edge: the game is paused, or something is burning.</summary>
public enum Alert { Paused, Fire }
