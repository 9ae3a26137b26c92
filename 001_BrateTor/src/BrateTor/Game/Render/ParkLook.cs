namespace BrateTor.Game.Render;

/// <summary>The looks of a small park, by <c>Building.Look</c>.</summary>
public enum ParkLook { Lawn, Grove, Fountain, Playground }

/// <summary>The looks of a medium park, by <c>Building.Look</c>.</summary>
public enum MediumParkLook { DuckPond, CommunityGarden, GazeboGreen, DogPark }

/// <summary>The looks of a large park, by <c>Building.Look</c>.</summary>
public enum LargeParkLook { BotanicalGarden, LakePark, Meadow, AdventurePlayground }
