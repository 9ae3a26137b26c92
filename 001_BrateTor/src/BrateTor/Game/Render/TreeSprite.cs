/*
 * Pairs a texture with a rectangle and an offset vector as an immutable value compared by value.
 */
using Godot;

namespace BrateTor.Game.Render;

public readonly record struct TreeSprite(Texture2D Atlas, Rect2 Region, Vector2 Offset);
