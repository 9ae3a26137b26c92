namespace BrateTor.Game.Render;

/// <summary>How a lot's building is drawn: lived or worked in, going up, or standing empty.</summary>
public enum LotState { InUse, Building, Vacant }
