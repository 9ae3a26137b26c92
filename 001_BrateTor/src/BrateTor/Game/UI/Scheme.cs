using Godot;

namespace BrateTor.Game.UI;

// One colour scheme of the Palette registry: chrome colours, per-zone tints and band colours.
public sealed record Scheme(string Id, string NameKey,
    Color Panel,
    Color Raised,
    Color Hover,
    Color Line,
    Color Text,
    Color Muted,
    Color Selected,
    Color SelectedText,
    Color Pending,
    Color Gain,
    Color Alarm,
    Color Screen,
    Color[] Zones,
    Color Band,
    Color BandButton,
    Color BandText);
