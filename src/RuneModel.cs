using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// The rune items' look: a flat disc in the biome's colour with a ring mark, in place of the
/// vanilla model.
/// </summary>
internal static class RuneModel
{
    private const float Size = 0.2f;
    private const float Thick = 0.035f;
    /// <summary>
    /// A biome missing here gets a gray body.
    /// </summary>
    private static readonly Dictionary<string, string> Colors = new()
    {
        ["Meadows"] = "#6C5033",
        ["BlackForest"] = "#9E8150",
        ["Swamp"] = "#455055",
        ["Mountain"] = "#9E9E9E",
        ["Plains"] = "#0D3512",
        ["Mistlands"] = "#191D24",
        ["AshLands"] = "#353A3F",
        ["DeepNorth"] = "#CB7C3E",
        ["Master"] = "#6A2C8F"
    };

    /// <summary>A copy of the vanilla item's material (same shader as the held item) with this biome's mark.</summary>
    public static Material Material(string biome, GameObject vanilla)
    {
        var orig = vanilla.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        // A copy, so the vanilla item's shared material keeps its look.
        var mat = orig ? new Material(orig) : new Material(Shader.Find("Standard"));
        var body = ItemIcons.Parse(Colors.TryGetValue(biome, out var hex) ? hex : null, Color.gray);
        mat.mainTexture = Face(body);
        mat.color = Color.white;
        if (mat.HasProperty("_BumpMap"))
        {
            mat.SetTexture("_BumpMap", null);
        }

        foreach (var prop in new[] { "_Hue", "_Saturation", "_Value" })
        {
            if (mat.HasProperty(prop))
            {
                mat.SetFloat(prop, 0);
            }
        }

        return mat;
    }

    /// <summary>
    /// A pivot under the attach point, turned to lie flat, that a custom rune part goes under.
    /// </summary>
    public static Transform Pivot(GameObject prefab)
    {
        var holder = new GameObject("PokeheimRune").transform;
        // Falls back to the prefab root when there is no "attach" child.
        holder.SetParent(prefab.transform.Find("attach") ?? prefab.transform, false);
        var face = new GameObject("Flat").transform;
        face.SetParent(holder, false);
        // Turned -90 degrees on X so a part built facing forward lies flat.
        face.localRotation = Quaternion.Euler(-90f, 0, 0);
        return face;
    }

    /// <summary>
    /// The default rune look: the prefab's renderers hidden and a flat disc with the given
    /// material under the attach point.
    /// </summary>
    public static void Apply(GameObject prefab, Material mat, float size = Size, float thick = Thick)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        // The same parent Pivot uses, so the disc goes where the held item sits.
        var attach = prefab.transform.Find("attach") ?? prefab.transform;

        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.name = "PokeheimRune";
        go.transform.SetParent(attach, false);
        // Cancels the parent's world scale; kept at 0.001 or more so it never divides by zero.
        var unscale = 1f / Mathf.Max(0.001f, attach.lossyScale.x);
        // The cylinder primitive is two units tall, so the Y scale is half the thickness.
        go.transform.localScale = new Vector3(size, thick / 2, size) * unscale;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>A larger rune with the trainer's picture on its face and a warm light.</summary>
    public static void ApplyTrainer(GameObject prefab, Sprite? icon)
    {
        var orig = prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        var mat = orig ? new Material(orig) : new Material(Shader.Find("Standard"));
        mat.mainTexture = TrainerFace(icon);
        mat.color = Color.white;
        if (mat.HasProperty("_BumpMap"))
        {
            mat.SetTexture("_BumpMap", null);
        }

        foreach (var prop in new[] { "_Hue", "_Saturation", "_Value" })
        {
            if (mat.HasProperty(prop))
            {
                mat.SetFloat(prop, 0);
            }
        }

        // Apply names the disc "PokeheimRune" under attach; the light is found by that name.
        Apply(prefab, mat, size: 0.28f, thick: 0.06f);
        var pivot = prefab.transform.Find("attach") ?? prefab.transform;
        // So the card is readable on the overworld.
        var light = pivot.Find("PokeheimRune").gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.8f, 0.4f);
        light.range = 1.2f;
        light.intensity = 0.6f;
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// A gold face with a dark rim and the icon printed over its middle.
    /// </summary>
    private static Texture2D TrainerFace(Sprite? icon)
    {
        var gold = new Color(0.78f, 0.6f, 0.25f);
        var rim = Color.Lerp(gold, Color.black, 0.4f);
        Color[]? art = null;
        try
        {
            // Reading the icon may fail; the face then stays plain gold.
            if (icon)
            {
                // Resampled on the GPU to 128 by 128, so the icon texture need not be readable.
                art = Readable(icon!.texture, 128);
            }
        }
        catch (System.Exception e)
        {
            Jotunn.Logger.LogWarning($"[Pokeheim] Warden Rune face: plain gold ({e.Message})");
        }

        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var px = new Color[128 * 128];
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                // Centred coordinates in -1..1.
                float u = ((x + 0.5f) / 128 * 2f) - 1f, v = ((y + 0.5f) / 128 * 2f) - 1f;
                // Points farther than 0.86 of the radius from centre form the dark rim.
                var c = Mathf.Sqrt((u * u) + (v * v)) > 0.86f ? rim : gold;
                if (art is not null)
                {
                    // The icon fills the middle 80% of the face.
                    int sx = Mathf.FloorToInt((((x + 0.5f) / 128) - .1f) / .8f * 128), sy = Mathf.FloorToInt((((y + 0.5f) / 128) - .1f) / .8f * 128);
                    if (sx >= 0 && sy >= 0 && sx < 128 && sy < 128)
                    {
                        var p = art[(sy * 128) + sx];
                        // Blended by the icon's alpha, so transparent parts leave the gold
                        // showing.
                        c = Color.Lerp(c, p, p.a);
                    }
                }
                // Alpha is forced to 1; the face is never see-through.
                px[(y * 128) + x] = new Color(c.r, c.g, c.b, 1);
            }
        }

        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    /// <summary>The picture's square, GPU-resampled to an n-by-n texture, readable.</summary>
    private static Color[] Readable(Texture src, int n)
    {
        var rt = RenderTexture.GetTemporary(n, n, 0, RenderTextureFormat.ARGB32);
        // The active render target is saved first and restored after, so whatever was rendering is
        // not disturbed.
        var old = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, n, n), 0, 0);
        tex.Apply();
        RenderTexture.active = old;
        RenderTexture.ReleaseTemporary(rt);
        var px = tex.GetPixels();
        // The temporary texture is destroyed once its pixels are copied out.
        Object.Destroy(tex);
        return px;
    }

    /// <summary>Rings at mid-radius and around the hub joined by two bars, over the biome's body color.</summary>
    private static Texture2D Face(Color body)
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var rim = Color.Lerp(body, Color.black, 0.35f);
        // A light mark on a dark body, a dark mark on a light one, split at grayscale 0.35.
        var mark = body.grayscale < 0.35f ? new Color(0.7f, 0.7f, 0.68f) : new Color(0.06f, 0.05f, 0.04f);
        var px = new Color[128 * 128];
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var u = ((x + 0.5f) / 128 * 2f) - 1f;
                var v = ((y + 0.5f) / 128 * 2f) - 1f;
                var r = Mathf.Sqrt((u * u) + (v * v));
                var c = Mathf.Abs(r - 0.55f) < 0.035f || Mathf.Abs(r - 0.15f) < 0.03f ||
                          (r > 0.15f && r < 0.55f && Mathf.Abs(Mathf.Abs(v) - 0.045f) < 0.015f) ? mark : r > 0.82f ? rim : body;
                // Perlin noise darkens each pixel by up to 8%, giving a stone grain.
                var vein = 1 - (0.08f * Mathf.PerlinNoise(x * 0.15f, y * 0.15f));
                px[(y * 128) + x] = new Color(c.r * vein, c.g * vein, c.b * vein, 1);
            }
        }

        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }
}
