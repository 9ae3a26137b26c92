using System;
using System.Collections.Generic;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>
/// The map's heights as a texture holding the level under every tile corner,
/// shared by every material that warps its flat vertices against it in the
/// shader. The same surface is read on the CPU for lifts and pointer picks.
/// A second texture raises bridge decks for what rides the surface.
/// </summary>
public sealed class HeightField
{
    public const float StepPixels = 12f;

    // Step of the back-to-front scan that finds the ground under a view
    // position.
    private const float PickStep = 4f;

    // How much a slope facing toward or away from the light brightens or
    // darkens. Subtle on purpose.
    private const float Shade = 0.3f;

    // A slight brightening per level, so higher land reads as higher.
    private const float LevelTint = 0.012f;

    // How much the line where one level meets the next is darkened. Only
    // drawn on the flat view.
    private const float Contour = 0.25f;

    private ImageTexture _texture, _surfaceTexture;     // base, and base + decks
    private Mirror _mirror;
    private bool _lifted;
    private int _top;                               // highest level on the map
    private byte[] _surface = [];

    private readonly List<(ShaderMaterial Material, bool Surface)> _bound = [];
    private readonly List<ShaderMaterial> _shaded = [];

    private readonly Shader _shader = new()
    {
        Code = GroundCode,
    };

    public ShaderMaterial Ground { get; }           // the terrain rung's fill
    public ShaderMaterial Terrain { get; }          // a raised rung's mill
    public ShaderMaterial Surface { get; }          // towers ride the surface
    public ShaderMaterial SurfaceShaded { get; }    // crenels read against their stone

    public byte[] Depths { get; private set; } = [];// water depth, from the map

    public HeightField()
    {
        // All four materials share one shader and differ only in the parameters each binding sets.
        Ground = new ShaderMaterial { Shader = _shader };
        Terrain = new ShaderMaterial { Shader = _shader };
        Surface = new ShaderMaterial { Shader = _shader };
        SurfaceShaded = new ShaderMaterial { Shader = _shader };
        Bind(Ground);
        BindShaded(Terrain);
        Bind(Surface, surface: true);
        BindShaded(SurfaceShaded, surface: true);
    }

    /// <summary>
    /// Binds a material and gives it slope shading, the level tint and
    /// contour lines.
    /// </summary>
    public void BindShaded(ShaderMaterial material, bool surface = false)
    {
        Bind(material, surface);
        _shaded.Add(material);
        material.SetShaderParameter("shade", Shade);
        material.SetShaderParameter("level_tint", LevelTint);
        ApplyLight(material);
    }

    private void ApplyLight(ShaderMaterial material)
    {
        // Contours are drawn only on the flat view; a lifted view sends zero, which the shader
        // skips.
        material.SetShaderParameter("contour", _lifted ? 0f : Contour);
        // The light is a fixed screen direction, up and to the left, carried back to flat
        // coordinates through the inverse turn so shading keeps its screen direction as the view
        // turns. It is normalized because the squash and scale change its length.
        material.SetShaderParameter("light", _view.AffineInverse().BasisXform(new Vector2(-0.7f, -0.7f)).Normalized());
    }

    public void Bind(ShaderMaterial material, bool surface = false)
    {
        // Kept so SetView and Refresh can resend the parameters; a material bound twice is kept
        // twice.
        _bound.Add((material, surface));
        Apply(material, surface);
    }

    /// <summary>
    /// The view is an isometric turn: the inverse that unwarps a world
    /// position is handed to every shader.
    /// </summary>
    public void SetView(Transform2D view, bool lifted)
    {
        _view = view;
        _lifted = lifted;
        // Every material holds its own copy of the inverse turn, lift step, contour and light, so
        // each is resent on every view change.
        foreach (var material in _shaded) ApplyLight(material);
        foreach (var (material, surface) in _bound) Apply(material, surface);
    }
    private Transform2D _view = Transform2D.Identity;

    public void Refresh(Mirror mirror, MirrorChanges changes)
    {
        // Kept even when the early return below skips the uploads, so CPU reads use the latest
        // map.
        _mirror = mirror;
        // Water depth is recomputed from the map on a full refresh or any terrain change, whether
        // or not levels changed.
        if (changes.Full || changes.Terrain.Count > 0)
            Depths = WaterDepth.Compute(mirror.Map);

        // The base heights are uploaded only on a full refresh or an elevation
        // change; a deck change alone rebuilds just the surface texture.
        bool up = changes.Full || changes.Elevation.Count > 0;
        if (!up && changes.Deck.Count == 0) return;

        // One more corner than tiles each way: a 64 x 48 map has 65 x 49 corner levels.
        int w = mirror.Width + 1, h = mirror.Height + 1;
        ReadOnlySpan<byte> levels = mirror.Elevation.Values;

        if (up)
        {
            // What warping lifts by: the highest level the map carries.
            _top = 0;
            // Recomputed from scratch, so lowering the highest level also lowers TopLift and the
            // pick scan's start.
            foreach (byte level in levels) _top = Math.Max(_top, level);
            _texture = Upload(_texture, levels, w, h, changes.Full);
        }

        // The surface: the base levels, raised to each deck's level at its
        // corners.
        var map = mirror.Map;
        // Rebuilt from a fresh copy each time, so a removed deck drops its corners back to the
        // base level.
        _surface = levels.ToArray();
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                int tile = map.Index(x, y);
                if (!Bridges.IsDeck(map, tile)) continue;

                byte level = (byte)Bridges.Level(map, tile);
                Span<int> corners =
                [
                    map.CornerIndex(x, y), map.CornerIndex(x + 1, y),
                    map.CornerIndex(x, y + 1), map.CornerIndex(x + 1, y + 1),
                ];
                // A deck only ever raises a corner; a corner shared by two decks, or a deck over
                // higher ground, keeps the greater level.
                foreach (int corner in corners) _surface[corner] = Math.Max(_surface[corner], level);
            }
        _surfaceTexture = Upload(_surfaceTexture, _surface, w, h, changes.Full);

        // Rebinds every material, since a full refresh makes new texture objects.
        foreach (var (material, surface) in _bound) Apply(material, surface);
    }

    private static ImageTexture Upload(
        ImageTexture texture, ReadOnlySpan<byte> levels, int w, int h, bool full)
    {
        // Four bytes per corner: Rf is one 32-bit float channel, so a level of 3 reaches the
        // shader as 3.0.
        var data = new byte[w * h * 4];
        for (int i = 0; i < levels.Length; i++)
            BitConverter.TryWriteBytes(data.AsSpan(i * 4), (float)levels[i]);

        var image = Image.CreateFromData(w, h, false, Image.Format.Rf, data);

        // Updating the texture already there avoids allocating a new one; a
        // full refresh gets a fresh texture.
        if (texture != null && !full)
        {
            // Update needs an image of the same size and format, so a change of map size has to
            // come through a full refresh.
            texture.Update(image);
            return texture;
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>The lift of the highest level, or nothing on a flat view.</summary>
    public float TopLift => _lifted ? _top * StepPixels : 0f;

    /// <summary>
    /// How far warping lifts a flat position - the same bilinear read the
    /// shader interpolates.
    /// </summary>
    public float Lift(Vector2 flat, bool surface = false) => _lifted ? LevelAt(flat, surface) * StepPixels : 0f;

    /// <summary>
    /// Where a view position is on the ground. Flat that is the inverse turn;
    /// lifted, several flat positions may land on one view position and the
    /// topmost is the one seen. It is scanned for from the highest lift down,
    /// then bisected.
    /// </summary>
    public Vector2 GroundAt(Vector2 view)
    {
        Transform2D ground = _view.AffineInverse();
        if (!_lifted || _top == 0) return ground * view;

        // Candidate lifts start one step above the highest base lift and move down by PickStep. A
        // sample hits when the surface under it lifts at least that far; a top level of 5 starts
        // at 64 pixels.
        float top = _top * StepPixels + PickStep;

        // The flat position that would appear at this view position if lifted by y pixels. View Y
        // grows downward, so a lift is undone by adding it.
        Vector2 Point(float y) => ground * (view + new Vector2(0, y));

        // The first hit scanning down is the topmost surface.
        for (float y = top; y >= -PickStep; y -= PickStep)
            if (LevelAt(Point(y), true) * StepPixels >= y)
            {
                // The hit and the last missed y bracket the crossing. Eight halvings narrow a 4
                // pixel step to 1/64 pixel. A hit on the very first sample starts both ends equal.
                float near = y, far = top;
                for (int i = 0; i < 8; i++)
                {
                    float mid = (near + far) / 2;
                    if (LevelAt(Point(mid), true) * StepPixels >= mid) near = mid;
                    else far = mid;
                }
                return Point(near);
            }
            else top = y;

        return ground * view;
    }

    private float LevelAt(Vector2 flat, bool surface = false)
    {
        var mirror = _mirror;
        if (mirror == null) return 0f;

        var map = mirror.Map;
        // 32 is pixels per tile, the same height_tile handed to the shaders in Apply.
        float x = Math.Clamp(flat.X / 32f, 0, map.Width);
        float y = Math.Clamp(flat.Y / 32f, 0, map.Height);
        // Clamping makes positions off the map read the edge. Min keeps the last tile at the far
        // edge, where fx becomes 1: x = Width gives mx = Width - 1, fx = 1.
        int mx = Math.Min((int)x, map.Width - 1), my = Math.Min((int)y, map.Height - 1);
        float fx = x - mx, fy = y - my;

        // The surface reads its own corners; otherwise the map's corner
        // levels.
        byte n, e, s, w;
        // Until a refresh builds the surface it is empty, and surface reads fall back to the base
        // corners.
        if (surface && _surface.Length > 0)
        {
            n = _surface[map.CornerIndex(mx, my)];
            e = _surface[map.CornerIndex(mx + 1, my)];
            s = _surface[map.CornerIndex(mx, my + 1)];
            w = _surface[map.CornerIndex(mx + 1, my + 1)];
        }
        else
            (n, e, s, w) = Slopes.CornerLevels(map, mx, my);
        // Bilinear across the tile's four corners, matching the linear filter the shader samples
        // with, so picks and lifts agree with what is drawn.
        return Mathf.Lerp(Mathf.Lerp(n, e, fx), Mathf.Lerp(s, w, fx), fy);
    }

    private void Apply(ShaderMaterial material, bool surface)
    {
        Transform2D ground = _view.AffineInverse();
        // Before the first upload an empty texture is bound so the uniform is never unset.
        material.SetShaderParameter("heights", (surface ? _surfaceTexture : _texture) ?? new ImageTexture());
        if (_mirror != null)
            material.SetShaderParameter("corners", new Vector2(_mirror.Width + 1, _mirror.Height + 1));
        material.SetShaderParameter("inv_x", ground.X);
        material.SetShaderParameter("inv_y", ground.Y);
        // A step of zero on the flat view makes the vertex lift nothing.
        material.SetShaderParameter("step_px", _lifted ? StepPixels : 0f);
        material.SetShaderParameter("height_tile", 32f);
    }

    /// <summary>
    /// A flat plate of tiles (w x h, one quad each), warped against the
    /// heightfield in the shader rather than carrying heights of its own.
    /// UVs span the whole plate.
    /// </summary>
    public static ArrayMesh TileMesh(int w, int h, float tile)
    {
        var pts = new Vector2[(w + 1) * (h + 1)];
        var uvs = new Vector2[pts.Length];
        for (int y = 0; y <= h; y++)
            for (int x = 0; x <= w; x++)
            {
                pts[y * (w + 1) + x] = new Vector2(x, y) * tile;
                // UVs divide by w and h, so both must be at least one.
                uvs[y * (w + 1) + x] = new Vector2((float)x / w, (float)y / h);
            }

        var indices = new int[w * h * 6];
        for (int y = 0, i = 0; y < h; y++)
            for (int x = 0; x < w; x++, i += 6)
            {
                // a and b are a quad's top corners, d and c its bottom ones; triangles a-b-d and
                // b-c-d share the b-d diagonal. With w = 2 the first quad uses 0, 1, 3 and 4.
                int a = y * (w + 1) + x, b = a + 1, d = a + w + 1, c = d + 1;
                indices[i] = a; indices[i + 1] = b; indices[i + 2] = d;
                indices[i + 3] = b; indices[i + 4] = c; indices[i + 5] = d;
            }

        var arrays = new Godot.Collections.Array();
        // Godot reads the array by ArrayType slot, so it is sized to Max and unused slots stay
        // null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = pts;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// The uniforms and the height read shared by every shader that warps
    /// against the heightfield.
    /// </summary>
    public const string ShaderHead = """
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
        """;

    /// <summary>
    /// The vertex half of the warp: it inverts the ground-to-view turn, reads
    /// the height there, and moves the vertex along (0, -height).
    /// </summary>
    public const string ShaderLift = """
        vec2 world = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;
        flat_pos = inv_x * world.x + inv_y * world.y;
        VERTEX += inverse(mat2(MODEL_MATRIX[0].xy, MODEL_MATRIX[1].xy)) * vec2(0.0, -height_at(flat_pos) * step_px);
        """;

    /// <summary>
    /// These default to zero, so a material bound without BindShaded gets no slope shade, tint or
    /// contour. A contour is marked where the level crosses a whole number within one pixel's
    /// change, and levels below 0.25 get none.
    /// </summary>
    public const string ShadeHead = """
        uniform vec2 light = vec2(-0.7, -0.7);  // toward the light, on the flat map
        uniform float shade = 0.0;
        uniform float level_tint = 0.0;
        uniform float contour = 0.0;
        """;

    /// <summary>
    /// The fragment half: light from the slope of the corners around the
    /// fragment's tile on the flat map - a constant per tile - and a darkened
    /// line where a level meets the one above it.
    /// </summary>
    public const string ShaderShade = """
            if (shade > 0.0) {
                // One shade per tile, from its own corners, so flat land stays
                // flat and every slope has a crisp edge.
                ivec2 t = clamp(ivec2(floor(flat_pos / height_tile)), ivec2(0), ivec2(corners) - ivec2(2));
                float nw = texelFetch(heights, t, 0).r;
                float ne = texelFetch(heights, t + ivec2(1, 0), 0).r;
                float sw = texelFetch(heights, t + ivec2(0, 1), 0).r;
                float se = texelFetch(heights, t + ivec2(1, 1), 0).r;
                float dx = ((ne + se) - (nw + sw)) * 0.5;
                float dy = ((sw + se) - (nw + ne)) * 0.5;
                float lit = clamp(-(dx * light.x + dy * light.y) * 0.5, -1.0, 1.0);
                COLOR.rgb *= 1.0 + shade * lit + level_tint * (nw + ne + sw + se) * 0.25;
            }
            if (contour > 0.0) {
                float h = height_at(flat_pos);
                if (h > 0.25 && abs(fract(h + 0.5) - 0.5) < fwidth(h))
                    COLOR.rgb *= 1.0 - contour;
            }
        """;

    /// <summary>
    /// The heightfield's own canvas shader: the shared head, the lift as its
    /// vertex function and the shading as its fragment function.
    /// </summary>
    private const string GroundCode = "shader_type canvas_item;\n" + ShaderHead + ShadeHead
        + "\nvoid vertex() {\n" + ShaderLift + "\n}\n\nvoid fragment() {\n" + ShaderShade + "\n}";
}
