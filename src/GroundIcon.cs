/*
 * Gives every placed copy of a registered prefab a camera-facing sprite in place of its meshes:
 * Add stores the sprite and height under the prefab's name and attaches this component, each
 * copy's Awake looks that entry up to hide its renderers and build the scaled sprite child, and
 * LateUpdate keeps it turned with the camera.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// Hides a prefab's renderers and shows a sprite in their place, turned to face the camera.
/// </summary>
public class GroundIcon : MonoBehaviour
{
    /// <summary>
    /// A later Add for the same prefab name replaces its entry, and copies read it only in Awake.
    /// </summary>
    private static readonly Dictionary<string, (Sprite sprite, float height)> Icons = new();

    /// <summary>Shows a sprite over this prefab's placed copies, sized to its height.</summary>
    public static void Add(GameObject prefab, Sprite sprite, float size = 0.4f)
    {
        Icons[prefab.name] = (sprite, size);
        if (!prefab.GetComponent<GroundIcon>())
        {
            prefab.AddComponent<GroundIcon>();
        }
    }

    private Transform? _pic;

    private void Awake()
    {
        // With no entry or no sprite, the copy keeps its own renderers and gets no picture.
        if (!Icons.TryGetValue(Utils.GetPrefabName(gameObject), out var entry) || !entry.sprite)
        {
            return;
        }

        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        var pic = new GameObject("PokeheimIcon");
        _pic = pic.transform;
        _pic.SetParent(transform, false);
        _pic.localPosition = Vector3.up * entry.height * 0.5f;

        var sr = pic.AddComponent<SpriteRenderer>();
        sr.sprite = entry.sprite;
        var px = Mathf.Max(entry.sprite.rect.width, entry.sprite.rect.height) / entry.sprite.pixelsPerUnit;
        // The sprite's longer side becomes height world units: a 256-pixel sprite at 100 pixels
        // per unit is 2.56 units, so height 0.4 gives 0.156 at parent scale 1.
        _pic.localScale = Vector3.one * entry.height / Mathf.Max(0.001f, px) / Mathf.Max(0.001f, transform.lossyScale.x);
    }

    private void LateUpdate()
    {
        var camera = Utils.GetMainCamera();
        if (_pic && camera)
        {
            _pic.rotation = camera.transform.rotation;
        }
    }
}
