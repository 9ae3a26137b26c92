namespace BrateTor.Game.Render;

/// <summary>Which faces of a model to render: all of them, only those lying on the ground, or only those standing up from it.</summary>
public enum ModelPart { All, Ground, Standing }
