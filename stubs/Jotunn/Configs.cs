// Stand-in for Jotunn: the config records the plug-in fills for items, recipes, creatures and locations.
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public UnityEngine.Sprite Icon { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = [];
    }

    public class RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
    {
        public string Item { get; set; } = item;
        public int Amount { get; set; } = amount;
        public int AmountPerLevel { get; set; } = amountPerLevel;
        public bool Recover { get; set; } = recover;
    }

    public class CreatureConfig
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Jotunn's LocationConfig also takes a maximum distance, altitude ranges and more; this one
    /// keeps only these fields.
    /// </summary>
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public string Group { get; set; }
        public bool ClearArea { get; set; }
        public float ExteriorRadius { get; set; }
        public float MaxTerrainDelta { get; set; }
        public float MinDistance { get; set; }
        public float MinDistanceFromSimilar { get; set; }
        public bool IconPlaced { get; set; }
        public bool RandomRotation { get; set; }
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
