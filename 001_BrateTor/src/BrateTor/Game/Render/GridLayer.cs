using Godot;
using BrateTor.Game.Host;

namespace BrateTor.Game.Render;

/// <summary>
/// The tile grid, drawn per pixel instead of as one node a pixel wide per
/// line: the whole grid, at any turn, zoom, or cursor, is one quad and a
/// shader that knows where the cursor is. It measures the distance to the
/// nearest line instead of trusting the rasteriser to agree with the grid
/// about where the lines were.
/// </summary>
public partial class GridLayer : Node2D
{
    /// <summary>
    /// Also the tile size given to the mesh, so the quad and the lines share one scale.
    /// </summary>
    const float Tile = 32; // flat pixels per tile
    /// <summary>
    /// Brightness falls smoothly from the cursor to nothing at this distance.
    /// </summary>
    const float Radius = 8; // tiles around the cursor that the lines brighten over
    /// <summary>
    /// Peak alpha, on a line under the cursor at full zoom; at 8 screen pixels per tile,
    /// smoothstep(6, 10, 8) = 0.5 halves it to 0.175.
    /// </summary>
    const float Opacity = 0.35f;

    // Screen pixels per tile at which the lines start to fade, and below
    // which they are gone.
    const float FadeTile = 10, HideTile = 6;

    // The quad is flat, but each vertex is lifted by the ground's height
    // under it, so the lines follow the floor.
    const string ShaderCode = """
        shader_type canvas_item;
        uniform sampler2D heights : filter_linear, repeat_disable;
        uniform vec2 corners = vec2(2.0);
        uniform vec2 inv_x = vec2(1.0, 0.0);    // world to flat, by column
        uniform vec2 inv_y = vec2(0.0, 1.0);
        uniform float step_px = 0.0;
        uniform float height_tile = 32.0;

        varying vec2 flat_pos;

        float height_at(vec2 p) {
            return textureLod(heights, (p / height_tile + 0.5) / corners, 0.0).r;
        }
        uniform vec2 cursor;
        uniform float tile_size;
        uniform float radius;
        uniform float opacity;
        uniform float fade_tile_pixels;
        uniform float hide_tile_pixels;

        varying vec2 tile;

        void vertex() {
        vec2 world = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;
        flat_pos = inv_x * world.x + inv_y * world.y;
        VERTEX += inverse(mat2(MODEL_MATRIX[0].xy, MODEL_MATRIX[1].xy)) * vec2(0.0, -height_at(flat_pos) * step_px);
            tile = flat_pos / tile_size;
        }

        void fragment() {
            // Tiles per screen pixel along each axis, so the lines stay a
            // pixel wide at any zoom and any angle.
            vec2 scale = vec2(length(vec2(dFdx(tile.x), dFdy(tile.x))),
                              length(vec2(dFdx(tile.y), dFdy(tile.y))));
            vec2 pixels = abs(fract(tile - 0.5) - 0.5) / scale;
            float line = 1.0 - clamp(min(pixels.x, pixels.y), 0.0, 1.0);
            float near = 1.0 - smoothstep(0.0, radius, distance(tile, cursor / tile_size));
            float zoom = smoothstep(hide_tile_pixels, fade_tile_pixels, 1.0 / max(scale.x, scale.y));
            COLOR = vec4(0.0, 0.0, 0.0, opacity * line * near * zoom);
        }
        """;

    ArrayMesh _mesh;

    public override void _Ready()
    {
        // Every constant the shader needs is set once here; only the cursor changes later.
        Material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode } };
        ((ShaderMaterial)Material).SetShaderParameter("tile_size", Tile);
        ((ShaderMaterial)Material).SetShaderParameter("radius", Radius);
        ((ShaderMaterial)Material).SetShaderParameter("opacity", Opacity);
        ((ShaderMaterial)Material).SetShaderParameter("fade_tile_pixels", FadeTile);
        ((ShaderMaterial)Material).SetShaderParameter("hide_tile_pixels", HideTile);
        Visible = false; // nothing until the cursor moves over the map
    }

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        if (!changes.Full) {
            return; // one quad, covering the map: only a resize changes it
        }

        // Sized from the map's width and height at Tile flat pixels per tile.
        _mesh = HeightField.TileMesh(mirror.Width, mirror.Height, Tile);
        QueueRedraw();
    }

    /// <summary>
    /// The cursor is in flat pixels: the shader divides it by tile_size to compare with tile
    /// positions.
    /// </summary>
    public void ShowAt(Vector2 cursor)
    {
        ((ShaderMaterial)Material).SetShaderParameter("cursor", cursor);
        Visible = true;
    }

    public override void _Draw()
    {
        if (_mesh != null) {
            DrawMesh(_mesh, null); // the material's shader does the lines
        }
    }
}
