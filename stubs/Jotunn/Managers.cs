// Stand-in for Jotunn: the managers that clone prefabs and register the plug-in's prefabs, items, status effects, creatures and locations into the game stand-in, plus its GUI helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Each manager keeps what the plug-in adds in a list or map until the boot calls its
    /// RegisterAll. That call sets the live flag and pushes every entry into ZNetScene, ObjectDB or
    /// ZoneSystem, and anything added after that goes straight in. In this stub, prefab clones hang
    /// under one inactive root made on first use. GetPrefab looks in its own map first, then in
    /// ZNetScene, then in ObjectDB.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void Fire() => Main.Fire(OnVanillaPrefabsAvailable);

        private static GameObject _root;
        private readonly Dictionary<string, GameObject> _prefabs = new();
        private bool _live;

        // Clones live under an inactive root: they stay prefabs and run no Awake.
        internal static GameObject Clone(GameObject prefab, string name)
        {
            if (!_root)
            {
                _root = new GameObject("JotunnPrefabs");
                _root.SetActive(false);
                Object.DontDestroyOnLoad(_root);
            }
            GameObject go = Object.Instantiate(prefab, _root.transform, false);
            go.name = name;
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject prefab = GetPrefab(baseName);
            if (prefab) return Clone(prefab, name);
            Logger.LogError($"CreateClonedPrefab {name}: no prefab '{baseName}'");
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab) => Clone(prefab, name);

        public void AddPrefab(GameObject prefab)
        {
            if (_prefabs.TryGetValue(prefab.name, out GameObject had) && had)
            {
                Logger.LogWarning($"AddPrefab: '{prefab.name}' is already added");
                return;
            }
            _prefabs[prefab.name] = prefab;
            if (_live) ZNetScene.instance.Add(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject go) && go) return go;
            go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!go && ObjectDB.instance) go = ObjectDB.instance.GetItemPrefab(name);
            return go ? go : null;
        }

        internal void RegisterAll()
        {
            _live = true;
            foreach (GameObject go in _prefabs.Values) if (go) ZNetScene.instance.Add(go);
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
                => Instance.GetPrefab(name) as T ?? Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new();
        public static event Action OnVanillaCreaturesAvailable;
        internal static void Fire() => Main.Fire(OnVanillaCreaturesAvailable);

        // A creature is a networked prefab: it reaches ZNetScene with the other prefabs.
        public void AddCreature(CustomCreature customCreature) => PrefabManager.Instance.AddPrefab(customCreature.Prefab);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        private readonly List<CustomItem> _items = new();
        private readonly List<CustomStatusEffect> _effects = new();
        private bool _live;

        public void AddItem(CustomItem customItem)
        {
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (_live) Register(customItem);
        }

        public CustomItem GetItem(string item) => _items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == item);

        public void AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            _effects.Add(customStatusEffect);
            if (_live) ObjectDB.instance.Add(customStatusEffect.StatusEffect);
        }

        internal void RegisterAll()
        {
            _live = true;
            _items.ForEach(Register);
            foreach (CustomStatusEffect se in _effects) ObjectDB.instance.Add(se.StatusEffect);
        }

        private static void Register(CustomItem item)
        {
            ObjectDB.instance.Add(item.ItemPrefab);
            if (item.MakeRecipe() is Recipe r) ObjectDB.instance.Add(r);
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new();
        public static event Action OnVanillaLocationsAvailable;
        internal static void Fire() => Main.Fire(OnVanillaLocationsAvailable);

        private readonly List<CustomLocation> _locations = new();
        private bool _live;

        public GameObject CreateLocationContainer(GameObject gameObject) => PrefabManager.Clone(gameObject, gameObject.name);

        public void AddCustomLocation(CustomLocation customLocation)
        {
            _locations.Add(customLocation);
            if (_live) ZoneSystem.instance.m_locations.Add(customLocation.ZoneLocation);
        }

        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
            => ZoneSystem.instance?.m_locations.FirstOrDefault(l => l.m_prefabName == name)
               ?? _locations.FirstOrDefault(l => l.ZoneLocation.m_prefabName == name)?.ZoneLocation;

        internal void RegisterAll()
        {
            _live = true;
            foreach (CustomLocation l in _locations) ZoneSystem.instance.m_locations.Add(l.ZoneLocation);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void Fire(bool initial)
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront { get; private set; }

        private readonly Dictionary<string, Sprite> _sprites = new();
        private Font _averia, _norse;
        /// <summary>
        /// These fonts are new Font objects made from the names alone, unlike Jotunn, which hands
        /// out the game's own loaded fonts.
        /// </summary>
        public Font AveriaSerifBold => _averia ? _averia : _averia = new Font("AveriaSerifBold");
        public Font NorseBold => _norse ? _norse : _norse = new Font("NorseBold");

        internal static void MakeFront()
        {
            if (CustomGUIFront) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(CustomGUIFront);
        }

        /// <summary>
        /// The draggable argument is ignored here, whereas Jotunn adds a drag handler to the panel
        /// when it is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            Image image = go.GetComponent<Image>();
            image.sprite = GetSprite("woodpanel_trophys");
            image.type = Image.Type.Sliced;
            return go;
        }

        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize = 16, bool bold = false)
        {
            text.font = font;
            text.color = color;
            text.fontSize = fontSize;
            text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        }

        public Sprite GetSprite(string spriteName)
            => _sprites.TryGetValue(spriteName, out Sprite s) && s ? s : _sprites[spriteName] = Utils.AssetUtils.Blank(spriteName);
    }
}
