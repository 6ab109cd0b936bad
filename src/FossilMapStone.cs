/*
 * Places a readable stone at camp. It clones the rune stone from the Runestone_Meadows zone
 * location and puts this behaviour on the copy. CopyRuneStone loads that location prefab and
 * instantiates its RuneStone object under the parent, correcting for the parent's scale. It strips
 * the behaviours and lights, then swaps each material for a glow-free copy that carries the icon
 * texture. Reading the stone calls FossilSites.AskForPin.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim;

// A carved stone at camp: reading it asks which carved stones still have fossils left.
public class FossilMapStone : MonoBehaviour, Hoverable, Interactable
{
    public const string Name = "Fossil Map";
    private const string Source = "Runestone_Meadows";
    private const float Size = 0.8f;

    // a copy of the meadows rune stone with the map's carving
    public static void Build(Transform parent)
    {
        GameObject go = CopyRuneStone(parent, "PH_camp_fossilmap", Size, "fossilmap_carving");
        if (go) go.AddComponent<FossilMapStone>();
    }

    // A copy of the meadows rune stone under the parent at the given size, stripped of
    // its behaviours and lights, textured with the given icon.
    public static GameObject CopyRuneStone(Transform parent, string name, float size, string texture)
    {
        var zl = ZoneManager.Instance.GetZoneLocation(Source);
        if (zl == null)
        {
            Jotunn.Logger.LogWarning($"[Pokeheim] no {Source} location, no {name}");
            return null;
        }
        // The prefab asset has to be loaded before Asset is read.
        zl.m_prefab.Load();
        // true also searches inactive children.
        var rune = zl.m_prefab.Asset.GetComponentInChildren<RuneStone>(true);
        if (!rune)
        {
            Jotunn.Logger.LogWarning($"[Pokeheim] {Source} has no rune stone, no {name}");
            return null;
        }

        GameObject go = Object.Instantiate(rune.gameObject, parent, false);
        go.name = name;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        Vector3 ps = parent.lossyScale, rs = rune.transform.lossyScale;
        // Dividing by the parent's world scale makes the copy's world scale the rune's world scale
        // times size. A rune at 1 under a parent at 2 gets local 0.5 times 0.8, which is 0.4, and
        // ends at 0.8 in the world.
        go.transform.localScale = Vector3.Scale(rs, new Vector3(1f / ps.x, 1f / ps.y, 1f / ps.z)) * size;

        // Removes RuneStone and any other behaviour, so only the FossilMapStone added later in
        // Build reacts to interaction. DestroyImmediate clears them at once rather than at frame
        // end.
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(mb);
        // Destroys each light's whole GameObject, not just the component.
        foreach (Light l in go.GetComponentsInChildren<Light>(true))
            Object.DestroyImmediate(l.gameObject);

        Texture2D carved = ItemIcons.Item(texture)?.texture;
        // Without the icon the copy still gets glow-free materials but keeps the original texture.
        if (!carved) Jotunn.Logger.LogWarning($"[Pokeheim] Icons/{texture}.png missing: {name} keeps the rune stone's look");

        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!mats[i]) continue;
                // Each slot gets a new material, so the shared materials of real rune stones are
                // left unchanged.
                var m = new Material(mats[i]);
                // no glow
                foreach (string prop in new[] { "_EmissionColor", "_EmissiveColor" })
                    if (m.HasProperty(prop)) m.SetColor(prop, Color.black);
                // The original normal map would otherwise still apply under the new texture.
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                if (carved && m.HasProperty("_MainTex")) m.mainTexture = carved;
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
        return go;
    }

    public string GetHoverText() => Localization.instance.Localize("Fossil Map\n[<color=yellow><b>$KEY_Use</b></color>] Read the map");
    public string GetHoverName() => Name;
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the use key does nothing; only a press reads the map.
        if (hold) return false;
        Jotunn.Logger.LogInfo($"[Pokeheim] Fossil Map read: asking which carved stones have fossils left");
        FossilSites.AskForPin();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
