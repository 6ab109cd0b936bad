// Stand-in for Jotunn: custom items, creatures, status effects and locations, cloned from vanilla prefabs and set up from their configs.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; private set; }
        private readonly ItemConfig _config;

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            _config = itemConfig;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
            {
                Logger.LogError($"CustomItem {name}: no base prefab '{basePrefabName}'");
                return;
            }
            ItemPrefab = PrefabManager.Clone(basePrefab, name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icon) shared.m_icons = [itemConfig.Icon];
        }

        // Built when the item goes into ObjectDB, so ingredients added after this item resolve too.
        internal Recipe MakeRecipe()
        {
            if (string.IsNullOrEmpty(_config.CraftingStation)) return null;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + ItemPrefab.name;
            Recipe.m_item = ItemDrop;
            Recipe.m_amount = _config.Amount;
            Recipe.m_enabled = _config.Enabled;
            Recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(_config.CraftingStation)?.GetComponent<CraftingStation>();
            if (!Recipe.m_craftingStation) Logger.LogWarning($"{Recipe.name}: no crafting station '{_config.CraftingStation}'");
            Recipe.m_resources = _config.Requirements.Select(q => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(q.Item)?.GetComponent<ItemDrop>(),
                m_amount = q.Amount, m_amountPerLevel = q.AmountPerLevel, m_recover = q.Recover,
            }).Where(q => q.m_resItem).ToArray();
            return Recipe;
        }
    }

    public class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
            {
                Logger.LogError($"CustomCreature {name}: no base prefab '{basePrefabName}'");
                return;
            }
            Prefab = PrefabManager.Clone(basePrefab, name);
            if (creatureConfig.Name != null && Prefab.GetComponent<Character>() is Character c && c) c.m_name = creatureConfig.Name;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored here, whereas Jotunn resolves the effect's mock references to
        /// vanilla assets when it is true.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    public class CustomLocation
    {
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        /// <summary>
        /// fixReference is ignored here too, so the prefab is used as it stands; Jotunn resolves
        /// mock references when it is true.
        /// </summary>
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            LocationConfig c = locationConfig;
            // Only these fields are copied, so m_maxDistance stays 0, which GenerateLocations
            // reads as the whole world radius.
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = exteriorPrefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(exteriorPrefab),
                m_biome = c.Biome,
                m_quantity = c.Quantity,
                m_prioritized = c.Priotized,
                m_group = c.Group,
                m_clearArea = c.ClearArea,
                m_exteriorRadius = c.ExteriorRadius,
                m_maxTerrainDelta = c.MaxTerrainDelta,
                m_minDistance = c.MinDistance,
                m_minDistanceFromSimilar = c.MinDistanceFromSimilar,
                m_iconPlaced = c.IconPlaced,
                m_randomRotation = c.RandomRotation,
            };
        }
    }
}
