using System.Collections.Generic;
using System.IO;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// Sprites for the plugin's items and UI: rune balls, trainer runes, socket backdrops, type badges
/// and plain white masks. PNG files beside the plugin take the place of the generated art where
/// they exist, and every sprite is cached by its key.
/// </summary>
internal static class ItemIcons
{
    private const int Size = 64;
    private static readonly Dictionary<string, Sprite> Cache = new();

    // Item icons dropped into the Icons folder beside the plugin's assembly win over the generated ones:
    //   <item>.png                                - any plugin-provided item, e.g. rune_fire.png
    private static readonly string IconDir = Path.Combine(Path.GetDirectoryName(typeof(ItemIcons).Assembly.Location), "Icons");
    public static string PrivateDir;

    // The biome-tinted rune ball, brightened towards white once bound. An icon file is matched by name
    // when it's there:
    //   rune_<biome>[_bound].png                             beats the generated ball for that biome
    public static Sprite Rune(string biome, bool filled)
    {
        string key = $"rune_{biome}_{filled}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        var tint = Parse(GameData.BiomeColor(biome), Color.gray);
        // The bound variant looks for a "_bound" file name. A found file is cached under the rune
        // key, so the biome colour is only used when falling back to the generated ball.
        return Cache[key] = Item("rune_" + biome + (filled ? "_bound" : ""))
            ?? Ball(filled ? Color.Lerp(tint, Color.white, 0.5f) : tint);
    }

    /// <summary>
    /// A drop-in plugin icon for an item: Icons/&lt;name&gt;.png beside the plugin's assembly, e.g.
    /// Item("rune_fire") or Item("rune_fire_bound"). Loaded once and cached - null when there's no
    /// such file (the caller falls back to the generated art).
    /// </summary>
    public static Sprite Item(string name)
    {
        string key = "icon_" + name;
        // A missing file is cached as null, so each name touches the disk only once. A file added
        // later isn't picked up until the cache is rebuilt.
        return Cache.TryGetValue(key, out var hit) ? hit
            : Cache[key] = Png(Path.Combine(IconDir, name + ".png"));
    }

    // A trainer rune's own icon: trainer_<tier>.png overrides, else a ball shaded from bronze to gold
    // with the trainer's rank (0–7).
    public static Sprite TrainerRune(int tier)
    {
        // The file override is looked up first and cached under "icon_trainer_<tier>", which never
        // collides with the generated ball's "trainer_<tier>" key.
        var loaded = Item($"trainer_{tier}");
        if (loaded != null) return loaded;
        string key = $"trainer_{tier}";
        // tier / 7 runs from bronze at 0 to gold at 7; tier 3 gives about 0.43. Color.Lerp clamps,
        // so a tier above 7 stays gold and a negative one stays bronze.
        return Cache.TryGetValue(key, out var hit) ? hit : Cache[key] = 
       Ball(Color.Lerp(new Color(0.55f, 0.38f, 0.12f), new Color(1f, 0.85f, 0.35f), tier / 7f));
    }

    // The Socket display's backdrop - Sockets/socket_party.png or socket_trainer.png under PrivateDir,
    // else the plugin icon of the same name.
    public static Sprite Socket(bool trainer)
    {
        string key = $"socket_{trainer}";
        return Cache.TryGetValue(key, out var hit)
            ? hit : Cache[key] = Png(Path.Combine(PrivateDir ?? "", "Sockets", (trainer ? "socket_trainer" : "socket_party") + ".png")) ?? Item(trainer ? "socket_trainer" : "socket_party");
    }

    // A sprite recoloured (and optionally desaturated) for the "spent/locked" version of a power's
    // icon. Returns null on a null source.
    public static Sprite Tinted(Sprite src, Color tint, bool grey = false)
    {
        if (!src) return null;
        var r = src.textureRect;
        var rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0, RenderTextureFormat.ARGB32);

        // The whole texture goes through a RenderTexture, so a sprite packed in an atlas can be
        // cut out by its textureRect afterwards. The Blit makes rt the active target, so the
        // previous target is read before it.
        var prev = RenderTexture.active;
        Graphics.Blit(src.texture, rt);

        // ReadPixels reads from the active RenderTexture, so it must be switched before the read.
        // The previous target is restored before the temporary is released.
        RenderTexture.active = rt;
        var copy = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);

        // Only the sprite's own rectangle is copied, so the copy is textureRect-sized, not
        // atlas-sized.
        copy.ReadPixels(r, 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var px = copy.GetPixels();
        for (int i = 0; i < px.Length; i++)
        {
            if (grey)
            {
                // Luminance weights 0.3/0.59/0.11 sum to 1, so white stays white before tinting.
                float l = px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f;
                px[i].r = px[i].g = px[i].b = l;
            }
            // The tint multiplies each channel and leaves alpha, so transparent areas stay
            // transparent.
            px[i] = new Color(px[i].r * tint.r, px[i].g * tint.g, px[i].b * tint.b, px[i].a);
        }
        copy.SetPixels(px);
        copy.Apply();

        return Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height), new Vector2(0.5f, 0.5f));
    }

    // A sprite loaded from a PNG file, or null when the file isn't there.
    public static Sprite Png(string path) =>
        File.Exists(path) ? AssetUtils.LoadSpriteFromFile(path) : null;

    // A white disc whose alpha carries the shape: 1 inside (optionally just the ring between
    // r-ring and r when ring > 0 - a status "bar"), fading over a pixel at the edge; dashes > 0
    // cuts the ring into that many arcs. Tinted by its image colour.
    public static Sprite Circle(int size, float ring = 0f, int dashes = 0)
    {
        string key = $"circle_{size}_{ring}_{dashes}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        var p = new Color[size * size];
        // c is the centre between pixel centres; for size 64 it is 31.5.
        float c = size * 0.5f - 0.5f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float d = new Vector2(x - c, y - c).magnitude;
            // Full alpha for d ≤ c-0.5, zero for d ≥ c+0.5, a one-pixel antialiased edge.
            float a = Mathf.Clamp01(c - d + 0.5f);
            // The same one-pixel fade on the inner edge keeps only the band between c-ring and c.
            if (ring > 0f) a *= Mathf.Clamp01(d - (c - ring) + 0.5f);
            // The angle is turned into a fraction of one dash period. Anything past 0.55 is cut,
            // leaving 55% arc and 45% gap per dash.
            if (dashes > 0 && Mathf.Repeat(Mathf.Atan2(y - c, x - c) / (2f * Mathf.PI) * dashes, 1f) > 0.55f) a = 0f;
            p[y * size + x] = new Color(1f, 1f, 1f, a);
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(p);
        tex.Apply();
        return Cache[key] = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    // A white rounded rectangle with a uniform corner radius and matching 9-slice borders, tinted by
    // its image colour.
    public static Sprite Rounded(int radius)
    {
        string key = $"rounded_{radius}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // Two corners plus a 2-pixel middle; radius 8 gives 18×18. With 9-slice borders equal to
        // radius, only that middle stretches.
        int size = radius * 2 + 2;
        var p = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Subtracting 1 makes the central 2 pixels flat, with distance 0, so the corners are
            // true quarter circles of the given radius.
            float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - size * 0.5f) - 1f);
            float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - size * 0.5f) - 1f);
            p[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius - new Vector2(dx, dy).magnitude + 0.5f));
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(p);
        tex.Apply();
        return Cache[key] = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(radius, radius, radius, radius));
    }

    // A type's colour.
    public static Color TypeColor(string type) => type switch
    {
        "Normal" => Parse("#9FA19F", Color.gray),
        "Fire" => Parse("#E62829", Color.gray),
        "Water" => Parse("#2980EF", Color.gray),
        "Grass" => Parse("#3FA129", Color.gray),
        "Electric" => Parse("#D9A800", Color.gray),
        "Ice" => Parse("#3DCEF3", Color.gray),
        "Fighting" => Parse("#FF8000", Color.gray),
        "Poison" => Parse("#9141CB", Color.gray),
        "Ground" => Parse("#915121", Color.gray),
        "Flying" => Parse("#81B9EF", Color.gray),
        "Psychic" => Parse("#EF4179", Color.gray),
        "Bug" => Parse("#91A119", Color.gray),
        "Rock" => Parse("#AFA981", Color.gray),
        "Ghost" => Parse("#704170", Color.gray),
        "Dragon" => Parse("#5060E1", Color.gray),
        "Dark" => Parse("#624D4E", Color.gray),
        "Steel" => Parse("#60A1B8", Color.gray),
        "Fairy" => Parse("#EF70EF", Color.gray),
        _ => Parse("#6D7080", Color.gray),
    };

    // The type's badge: a disc in the type's own colour with its glyph (Symbol below) drawn in white.
    public static Sprite TypeIcon(string type)
    {
        string key = "type_" + type;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        var col = TypeColor(type);
        var px = new Color[Size * Size];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            // 2x2 supersampled, so the rim and the glyph's edges come out smoothed
            float cover = 0f, glyph = 0f;
            for (int s = 0; s < 4; s++)
            {
                // The four samples sit at pixel offsets 0.25 and 0.75, mapped to -1..1 across the
                // badge.
                float u = (x + 0.25f + 0.5f * (s % 2)) / Size * 2f - 1f, v = (y + 0.25f + 0.5f * (s / 2)) / Size * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // 0.97 keeps the disc just inside the texture edge, so the clamped border stays
                // transparent.
                if (r <= 0.97f) cover += 0.25f;
                // Dividing by 0.62 shrinks the glyph's -1..1 space to 0.62 of the disc. The glyph
                // is only counted inside the disc.
                if (r <= 0.97f && Symbol(type, u / 0.62f, v / 0.62f)) glyph += 0.25f;
            }
            // The type's colour with a white glyph; alpha is the disc's coverage.
            var c = Color.Lerp(col, Color.white, glyph);
            c.a = cover;
            px[y * Size + x] = c;
        }
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(px);
        tex.Apply();
        return Cache[key] = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
    }

    // Glyph primitives, in the glyph's own unit coordinates (-1..1, v up); TypeIcon scales the glyph
    // to 0.62 of the disc.
    private static bool Circle(float u, float v, float cx, float cy, float r) => (u - cx) * (u - cx) + (v - cy) * (v - cy) <= r * r;
    private static bool Poly(float u, float v, params float[] p)
    {
        bool inside = false;
        // p holds x,y pairs; j starts at the last vertex, so the closing edge is tested too. An
        // odd number of crossings means inside.
        for (int i = 0, j = p.Length - 2; i < p.Length; j = i, i += 2) // even-odd - holes come free
            if (p[i + 1] > v != p[j + 1] > v && u < (p[j] - p[i]) * (v - p[i + 1]) / (p[j + 1] - p[i + 1]) + p[i]) inside = !inside;
        return inside;
    }
    // A tapering stroke: full-width at the base ball (bx,by) narrowing to a point at the tips
    // (tx,ty) - Fire's outer wisps and Water's single stream.
    private static bool Tongue(float u, float v, float bx, float by, float r, float tx, float ty)
    {
        if (Circle(u, v, bx, by, r)) return true;
        float dx = tx - bx, dy = ty - by, len = Mathf.Sqrt(dx * dx + dy * dy);
        // along is 0 at the base centre and 1 at the tip. across is the perpendicular distance
        // from the axis.
        float along = ((u - bx) * dx + (v - by) * dy) / (len * len);
        float across = Mathf.Abs((u - bx) * dy - (v - by) * dx) / len;
        // The half-width shrinks linearly from r at the base to 0 at the tip. The base ball rounds
        // off the wide end.
        return along >= 0f && along <= 1f && across < r * (1f - along);
    }
    // A round-capped stroke between two points - the snowflake's three axes.
    private static bool Bar(float u, float v, float x0, float y0, float x1, float y1, float w)
    {
        // Clamping t to the segment makes the ends round caps.
        float dx = x1 - x0, dy = y1 - y0, t = Mathf.Clamp01(((u - x0) * dx + (v - y0) * dy) / (dx * dx + dy * dy));
        float px = x0 + t * dx - u, py = y0 + t * dy - v;
        // w is the full stroke width, so the test is against (w/2)².
        return px * px + py * py <= w * w * 0.25f;
    }
    private static bool Symbol(string type, float u, float v) => type switch
    {
        // flame - three tongues with a hollow cut into the middle one
        "Fire" => (Tongue(u, v, 0f, -0.35f, 0.55f, -0.05f, 0.95f) || Tongue(u, v, 0.25f, -0.3f, 0.35f, 0.6f, 0.55f) || Tongue(u, v, -0.3f, -0.35f, 0.3f, -0.6f, 0.3f)) && !Tongue(u, v, 0f, -0.5f, 0.2f, 0f, 0.1f),
        "Water" => Tongue(u, v, 0f, -0.3f, 0.6f, 0f, 0.95f),
        // leaf - the lens where two circles overlap, turned 45°, split by a thin vein
        "Grass" => Circle((u + v) * 0.7071f, (v - u) * 0.7071f, 0f, -0.45f, 0.8f) && Circle((u + v) * 0.7071f, (v - u) * 0.7071f, 0f, 0.45f, 0.8f) && Mathf.Abs((v - u) * 0.7071f) > 0.05f,
        // zigzag bolt
        "Electric" => Poly(u, v, 0.25f, 0.95f, -0.45f, 0.05f, -0.02f, 0.05f, -0.25f, -0.95f, 0.45f, -0.02f, 0.02f, -0.02f),
        // snowflake - three round-capped axes
        "Ice" => Bar(u, v, 0f, -0.9f, 0f, 0.9f, 0.18f) || Bar(u, v, -0.78f, -0.45f, 0.78f, 0.45f, 0.18f) || Bar(u, v, -0.78f, 0.45f, 0.78f, -0.45f, 0.18f),
        // fist - a block with two finger gaps cut into its top
        "Fighting" => Mathf.Abs(u) < 0.7f && Mathf.Abs(v + 0.05f) < 0.6f && (!(v > 0.1f) || (Mathf.Abs(u + 0.23f) >= 0.04f && Mathf.Abs(u - 0.23f) >= 0.04f)),
        // three bubbles
        "Poison" => Circle(u, v, -0.3f, -0.25f, 0.45f) || Circle(u, v, 0.38f, 0f, 0.33f) || Circle(u, v, -0.05f, 0.6f, 0.22f),
        // mountains - a peak with a foothill, nearly filling the ball
        "Ground" => Poly(u, v, -0.95f, -0.6f, -0.3f, 0.6f, 0.05f, 0f, 0.4f, 0.4f, 0.95f, -0.6f),
        // wing - a swept polygon
        "Flying" => Poly(u, v, -0.9f, -0.2f, 0.9f, 0.8f, 0.45f, 0.1f, 0.8f, 0.1f, 0.3f, -0.3f, 0.6f, -0.4f, -0.2f, -0.6f),
        // eye - the lens of two overlapping circles, with a ring cut round the pupil
        "Psychic" => Circle(u, v, 0f, -0.55f, 0.95f) && Circle(u, v, 0f, 0.55f, 0.95f)
                     && (!Circle(u, v, 0f, 0f, 0.32f) || Circle(u, v, 0f, 0f, 0.15f)),
        // beetle - oval body split down the middle, two antennae
        "Bug" => (Mathf.Pow(u / 0.55f, 2f) + Mathf.Pow((v + 0.15f) / 0.75f, 2f) <= 1f && Mathf.Abs(u) > 0.05f)
                 || Bar(u, v, -0.15f, 0.5f, -0.4f, 0.9f, 0.12f) || Bar(u, v, 0.15f, 0.5f, 0.4f, 0.9f, 0.12f),
        // boulder - an irregular polygon
        "Rock" => Poly(u, v, -0.85f, -0.6f, -0.65f, 0.3f, -0.15f, 0.75f, 0.55f, 0.55f, 0.85f, -0.1f, 0.55f, -0.6f),
        // ghost - round head over a body, two notches in the hem, two eyes
        "Ghost" => ((Circle(u, v, 0f, 0.15f, 0.65f) || (Mathf.Abs(u) < 0.65f && v < 0.15f && v > -0.75f))
                    && !Circle(u, v, -0.33f, -0.8f, 0.2f) && !Circle(u, v, 0.33f, -0.8f, 0.2f)
                    && !Circle(u, v, -0.22f, 0.2f, 0.12f) && !Circle(u, v, 0.22f, 0.2f, 0.12f)),
        // dragon - a fang-like wedge
        "Dragon" => Poly(u, v, -0.6f, 0.85f, 0.6f, 0.85f, 0.15f, -0.95f, 0f, -0.2f),
        // crescent moon - a disc with an offset disc cut out of it
        "Dark" => Circle(u, v, 0f, 0f, 0.85f) && !Circle(u, v, 0.4f, 0.25f, 0.72f),
        // nut - a hexagon with its bolt hole knocked out of it
        "Steel" => Poly(u, v, 0.85f, 0f, 0.42f, 0.74f, -0.42f, 0.74f, -0.85f, 0f, -0.42f, -0.74f, 0.42f, -0.74f) && !Circle(u, v, 0f, 0f, 0.35f),
        // four-pointed star
        "Fairy" => Mathf.Sqrt(Mathf.Abs(u)) + Mathf.Sqrt(Mathf.Abs(v)) <= 1f,
        _ => Circle(u, v, 0f, 0f, 0.8f) && !Circle(u, v, 0f, 0f, 0.48f),
    };

    /// <summary>
    /// A null hex becomes "", which fails to parse and yields the fallback.
    /// </summary>
    public static Color Parse(string hex, Color fallback) =>
        ColorUtility.TryParseHtmlString(hex ?? "", out var c) ? c : fallback;

    // A lit ball in the given colour with a dark band, a cream button, a dark rim and a highlight.
    public static Sprite Ball(Color color)
    {
        var px = new Color[Size * Size];
        var light = new Vector2(-0.45f, 0.55f);
        var dark = new Color(0.22f, 0.2f, 0.19f);
        var cream = new Color(0.78f, 0.72f, 0.6f);
        Vector2 c = new Vector2((Size - 1) / 2f, (Size - 1) / 2f);
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            // The ball radius is 27 pixels, leaving a transparent margin in the 64-pixel texture.
            if ((new Vector2(x, y) - c).magnitude / 27f > 1f) { px[y * Size + x] = Color.clear; continue; }
            Vector2 n = (new Vector2(x, y) - c) / 27f;
            float d = n.magnitude;
            // Lighting ranges 0.55..1: a dot with the light direction plus a sphere-height term,
            // so the ball never goes fully dark.
            float lit = 0.55f + 0.45f * Mathf.Clamp01(Vector2.Dot(n, light) + Mathf.Sqrt(1f - d * d) * 0.6f);
            var col = color * lit;
            // dark equator band, cream button, dark rim, glossy highlight
            if (Mathf.Abs(n.y) < 0.12f) col = dark * (0.8f + 0.4f * lit);
            float db = (new Vector2(x, y) - c).magnitude;
            // Button measured in pixels: cream inside 5, dark ring from 5 to 7.
            if (db < 7f) col = db < 5f ? cream * (0.9f + 0.2f * (1f - db / 5f)) : dark;
            // The outer 7% of the radius blends fully to the rim colour at the edge.
            if (d > 0.93f) col = Color.Lerp(col, dark, (d - 0.93f) / 0.07f);
            // The highlight is a soft spot of radius 0.25 at (-0.35, 0.4), upper left, matching
            // the light direction.
            float hl = Mathf.Clamp01(1f - (n - new Vector2(-0.35f, 0.4f)).magnitude / 0.25f);
            col = Color.Lerp(col, Color.white, hl * 0.6f);
            col.a = 1f;
            px[y * Size + x] = col;
        }
        return Make(px);
    }

    // A flame-shaped glow in the given colour, over a soft aura.
    public static Sprite Spirit(Color color)
    {
        var px = new Color[Size * Size];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            float u = (x - 31.5f) / 32f, v = (y - 26f) / 32f; // flame centre low, tip reaching up
            // Below the centre the width follows an ellipse reaching v = -0.42. Above it the width
            // tapers linearly from 0.55 to a point at v = 0.9.
            float half = v < 0 ? 0.55f * Mathf.Sqrt(Mathf.Max(0f, 1f - (v / 0.42f) * (v / 0.42f))) : 0.55f * Mathf.Max(0f, 1f - v / 0.9f);
            // inside is 1 on the flame's axis and 0 at its edge; -1 marks rows with no flame
            // width.
            float inside = half > 0f ? 1f - Mathf.Abs(u) / half : -1f;
            float aura = Mathf.Clamp01(1f - new Vector2(u, v * 0.8f).magnitude / 0.75f);
            var col = color * 0.9f;
            // Outside the flame only the aura shows, at most 0.55 alpha, falling off
            // quadratically.
            col.a = aura * aura * 0.55f;
            if (inside > 0f && v > -0.42f && v < 0.9f)
            {
                float core = Mathf.Clamp01(inside * 1.6f - Mathf.Max(0f, v) * 1.2f); // brighter up toward the tip
                col = Color.Lerp(color, Color.white, core * core);
                // Alpha reaches 1 a third of the way in from the edge, giving a soft one-sided
                // fade.
                col.a = Mathf.Clamp01(inside * 3f);
            }
            px[y * Size + x] = col;
        }
        return Make(px);
    }

    /// <summary>
    /// Every generated Size×Size sprite shares this setup: bilinear filtering, clamped edges,
    /// centred pivot and 100 pixels per unit.
    /// </summary>
    private static Sprite Make(Color[] px)
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
    }
}
