/*
 * Stand-in for the game's world (namespace RimWorld.Planet): tiles on one planet layer spread over
 * a sphere, the world grid and its world objects, and world generation from a seed: biomes from
 * noise, some impassable tiles, temperature by latitude, one faction per faction def, the visible
 * factions' bases through TileFinder, then the tile mutator step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.Noise;

namespace RimWorld.Planet
{
    /// <summary>
    /// Carries only a tile id, whereas the game's PlanetTile also names the layer the tile is on.
    /// </summary>
    public struct PlanetTile
    {
        public int tileId;

        public PlanetTile(int tileId) { this.tileId = tileId; }

        public static PlanetTile Invalid => new PlanetTile(-1);
        public bool Valid => tileId >= 0;

        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static implicit operator PlanetTile(int tileId) => new PlanetTile(tileId);

        public override string ToString() => tileId.ToString();
    }

    public enum Hilliness
    {
        Flat,
        SmallHills,
        LargeHills,
        Mountainous,
        Impassable
    }

    public class Tile
    {
        public PlanetTile tile;
        public BiomeDef PrimaryBiome;
        public Hilliness hilliness;
        public float temperature;
        public List<TileMutatorDef> mutatorsNullable;

        public List<TileMutatorDef> Mutators => mutatorsNullable ?? new List<TileMutatorDef>();

        public void AddMutator(TileMutatorDef mutator) => (mutatorsNullable ??= new List<TileMutatorDef>()).Add(mutator);
    }

    public class PlanetLayer
    {
        public const float Radius = 100f;

        private readonly List<Tile> tiles = new List<Tile>();
        private readonly List<Vector3> centers = new List<Vector3>();

        /// <summary>Tiles evenly spread over the sphere along a golden-angle spiral.</summary>
        public PlanetLayer(int tileCount)
        {
            for (int i = 0; i < tileCount; i++)
            {
                double y = 1.0 - 2.0 * (i + 0.5) / tileCount, ring = Math.Sqrt(1.0 - y * y), phi = i * Math.PI * (3.0 - Math.Sqrt(5.0));
                centers.Add(new Vector3((float)(Radius * ring * Math.Cos(phi)), (float)(Radius * y), (float)(Radius * ring * Math.Sin(phi))));
                // Temperature follows latitude alone, from near 30 at the equator to near -30 at
                // the poles, whereas the game also lowers it with elevation.
                tiles.Add(new Tile { tile = i, temperature = 30f - 60f * (float)Math.Abs(y) });
            }
        }

        public int TilesCount => tiles.Count;
        public Tile this[int tileId] => tiles[tileId];
        public IEnumerable<Tile> Tiles => tiles;
        public Vector3 GetTileCenter(PlanetTile tile) => centers[tile];
    }

    public class WorldGrid
    {
        public PlanetLayer Surface;

        /// <summary>The angle between the tile centres over the mean angle between neighbouring tiles.</summary>
        public float ApproxDistanceInTiles(PlanetTile a, PlanetTile b)
        {
            Vector3 p = Surface.GetTileCenter(a), q = Surface.GetTileCenter(b);
            double cos = (p.x * q.x + p.y * q.y + p.z * q.z) / (PlanetLayer.Radius * PlanetLayer.Radius);
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
            return (float)(angle / Math.Sqrt(4.0 * Math.PI / Surface.TilesCount));
        }
    }

    public class WorldInfo
    {
        public string seedString;
        public float pollution;
    }

    public class World
    {
        public WorldInfo info = new WorldInfo();
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public FactionManager factionManager = new FactionManager();
    }

    public class WorldObject
    {
        public WorldObjectDef def;
        public Faction Faction;
        public PlanetTile Tile;
    }

    public class MapParent : WorldObject
    {
    }

    public class WorldObjectsHolder
    {
        public readonly List<WorldObject> AllWorldObjects = new List<WorldObject>();
    }

    public class WorldGenStep_Mutators
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMutatorsFromTile(PlanetLayer layer)
        {
            foreach (Tile tile in layer.Tiles)
                foreach (var mutator in DefDatabase<TileMutatorDef>.AllDefs)
                    if (mutator.IsValidTile(tile.tile, layer) && Rand.Chance(mutator.chance))
                        tile.AddMutator(mutator);
        }
    }

    public static class WorldGenerator
    {
        public const int BasesPerFaction = 3;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static World GenerateWorld(string seedString, float pollution, int tileCount)
        {
            int seed = seedString.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
            Rand.Seed = seed;
            var world = new World();
            world.info.seedString = seedString;
            world.info.pollution = pollution;
            var layer = world.grid.Surface = new PlanetLayer(tileCount);
            Find.World = world;

            // Each biome takes an equal share of the tiles, in the order of their noise values, so
            // biomes form regions.
            var noise = new Perlin(0.03, 2.0, 0.5, 4, seed, QualityMode.Medium);
            var biomes = DefDatabase<BiomeDef>.AllDefsListForReading;
            var byNoise = layer.Tiles.OrderBy(t => noise.GetValue(layer.GetTileCenter(t.tile))).ToList();
            for (int i = 0; i < byNoise.Count; i++)
            {
                // Biomes are dealt in equal shares by noise rank, whereas the game gives each tile
                // the biome whose worker scores highest for its elevation, temperature and
                // rainfall.
                byNoise[i].PrimaryBiome = biomes[i * biomes.Count / byNoise.Count];
                byNoise[i].hilliness = Rand.Chance(0.1f) ? Hilliness.Impassable : (Hilliness)Rand.Range(0, 4);
            }

            foreach (var def in DefDatabase<FactionDef>.AllDefs)
                world.factionManager.AllFactions.Add(new Faction { def = def, Name = def.LabelCap });
            // A fixed number of bases for each visible faction, whereas the game's base count
            // follows the world size and the faction settings of world creation.
            foreach (var faction in world.factionManager.AllFactionsVisible.ToList())
                for (int i = 0; i < BasesPerFaction; i++)
                    Settle(faction, true);

            new WorldGenStep_Mutators().AddMutatorsFromTile(layer);
            return world;
        }

        /// <summary>The faction founds a base where TileFinder picks; null when it finds no tile.</summary>
        public static MapParent Settle(Faction faction, bool mustBeAutoChoosable)
        {
            PlanetTile tile = TileFinder.RandomSettlementTileFor(Find.WorldGrid.Surface, faction, mustBeAutoChoosable, null);
            if (!tile.Valid) return null;
            var settlement = new MapParent { def = WorldObjectDefOf.Settlement, Faction = faction, Tile = tile };
            Find.WorldObjects.AllWorldObjects.Add(settlement);
            return settlement;
        }
    }
}
