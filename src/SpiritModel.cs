using UnityEngine;
using UnityEngine.Rendering;

namespace Pokeheim;

/// <summary>
/// The spirit item's look: a model from <see cref="Models"/> if there is one, else a glowing
/// sphere in the given colour, with a light and a gentle bob.
/// </summary>
internal static class SpiritModel
{
    private const float Orb = 0.16f;
    private const float Hover = 0.2f;

    public static void Apply(GameObject prefab, Color color, string model)
    {
        // Read before the renderers are hidden, so the sphere can reuse the shader of the prefab's
        // art.
        var art = prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        var holder = new GameObject("PokeheimSpirit").transform;
        holder.SetParent(prefab.transform, false);
        // Cancels the prefab's world scale so the orb and model come out at their own size.
        holder.localScale = Vector3.one / Mathf.Max(0.001f, prefab.transform.lossyScale.x);
        holder.localPosition = Vector3.up * Orb / Mathf.Max(0.001f, prefab.transform.lossyScale.y);

        // A model replaces the sphere; the collider is stretched only then.
        if (Models.ItemVisual(prefab, model, holder))
        {
            // The collider grows by the hover height to cover the model.
            var hitbox = prefab.GetComponent<BoxCollider>();
            var by = Hover / Mathf.Max(0.001f, prefab.transform.lossyScale.y);
            // Centre moved down by half the added height, so the top of the box stays put and the
            // bottom grows downward.
            hitbox.center -= Vector3.up * by / 2f;
            hitbox.size += Vector3.up * by;
        }
        else
        {
            // Body lightened 30% toward white; emission at 1.5 times the colour, so the orb reads
            // as glowing.
            Sphere(holder, Orb, Mat(art, Color.Lerp(color, Color.white, 0.3f), color * 1.5f));
        }

        // Stays upright: no tipping over on X or Z.
        var body = prefab.GetComponent<Rigidbody>();
        if (body)
        {
            body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }

        // A glow in the colour.
        var light = holder.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 1.6f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;

        holder.gameObject.AddComponent<SpiritBob>();
    }

    private static GameObject Sphere(Transform parent, float size, Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Removed at once, so the sphere adds no second collider to the item.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one * size;
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    /// <summary>Any leftover hue shift zeroed, and when the shared material has emission a
    /// glow tinted the same as the colour.</summary>
    private static Material Mat(Material? src, Color color, Color glow)
    {
        // Falls back to the Standard shader when the prefab has no MeshRenderer material.
        var mat = src ? new Material(src) : new Material(Shader.Find("Standard"));
        // A white texture so the tint alone gives the colour.
        mat.mainTexture = Texture2D.whiteTexture;
        mat.color = color;
        if (mat.HasProperty("_BumpMap"))
        {
            mat.SetTexture("_BumpMap", null);
        }

        if (mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", glow);
            if (mat.HasProperty("_EmissionMap"))
            {
                mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            }
        }

        // Zeroed where the shader has them, so an inherited hue shift does not change the colour.
        foreach (var prop in new[] { "_Hue", "_Saturation", "_Value" })
        {
            if (mat.HasProperty(prop))
            {
                mat.SetFloat(prop, 0);
            }
        }

        return mat;
    }
}

/// <summary>A gentle bob and turn, offset per instance so a group does not move in step.</summary>
public class SpiritBob : MonoBehaviour
{
    private Vector3 _base;
    private float _phase;

    private void Awake()
    {
        _base = transform.localPosition;
        // A random phase from 0 to about 2π, one full sine cycle.
        _phase = Random.value * 6.28f;
    }

    private void Update()
    {
        var t = Time.time + _phase;
        // A 0.04 amplitude divided by the parent's scale, so the bob is the same size in the world
        // at any scale.
        transform.localPosition = _base + Vector3.up * (0.04f * Mathf.Sin(t * 2) / Mathf.Max(0.001f, transform.parent.lossyScale.y));
        // Sets world rotation directly: 40 degrees a second around Y, whatever the parent's
        // rotation.
        transform.rotation = Quaternion.Euler(0, t * 40, 0);
    }
}
