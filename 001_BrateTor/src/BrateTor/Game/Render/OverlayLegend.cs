using System;
using Godot;

namespace BrateTor.Game.Render;

// Data shapes for the in-game legend that explains one or more overlay
// heatmaps to a viewer.
//
// SHAPES, NOT PAINTERS. The shapes are plain records exposing Godot.Color
// and string built-ins only, deliberately named distinct from
// Godot.Control, Godot.Panel, Godot.Label, Godot.FontFile, and Godot.FontVariation,
// so they cannot be mistaken for the framework widget types.

/// <summary>
/// One flat-colour swatch in the legend's list section: a
/// <see cref="Color"/> paired with its <see cref="Label"/>.
/// </summary>
public readonly record struct LegendSwatch(Color Color, string Label);

/// <summary>
/// One sequential colour ramp in the legend's ramp section: the ramp's
/// <c>Colors</c>, with <c>Labels[i]</c> naming the cell <c>Colors[i]</c>.
/// <paramref name="Caption"/> is optional.
/// </summary>
public sealed record LegendRamp(Color[] Colors, string[] Labels, string? Caption = null);

/// <summary>
/// The full legend payload — zero or more <see cref="LegendRamp"/>
/// sequential strips and zero or more <see cref="LegendSwatch"/>
/// flat-colour swatches. An empty Ramps and an empty Swatches is the
/// empty-legend case, available as <see cref="Empty"/>.
/// </summary>
public sealed record OverlayLegend(LegendRamp[] Ramps, LegendSwatch[] Swatches)
{
    /// <summary>
    /// Record equality compares the two arrays by reference, so another legend equals Empty only if
    /// it holds the same cached Array.Empty instances. One built with new zero-length arrays does
    /// not. Being zero-length, the shared arrays have no elements that callers could overwrite.
    /// </summary>
    public static readonly OverlayLegend Empty = new(Array.Empty<LegendRamp>(), Array.Empty<LegendSwatch>());
}
