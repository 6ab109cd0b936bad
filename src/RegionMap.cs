using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim;

static class DictExtensions
{
    /// <summary>The value for a key, or null when it's missing.</summary>
    public static TV GetValueOrDefault<TK, TV>(this Dictionary<TK, TV> d, TK key) where TV : class
        => d.TryGetValue(key, out var v) ? v : null;
}

/// <summary>The world map with a Regions overlay. One toggle, on the full map, persisted.
/// The overlay is a texture over the same world rect as the map, so the vanilla
/// pin clicks and reveal mask still work untouched. Faint fill, dark border, name at each
/// centroid.</summary>
public class RegionMap : MonoBehaviour
{
    /// <summary>
    /// Read every frame while the big map is open, and written by the Regions checkbox.
    /// </summary>
    public static ConfigEntry<bool> Show;

    /// <summary>
    /// Private explored masks: one for what this player revealed, one for what others shared.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, BitArray> Explored =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
    private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");

    private Minimap _map;
    private RawImage _overlay;
    private Texture2D _tex;
    private RectTransform _labels;
    private RectTransform _tip;
    private Font _font;
    private float _nextPaint;
    private Region _tipFor;

    private void Update()
    {
        var map = Minimap.instance;
        if (!map || map.m_mode != Minimap.MapMode.Large || !Regions.Ensure())
        {
            if (_tip) _tip.gameObject.SetActive(false);
            _nextPaint = 0; // repaint when the big map opens
            return;
        }

        // A new Minimap instance or a destroyed overlay means everything built is gone, so rebuild
        // from scratch.
        if (_map != map || !_overlay) Build(map);
        _overlay.enabled = Show.Value;
        _labels.gameObject.SetActive(Show.Value);
        if (!Show.Value) { _tip.gameObject.SetActive(false); return; }

        // Repainting walks every fine cell, so it runs at most once every 10 seconds while the map
        // is open.
        if (Time.time > _nextPaint) { Paint(); _nextPaint = Time.time + 10f; }
        // Every frame, because panning and zooming change the map's uvRect.
        _overlay.uvRect = OurUv(map.m_mapImageLarge.uvRect);
        PlaceLabels();
        Hover();
    }

    // ---------------------------------------------------------------- coordinates

    private float Span => Regions.FineSize * Regions.Fine; // world width the fine grid covers

    /// <summary>Map texcoord -> world point.</summary>
    private Vector3 MapToWorld(float u, float v) => new Vector3(
        (u * _map.m_textureSize - _map.m_textureSize / 2f) * _map.m_pixelSize, 0f,
        (v * _map.m_textureSize - _map.m_textureSize / 2f) * _map.m_pixelSize);

    /// <summary>The uvRect our texture has to use so it lands on the same area as the vanilla
    /// map, derived from the world corner instead of assuming a square map.</summary>
    private Rect OurUv(Rect mapUv)
    {
        // MapToWorld puts texcoord 0.5 at world 0: with textureSize 2048 and pixelSize 12, u = 0
        // lands at world -12288.
        var lo = MapToWorld(mapUv.xMin, mapUv.yMin);
        // The ratio of the map's world width to the width our texture covers. A 24576-wide map
        // over a 20000-wide grid gives s = 1.2288.
        float s = _map.m_textureSize * _map.m_pixelSize / Span;
        // The fine grid is taken to start at world -10000 on both axes, so adding 10000 and
        // dividing by Span gives our texcoord.
        return new Rect((lo.x + Regions.WorldRadius) / Span, (lo.z + Regions.WorldRadius) / Span, mapUv.width * s, mapUv.height * s);
    }

    private bool IsExplored(Vector3 p)
    {
        int size = _map.m_textureSize;
        // The inverse of MapToWorld in whole explore pixels, floored so negative fractions round
        // down.
        int px = Mathf.FloorToInt(p.x / _map.m_pixelSize + size / 2f);
        int py = Mathf.FloorToInt(p.z / _map.m_pixelSize + size / 2f);
        // Points off the explore grid count as unexplored.
        if (px < 0 || py < 0 || px >= size || py >= size) return false;
        int i = py * size + px;
        // Row-major index; a cell counts if either mask has it.
        return Explored(_map).Get(i) || ExploredOthers(_map).Get(i);
    }

    // ---------------------------------------------------------------- setup

    private void Build(Minimap map)
    {
        _map = map;
        // GetBuiltinResource throws when the font is absent; the catch leaves null so the Jotunn
        // font is used instead.
        try { _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
        catch { _font = null; }
        if (!_font) _font = GUIManager.Instance.AveriaSerifBold;

        var mapRect = (RectTransform)map.m_mapImageLarge.transform;
        // One texel per fine cell, with no mipmaps; Clamp stops the edge cells wrapping onto the
        // opposite side. An earlier build's texture is released first.
        if (_tex) Destroy(_tex);
        _tex = new Texture2D(Regions.FineSize, Regions.FineSize, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        _overlay = Stretch(new GameObject("PokeheimRegions", typeof(RectTransform)), mapRect)
            .AddComponent<RawImage>();
        _overlay.texture = _tex;
        // Not a raycast target, so pin clicks reach the map image beneath.
        _overlay.raycastTarget = false;

        // Labels are recycled, not recreated: one per region, reused every frame.
        _labels = Stretch(new GameObject("PokeheimRegionNames", typeof(RectTransform)), mapRect)
            .GetComponent<RectTransform>();

        // A second checkbox in the same column. Clone the vanilla one rather than rebuilding
        // it, so another mod restyling it restyles ours too.
        var src = map.m_publicPosition; // "Visible to others"
        // Instantiating under the same parent with local values keeps the clone's anchors and size
        // matching the original's.
        var cb = Instantiate(src.gameObject, src.transform.parent, false);
        cb.name = "PokeheimRegionsToggle";
        foreach (var loc in cb.GetComponentsInChildren<MonoBehaviour>(true))
            if (loc.GetType().Name == "Localize") DestroyImmediate(loc); // its key would put "Visible to others" back
        foreach (var t in cb.GetComponentsInChildren<TMP_Text>(true)) t.text = "Regions";
        foreach (var t in cb.GetComponentsInChildren<Text>(true)) t.text = "Regions";
        var rt = (RectTransform)cb.transform;
        // One row above the vanilla toggle.
        rt.anchoredPosition += new Vector2(0, ((RectTransform)src.transform).rect.height + 26);

        var tg = cb.GetComponent<Toggle>();
        // A fresh event drops the listeners copied from the vanilla toggle, so ticking ours can't
        // change public position.
        tg.onValueChanged = new Toggle.ToggleEvent();
        // isOn is set before the listener exists, so restoring the saved value does not write the
        // config back.
        tg.isOn = Show.Value;
        tg.onValueChanged.AddListener(on => Show.Value = on);

        // A vanilla "Visible to others" button carries a darker plate behind the row that our
        // clone drops, stranding the wording on bare map. Copy one's plate in place.
        PlateBehind((RectTransform)src.transform, rt);

        _tip = new GameObject("PokeheimRegionTip", typeof(RectTransform)).GetComponent<RectTransform>();
        _tip.SetParent(map.m_largeRoot.transform, false);
        // Top-left pivot, so the cursor offset places the tip's top-left corner.
        _tip.pivot = new Vector2(0, 1);
        var tip = _tip.gameObject.AddComponent<Image>();
        tip.sprite = ItemIcons.Rounded(12);
        tip.type = Image.Type.Sliced;
        tip.color = new Color(0.08f, 0.08f, 0.1f, 0.92f);
        tip.raycastTarget = false; // it must not eat clicks meant for the map
        _tip.gameObject.SetActive(false);

        // Cleared so the first hover after a rebuild fills the new tip.
        _tipFor = null;
        _nextPaint = 0f;
    }

    /// <summary>Give our checkbox the plate behind the vanilla one we cloned: the first image
    /// in the column that covers the vanilla toggle's middle and is at most three rows high.
    /// Without one, a dark plate is drawn behind our toggle.</summary>
    private static void PlateBehind(RectTransform src, RectTransform copy)
    {
        var c = new Vector3[4];
        src.GetWorldCorners(c); // bottom-left, top-left, top-right, bottom-right
        var probe = (c[0] + c[2]) / 2; // middle of the vanilla toggle
        // One vanilla row's height in world units, used below to reject tall panels.
        float rowH = c[2].y - c[0].y;

        Image plate = null;
        var bar = (RectTransform)src.parent;
        foreach (var img in bar.GetComponentsInChildren<Image>(true))
        {
            // Skip images inside either toggle, or the checkbox's own graphic would match first.
            if (img.transform.IsChildOf(src) || img.transform.IsChildOf(copy)) continue;
            img.rectTransform.GetWorldCorners(c);
            // The candidate must cover the vanilla toggle's middle point.
            if (probe.x < c[0].x || probe.x > c[2].x || probe.y < c[0].y || probe.y > c[2].y) continue;
            if (c[2].y - c[0].y > rowH * 3) continue; // too tall to be a row plate
            plate = img;
            // The first match in hierarchy order wins.
            break;
        }

        var p = new GameObject("PokeheimRegionsPlate", typeof(RectTransform));
        var prt = (RectTransform)p.transform;
        prt.SetParent(bar, false);
        // Centre pivot and anchors make localPosition the plate's centre and sizeDelta its full
        // size.
        prt.pivot = prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
        var back = p.AddComponent<Image>();
        back.raycastTarget = false;

        var deltaFromSrc = copy.position - src.position;
        if (plate)
        {
            // Same plate, shifted by however far our toggle sits from the vanilla one.
            back.sprite = plate.sprite;
            back.type = plate.type;
            back.color = plate.color;
            back.material = plate.material;
            plate.rectTransform.GetWorldCorners(c);
        }
        else
        {
            // Nothing found: cover our toggle's own box.
            back.sprite = ItemIcons.Rounded(12);
            back.type = Image.Type.Sliced;
            back.color = new Color(0, 0, 0, 0.5f);
            copy.GetWorldCorners(c);
            // The corners are already our toggle's own, so no shift applies.
            deltaFromSrc = Vector3.zero;
        }

        // World corners into the column's local space, where the plate is placed.
        var a = bar.InverseTransformPoint(c[0] + deltaFromSrc);
        var b = bar.InverseTransformPoint(c[2] + deltaFromSrc);
        prt.localPosition = (a + b) / 2;
        // The drawn fallback is padded 12 by 6 beyond the toggle's box.
        prt.sizeDelta = plate ? (Vector2)(b - a) : (Vector2)(b - a) + new Vector2(12, 6);
        // Taking the toggle's index moves the toggle one later, so the plate draws behind it.
        prt.SetSiblingIndex(copy.GetSiblingIndex());

        Jotunn.Logger.LogInfo($"[Pokeheim] map Regions checkbox: plate {(plate ? $"copied from '{plate.name}'" : "none found behind vanilla's, drew a dark one")}, {prt.sizeDelta.x:0}x{prt.sizeDelta.y:0}");
    }

    /// <summary>Parent a RectTransform to the given one, fill its full rect and hand the
    /// object back, for a layer that tracks the map.</summary>
    private static GameObject Stretch(GameObject go, RectTransform parent)
    {
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Zero offsets with full anchors make the layer exactly cover its parent at any size.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return go;
    }

    private Text MakeText(Transform parent, int size, TextAnchor align)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>();
        t.font = _font;
        t.fontSize = size;
        t.alignment = align;
        t.color = Color.white;
        t.raycastTarget = false; // pins have to stay clickable under the labels
        // Overflow keeps long region names on one line instead of wrapping.
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        go.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f); // readable on bright tiles
        return t;
    }

    // ---------------------------------------------------------------- paint (every 10s)

    private void Paint()
    {
        int size = Regions.FineSize;
        // A fresh array of zero-alpha pixels, so cells with no region or not yet explored stay
        // see-through.
        var px = new Color32[size * size];
        for (int i = 0; i < px.Length; i++)
        {
            int region = Regions.RegionOfFine(i);
            // A negative region means the cell belongs to no region.
            if (region < 0 || !IsExplored(Regions.FineCenter(i))) continue;

            // A border pixel has a 4-neighbour that belongs to a different region.
            int x = i % size, y = i / size;
            // The bounds checks mean the texture's outer edge never counts as a border by itself.
            bool edge = (x > 0 && Regions.RegionOfFine(i - 1) != region) ||
                        (x < size - 1 && Regions.RegionOfFine(i + 1) != region) ||
                        (y > 0 && Regions.RegionOfFine(i - size) != region) ||
                        (y < size - 1 && Regions.RegionOfFine(i + size) != region);
            var c = Regions.All[region].color;
            // Borders at 35% brightness and nearly opaque; the fill keeps full colour at 22%
            // alpha.
            px[i] = edge ? new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, 0.9f) // dark border
                         : new Color(c.r, c.g, c.b, 0.22f);                        // faint fill
        }
        _tex.SetPixels32(px);
        // Apply uploads the pixels; without it the texture on screen doesn't change.
        _tex.Apply();
    }

    private void PlaceLabels()
    {
        while (_labels.childCount < Regions.All.Count) MakeText(_labels, 15, TextAnchor.MiddleCenter);
        var lr = _labels.rect;
        var uv = _overlay.uvRect;

        for (int i = 0; i < Regions.All.Count; i++)
        {
            var r = Regions.All[i];
            var txt = _labels.GetChild(i).GetComponent<Text>();

            // Centroid in overlay-local space; hide it if that spot is off the map or isn't
            // explored yet, so nothing is labelled what it isn't.
            float ou = ((r.center.x + Regions.WorldRadius) / Span - uv.xMin) / uv.width;
            // Region centre into our texcoords, then into 0..1 across the visible part. Example:
            // uv xMin 0.4, width 0.2, centre at 0.5 gives ou = 0.5.
            float ov = ((r.center.z + Regions.WorldRadius) / Span - uv.yMin) / uv.height;
            // Strict bounds, so a label exactly on the edge is hidden too.
            bool show = ou > 0 && ou < 1 && ov > 0 && ov < 1 && IsExplored(r.center);
            txt.gameObject.SetActive(show);
            if (!show) continue;

            txt.text = r.name;
            ((RectTransform)txt.transform).anchoredPosition = new Vector2((ou - 0.5f) * lr.width, (ov - 0.5f) * lr.height);
        }
    }

    // ---------------------------------------------------------------- hover name

    private void Hover()
    {
        var mapRect = (RectTransform)_map.m_mapImageLarge.transform;
        var mouse = (Vector2)Input.mousePosition;
        Region hit = null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(mapRect, mouse, null, out var local)
            && mapRect.rect.Contains(local))
        {
            // Screen -> map texcoord -> world -> region, rather than inverting our uvRect,
            // so this stays right if pan/zoom changes how the texture is shown.
            var uv = Rect.PointToNormalized(mapRect.rect, local);
            var mr = _map.m_mapImageLarge.uvRect;
            // The map's own uvRect takes the 0..1 point to a map texcoord, then to world.
            var world = MapToWorld(mr.xMin + uv.x * mr.width, mr.yMin + uv.y * mr.height);
            // Unexplored ground shows no tip, so hovering can't reveal a region early.
            if (IsExplored(world)) hit = Regions.At(world);
        }

        // Forgetting the region means coming back to it rebuilds the tip.
        if (hit == null) { _tip.gameObject.SetActive(false); _tipFor = null; return; }
        // The tip is rebuilt only when the hovered region changes, not every frame.
        if (hit != _tipFor) FillTip(hit);
        _tip.gameObject.SetActive(true);

        // Place the tip just below-right of the cursor, in its parent's space.
        var parent = (RectTransform)_tip.parent;
        // 18 pixels right and 18 down, since screen y grows upward.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, mouse + new Vector2(18, -18), null, out var anchor);
        _tip.anchoredPosition = anchor;
        _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
    }

    private void FillTip(Region r)
    {
        _tipFor = r;
        // Destroy runs at end of frame; the old children linger until then, but new ones are
        // placed on their own.
        foreach (Transform ch in _tip) Destroy(ch.gameObject);
        // With no data every species counts as neither caught nor seen.
        var data = Box.Data;

        var title = MakeText(_tip, 17, TextAnchor.UpperLeft);
        Place(title.rectTransform, 12, -8, 206, 22);
        title.text = $"{r.name}  <size=12><color=#A7A9B0>{r.biome}</color></size>";
        title.supportRichText = true;

        // Icon and name per species. Caught shows the icon as is, anything else a black
        // silhouette; names of species not seen yet stay ???.
        float row = -36;
        foreach (var (sp, p) in r.cohort)
        {
            bool caught = data != null && data.caught.Contains(sp.id);
            // Caught implies seen.
            bool seen = caught || (data != null && data.seen.Contains(sp.id));
            var icon = PartyOverlay.IconFor(sp);
            // With no icon the name still shows and the row still advances.
            if (icon)
            {
                var im = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
                im.transform.SetParent(_tip, false);
                im.sprite = icon;
                im.preserveAspect = true;
                // A black tint turns the icon into a silhouette.
                im.color = caught ? Color.white : Color.black;
                im.raycastTarget = false;
                Place(im.rectTransform, 12, row, 24, 24);
            }
            var txt = MakeText(_tip, 14, TextAnchor.MiddleLeft);
            Place(txt.rectTransform, 44, row, 174, 24);
            txt.text = (seen ? sp.name : "???") + "  <color=#A7A9B0>" + Regions.Pct(p) + (Regions.IsWaterSpecies(sp) ? " (water)" : "") + "</color>";
            txt.supportRichText = true;
            // 24-high rows at 26 apart leave a 2-pixel gap.
            row -= 26;
        }
        // Height follows the rows: three species end at row = -114, giving 122.
        _tip.sizeDelta = new Vector2(230, -row + 8);
    }

    private static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // Top-left pivot and anchors, so x runs right and negative y runs down from the top-left
        // corner.
        rt.pivot = rt.anchorMax = new Vector2(0, 1);
        rt.anchorMin = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }
}
