using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Pokeheim;

// The loaded map is split into regions that follow the biomes: each connected stretch of
// one biome is cut into pieces of about RegionCells cells, and every region is dealt a
// handful of that biome's wild species to spawn. Sea and scraps too small for a region of
// their own join the nearest region. Past the continent there is no region.
public static class Regions
{
    /// <summary>
    /// Cells whose centre lies past this distance count as off the continent, so the square grid's
    /// corners never join a region.
    /// </summary>
    public const float WorldRadius = 10000f; // flat out to here
    public const float Cell = 128f;   // region grid: shape and party memory
    public const float Fine = 20f;    // lookup grid, walked per tile

    private const int RegionCells = 110; // a region tries to be about this many cells
    private const int MinCells = 8;      // and nothing smaller counts as its own region

    // How many species one region is dealt from its biome, in a shuffled round-robin.
    // Species the deal never reaches go to the region nearest their own biome's tier.
    private const int CohortSize = 8;

    // Water is where fish turn up, so the regular deal puts up to this many fish in a
    // region that has any water at all, ahead of its land species, and none where there
    // is no water.
    private const int WaterSlots = 2;

    public static MonoBehaviour Host;

    /// <summary>
    /// 20000 / 128 = 156.25, rounded up so the last row and column cover the edge. Cells in that
    /// last row reach a little past WorldRadius.
    /// </summary>
    public static readonly int Size = Mathf.CeilToInt(WorldRadius * 2f / Cell);   // 157 for 10000/128
    public static readonly int FineSize = Mathf.CeilToInt(WorldRadius * 2f / Fine); // 1000 at the default
    private static int[] _cellRegion; // coarse: a region's id, -1 off the continent

    private static short[] _fine; // per fine cell: the region under it, -1 for none
    public static bool Ready { get; private set; }
    private static int _builtFor = int.MinValue;
    private static bool _building;
    public static readonly List<Region> All = new();


    // -1 for off the playable world and out of the chunk span alike.
    public static int CellOf(Vector3 p)
    {
        return GridIndex(p, Cell, Size);
    }

    public static int FineOf(Vector3 p)
    {
        // At Fine 20 this is 20000 / 20 = 1000, the same as FineSize, so a fine index always fits
        // inside _fine.
        var cells = (int)(WorldRadius * 2f / Fine);
        return GridIndex(p, Fine, cells);
    }

    private static int GridIndex(Vector3 p, float step, int size)
    {
        var x = Mathf.FloorToInt((p.x + WorldRadius) / step);
        var z = Mathf.FloorToInt((p.z + WorldRadius) / step);
        // Row-major. FloorToInt turns anything just past -WorldRadius into -1, so it is rejected
        // and does not clamp to 0.
        return x < 0 || z < 0 || x >= size || z >= size ? -1 : z * size + x;
    }

    public static Vector3 CellCenter(int c) => new((c % Size + .5f) * Cell - WorldRadius, 0,
                                                   (c / Size + .5f) * Cell - WorldRadius);

    public static Vector3 FineCenter(int i) => new((i % (int)(WorldRadius * 2f / Fine) + .5f) * Fine - WorldRadius, 0,
        (i / (int)(WorldRadius * 2f / Fine) + .5f) * Fine - WorldRadius);


    /// Which region a position is in, or null if it's off the continent or the map
    /// isn't built yet. One read of the fine index - cheap enough to call per tile.
    public static Region At(Vector3 p)
    {
        if (!Ensure()) return null;
        var r = RegionOfFine(FineOf(p));
        return r < 0 ? null : All[r];
    }

    /// <summary>
    /// While a rebuild runs, Ready is false, so the previous world's _fine is never read.
    /// </summary>
    public static int RegionOfFine(int i) => Ready && i >= 0 && i < _fine.Length ? _fine[i] : -1;

    /// Start the build if the world changed, and say whether it's ready. The build runs
    /// over several frames (see Build); until it's done At returns null.
    public static bool Ensure()
    {
        var gen = WorldGenerator.instance;
        if (gen?.m_world == null || Host == null) return false;
        // The seed identifies the world that was built. A finished build for this seed answers
        // Ready, and anything else starts a build or waits for one.
        if (_builtFor == gen.m_world.m_seed) return Ready;
        if (!_building)
        {
            _building = true;
            Ready = false;
            Host.StartCoroutine(Build(gen));
        }

        return false;
    }

    public static void Rebuild() // new world
    {
        // A build in flight is left alone. It records its own seed when it finishes, so a world
        // with a different seed still fails the check above and is rebuilt.
        if (!_building) _builtFor = int.MinValue;
    }

    /// The build spread over frames, yielding whenever a frame's worth of time is used.
    private static IEnumerator Build(WorldGenerator gen)
    {
        var sw = Stopwatch.StartNew();
        var seed = gen.m_world.m_seed;
        // Used when there is no ZoneSystem, so the build can still run.
        var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        var cells = Size * Size;
        var biome = new Heightmap.Biome[cells];
        for (var i = 0; i < cells; i++)
        {
            var c = CellCenter(i);
            // The 0.02 passed to GetBiome is the same one the fine map uses below, so coarse and
            // fine lookups agree on biome.
            biome[i] = c.magnitude > WorldRadius ? Heightmap.Biome.None : gen.GetBiome(c.x, c.z, 0.02f);
        }

        // Swamp and ash lands hold together whatever the ground does; elsewhere two cells
        // only join over dry land.
        bool Terrain(int a, int b)
        {
            // Only a's biome is tested. Both callers pass neighbours of the same biome, so b
            // matches.
            if (biome[a] == Heightmap.Biome.Swamp || biome[a] == Heightmap.Biome.AshLands) return true;
            var mid = (CellCenter(a) + CellCenter(b)) / 2f;
            // A channel below water level between two cells cuts the connection, so one biome
            // split by water gives separate components and separate regions.
            return gen.GetHeight(mid.x, mid.z) >= water;
        }

        // same biome joined over dry land is the same place
        var label = Enumerable.Repeat(-1, cells).ToArray();
        var components = new List<List<int>>();
        var budget = Stopwatch.StartNew();
        for (var start = 0; start < cells; start++)
        {
            // The budget is checked once per start cell. A single flood fill can run past 8 ms
            // before the next yield.
            if (budget.ElapsedMilliseconds > 8) { yield return null; budget.Restart(); }
            if (label[start] >= 0 || !Spawnable(biome[start])) continue;
            var cs = new List<int>();
            var q = new Queue<int>();
            q.Enqueue(start);
            // Labelling on enqueue, not on dequeue, stops a cell from being queued twice by two
            // neighbours.
            label[start] = components.Count;
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                cs.Add(c);
                foreach (var nb in Neighbours(c, Size))
                    if (label[nb] < 0 && biome[nb] == biome[start] && Terrain(c, nb))
                    {
                        label[nb] = components.Count;
                        q.Enqueue(nb);
                    }
            }

            components.Add(cs);
        }

        var rng = new System.Random(seed);
        _cellRegion = Enumerable.Repeat(-1, cells).ToArray();
        All.Clear();

        // How many cells a region of this biome gets. A biome needs a region for every
        // CohortSize of its wild species, so that each of them is dealt somewhere.
        // RegionCells is the size where there is room for that; a biome too small for
        // as many regions is cut into smaller ones until it has them, down to four cells.
        var needed = new Dictionary<Heightmap.Biome, int>();
        var targetCells = new Dictionary<Heightmap.Biome, float>();
        // Only components of MinCells or more are counted here, which are the same ones cut into
        // regions below. That guarantees targetCells has a key for every component used there.
        foreach (var g in components.Where(a => a.Count >= MinCells).GroupBy(a => biome[a[0]]))
        {
            var count = GameData.Species.Values.Count(d => d.wild && GameData.BandFor(d).biome == g.Key.ToString());
            // Ceiling division: 17 wild species with CohortSize 8 need 3 regions.
            needed[g.Key] = (count + CohortSize - 1) / CohortSize;
            float target = RegionCells;
            while (target > 4 && g.Sum(a => RegionsFor(a, target)) < needed[g.Key]) target *= .85f;
            targetCells[g.Key] = target;
        }

        foreach (var cs in components)
        {
            if (cs.Count < MinCells) continue;
            var n = RegionsFor(cs, targetCells[biome[cs[0]]]);
            // Split can return fewer than n pieces when a seed ends with no cells, so region ids
            // stay dense.
            foreach (var (pieceCells, seedPoint) in Split(cs, n, rng))
            {
                var r = new Region { id = All.Count, biome = biome[pieceCells[0]], cells = pieceCells, seed = seedPoint };
                foreach (var c in pieceCells) _cellRegion[c] = r.id;
                All.Add(r);
            }
        }

        // every cell left on the continent - sea and scraps too small for a region - joins the nearest region
        var q2 = new Queue<int>();
        // Multi-source flood from every region cell at once. Each leftover cell goes to the region
        // fewest 4-neighbour steps away, and ties go by queue order. Biome None is never filled,
        // so it stays -1.
        for (var i = 0; i < cells; i++) if (_cellRegion[i] >= 0) q2.Enqueue(i);
        while (q2.Count > 0)
        {
            var c = q2.Dequeue();
            foreach (var nb in Neighbours(c, Size))
                if (_cellRegion[nb] < 0 && biome[nb] != Heightmap.Biome.None)
                {
                    _cellRegion[nb] = _cellRegion[c];
                    q2.Enqueue(nb);
                }
        }

        // Cleared per build so names are unique within one world, not across worlds.
        _used.Clear();
        foreach (var r in All)
        {
            var sum = Vector3.zero;
            foreach (var c in r.cells) sum += CellCenter(c);
            r.center = sum / r.cells.Count;
            r.name = Name(rng);
            // a random hue in a consistent pastel saturation and value
            r.color = Color.HSVToRGB((float)rng.NextDouble(), 0.55f, 0.95f);
            // A region has water if it borders an ocean cell, or if any sample point 32 units from
            // a cell centre lies below water level. The second test catches lakes and rivers
            // inside land cells.
            r.hasWater = r.cells.Any(cell => Neighbours(cell, Size).Any(next => biome[next] == Heightmap.Biome.Ocean))
                         || r.cells.Any(cell => Corners(cell).Any(corner => gen.GetHeight(corner.x, corner.z) < water));
        }

        // the species each region is dealt
        FillCohorts(rng);

        var buildMs = sw.ElapsedMilliseconds;
        // A yield between the region pass and the fine map, so the two never share a frame.
        yield return null;

        // Stored as short, which holds region ids up to 32767.
        _fine = new short[FineSize * FineSize];
        budget.Restart();
        var strays = 0;
        for (var i = 0; i < _fine.Length; i++)
        {
            var p = FineCenter(i);
            _fine[i] = -1;
            if (p.magnitude <= WorldRadius)
            {
                var b = gen.GetBiome(p.x, p.z, 0.02f);
                if (Spawnable(b))
                {
                    // Land fine cells take the nearest seed of their own biome. Borders then
                    // follow the biome at 20-unit resolution instead of the 128-unit grid. A
                    // biome with no region leaves the cell to the coarse region the flood gave it.
                    _fine[i] = (short)FineRegion(p, b);
                    if (_fine[i] < 0 && CellOf(p) is var cell && cell >= 0) _fine[i] = (short)_cellRegion[cell];
                    if (_fine[i] >= 0 && All[_fine[i]].biome != b) strays++;
                }
                else if (b == Heightmap.Biome.Ocean)
                {
                    var c = CellOf(p);
                    // Ocean has no regions of its own, so sea fine cells take the coarse region
                    // that the flood fill gave them.
                    if (c >= 0) _fine[i] = (short)_cellRegion[c];
                }
            }

            if (budget.ElapsedMilliseconds > 8) { yield return null; budget.Restart(); }
        }

        Ready = true;
        _building = false;
        _builtFor = seed;
        Jotunn.Logger.LogInfo($"[Pokeheim] regions: {All.Count} built ({buildMs} ms + fine map {sw.ElapsedMilliseconds - buildMs} ms over frames): " +
                       string.Join(", ", All.GroupBy(r => r.biome).Select(g => $"{g.Key} {g.Count()} (needs {needed[g.Key]}, {targetCells[g.Key]:0} cells each)")) +
                       $"; {All.Count(r => r.hasWater)} with water; {strays} land pixels in another biome's region");
    }

    // The region of biome b whose seed is nearest to p: looked for among the cells around
    // p first, then everywhere. -1 if the biome has no region.
    private static int FineRegion(Vector3 p, Heightmap.Biome b)
    {
        var cell = CellOf(p);
        if (cell < 0) return -1;
        var best = -1;
        var bestDist = float.MaxValue;
        var cx = cell % Size;
        var cz = cell / Size;
        var here = new Vector2(p.x, p.z);
        for (var dz = -1; dz <= 1; dz++)
        for (var dx = -1; dx <= 1; dx++)
        {
            var x = cx + dx;
            var z = cz + dz;
            if (x < 0 || z < 0 || x >= Size || z >= Size) continue;
            var r = _cellRegion[z * Size + x];
            // Only regions of the same biome qualify, so a fine cell never lands in another
            // biome's region from this search.
            if (r < 0 || All[r].biome != b) continue;
            var d = (All[r].seed - here).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = r;
            }
        }

        if (best >= 0) return best;
        // Used when none of the 3x3 cells around p belongs to a region of biome b. It scans every
        // region of that biome.
        foreach (var region in All)
        {
            if (region.biome != b) continue;
            var d = (region.seed - here).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = region.id;
            }
        }

        return best;
    }

    private static bool Spawnable(Heightmap.Biome b) => b != Heightmap.Biome.None && b != Heightmap.Biome.Ocean;

    private static IEnumerable<int> Neighbours(int c, int size)
    {
        var x = c % size;
        var z = c / size;
        if (x > 0) yield return c - 1;
        if (x < size - 1) yield return c + 1;
        if (z > 0) yield return c - size;
        if (z < size - 1) yield return c + size;
    }

    private static IEnumerable<Vector3> Corners(int c)
    {
        var m = CellCenter(c);
        var q = 32f;
        yield return m + new Vector3(-q, 0f, -q);
        yield return m + new Vector3(q, 0f, -q);
        yield return m + new Vector3(-q, 0f, q);
        yield return m + new Vector3(q, 0f, q);
    }

    // How many regions a stretch of this many cells is cut into.
    internal static int RegionsFor(List<int> cells, float target) => Mathf.Max(1, Mathf.RoundToInt(cells.Count / target));

    // A grid position back to world x/z at the cell's centre.
    internal static Vector2 GridToWorld(Vector2 g) => new((g.x + .5f) * Cell - WorldRadius, (g.y + .5f) * Cell - WorldRadius);

    // Cuts a stretch of cells into k pieces: seeds spread out farthest-first, then a few
    // rounds of moving each seed to the middle of the cells nearest it.
    private static List<(List<int>, Vector2)> Split(List<int> cells, int k, System.Random rng)
    {
        var pts = cells.Select(c => new Vector2(c % Size, c / Size)).ToList();
        var seeds = new List<Vector2> { pts[rng.Next(pts.Count)] };
        while (seeds.Count < k) seeds.Add(pts.OrderByDescending(p => seeds.Min(s => (p - s).sqrMagnitude)).First());
        var owner = new int[pts.Count];
        // A fixed six rounds, with no test for convergence.
        for (var round = 0; round < 6; round++)
        {
            for (var i = 0; i < pts.Count; i++)
            {
                var nearest = 0;
                for (var s = 1; s < k; s++)
                    if ((pts[i] - seeds[s]).sqrMagnitude < (pts[i] - seeds[nearest]).sqrMagnitude) nearest = s;
                owner[i] = nearest;
            }

            for (var s = 0; s < k; s++)
            {
                var members = Enumerable.Range(0, pts.Count).Where(i => owner[i] == s).ToList();
                // A seed with no members keeps its place, and its piece is dropped below if it is
                // still empty.
                if (members.Count > 0) seeds[s] = members.Aggregate(Vector2.zero, (a, i) => a + pts[i]) / members.Count;
            }
        }

        return Enumerable.Range(0, k)
            .Select(s => (Enumerable.Range(0, pts.Count).Where(i => owner[i] == s).Select(i => cells[i]).ToList(), GridToWorld(seeds[s])))
            .Where(x => x.Item1.Count > 0)
            .ToList();
    }

    // One of the region's species, weighted by its share of the region's catch rates;
    // seaOnly keeps to water species.
    public static SpeciesDef Roll(Region r, bool seaOnly = false)
    {
        var pool = seaOnly ? r.cohort.Where(x => IsWaterSpecies(x.def)).ToList() : r.cohort;
        // A full cohort's weights sum to 1. For seaOnly the pool sums to less, and multiplying by
        // the sum rescales the roll. An empty pool returns null.
        var roll = UnityEngine.Random.value * pool.Sum(c => c.weight);
        foreach (var (def, weight) in pool)
        {
            if (roll < weight) return def;
            roll -= weight;
        }

        // Reached only when float rounding leaves roll at or above the last weight.
        return pool.Count > 0 ? pool[pool.Count - 1].def : null;
    }

    public static bool IsWaterSpecies(SpeciesDef d) => d.habitat == "water";

    // Whole percent; anything above zero that would round to 0% reads <1%.
    public static string Pct(float chance)
        => chance > 0f && chance < 0.005f ? "<1%" : $"{chance * 100:0}%";

    // ------------------------------------------------------------------------- naming -----

    static readonly string[] Starts = { "Ask", "Bjorn", "Frey", "Grim", "Hel", "Ing", "Jarn", "Kald", "Lund", "Myr", "Nord", "Ravn", "Sol", "Tyr", "Ulf", "Varg", "Ygg", "Eik", "Fjell", "Gard", "Hrafn", "Is", "Rune", "Skjold", "Torn", "Vid" };
    static readonly string[] Ends = { "heim", "dal", "vik", "mark", "fjord", "lund", "holt", "stad", "berg", "myr", "by", "skog", "vang", "nes", "gard", "hall", "mo", "rud" };

    // A name not used yet in this world, unless twenty tries turn up nothing new.
    private static string Name(System.Random rng)
    {
        var tries = 0;
        while (true)
        {
            var name = Starts[rng.Next(Starts.Length)] + Ends[rng.Next(Ends.Length)];
            // After 21 misses a repeated name is accepted, so the loop always ends.
            if (_used.Add(name) || tries > 20) return name;
            tries++;
        }
    }

    // ------------------------------------------------- species assigned by composition -----
    //
    // Each biome's wild species are shuffled and dealt round-robin to that biome's regions:
    // up to WaterSlots fish first where a region has water, then land species to fill the
    // rest of CohortSize. Species the deal never reached go to the region nearest their own
    // biome's tier that holds the fewest species so far - fish only where there is water -
    // and whatever has nowhere to go is logged.
    //
    // Each region's weights are its species' catch rates over the region's total.
    private static readonly HashSet<string> _used = new();
    private static void FillCohorts(System.Random rng)
    {
        var picks = All.ToDictionary(r => r.id, r => new List<SpeciesDef>());
        // Fish only go to regions with water, where they can turn up.
        foreach (var group in All.GroupBy(r => r.biome))
        {
            var species = GameData.Species.Values.Where(d => d.wild && GameData.BandFor(d).biome == group.Key.ToString())
                .OrderBy(d => d.dex).OrderBy(_ => rng.Next()).ToList();
            var fish = species.Where(IsWaterSpecies).ToList();
            var land = species.Where(d => !IsWaterSpecies(d)).ToList();
            int l = 0, w = 0;
            foreach (var r in group.OrderBy(r => r.id))
            {
                var p = picks[r.id];
                var fished = r.hasWater ? Mathf.Min(WaterSlots, fish.Count) : 0;
                // w runs on across regions and wraps with the modulo, so fish repeat only after
                // every fish has been dealt. fished is 0 when there are no fish, so the modulo
                // never divides by zero.
                for (var i = 0; i < fished; i++) p.Add(fish[w++ % fish.Count]);
                // l wraps the same way. When there are fewer land species than slots, a region
                // gets each of them at most once.
                for (var i = 0; i < Mathf.Min(CohortSize - fished, land.Count); i++) p.Add(land[l++ % land.Count]);
            }
        }

        var dealt = new HashSet<string>(picks.Values.SelectMany(l => l).Select(d => d.id));
        int added = 0;
        var homeless = new List<string>();
        foreach (var def in GameData.Species.Values.OrderBy(d => d.dex).Where(d => d.wild))
        {
            if (dealt.Contains(def.id)) continue; // already in some region of its own biome
            var band = GameData.BandFor(def);
            var tier = GameData.Tier(band.biome);
            // Fish never go to a region without water, and a species with no candidate is logged
            // as homeless.
            Region best = All.Where(r => !IsWaterSpecies(def) || r.hasWater)
                .OrderBy(r => Mathf.Abs(GameData.Tier(r.biome.ToString()) - tier)) // nearest biome first
                .ThenBy(r => picks[r.id].Count) // then the region with the fewest
                .ThenBy(r => r.id)
                .FirstOrDefault();
            if (best == null) { homeless.Add(def.id); continue; }
            picks[best.id].Add(def);
            added++;
        }

        // normalise by total catch rate, each picked once (the same species can be in a region twice)
        foreach (var r in All)
        {
            // Distinct collapses repeats from the wrapping deal, so a species' weight is counted
            // once.
            var p = picks[r.id].Distinct().ToList();
            // Catch rates below 1 count as 1, so every species has a nonzero chance. This also
            // keeps total above zero when the list is non-empty.
            var total = p.Sum(d => Mathf.Max(1f, d.catchRate));
            r.cohort = p.Select(d => (d, Mathf.Max(1f, d.catchRate) / total)).OrderByDescending(x => x.Item2).ToList();
        }

        var kept = All.SelectMany(r => r.cohort).Select(x => x.def.id).Distinct().Count();
        Jotunn.Logger.LogInfo($"[Pokeheim] regions hold {kept} of {GameData.Species.Values.Count(d => d.wild)} wild species ({added} added past the regular deal)" +
                       (homeless.Count > 0 ? "; nowhere to put: " + string.Join(", ", homeless) : ""));
    }
}
