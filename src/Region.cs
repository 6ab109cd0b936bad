using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>One discovered region of the ground: its biome cells, the
    /// site's native cohort, and whether it holds water.</summary>
    public class Region
    {
        public int id;
        public string name;
        public Heightmap.Biome biome;
        public Vector3 center;
        public Vector2 seed;
        public bool hasWater;
        public Color color;
        /// <summary>
        /// Integer indices of the biome cells that belong to this region.
        /// </summary>
        public List<int> cells = new List<int>();
        /// <summary>
        /// Each native species is paired with a float weight.
        /// </summary>
        public List<(SpeciesDef def, float weight)> cohort = new List<(SpeciesDef, float)>();
    }
}
