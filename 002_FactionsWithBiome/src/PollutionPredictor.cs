/*
 * Predicts per-tile pollution for a planet layer and keeps the results in static fields until the
 * layer, seed or global pollution level changes. Every call goes through GetPredictedPollution,
 * which rebuilds the whole cache via RecalculateAll on any change. Biome offsets set a baseline for
 * each tile. The highest-noise share of pollution-allowing tiles is then overwritten with
 * noise-based values.
 */
using System.Collections.Generic;
using RimWorld.Planet;
using UnityEngine;
using Verse.Noise;

namespace FactionsWithBiome
{
    public static class PollutionPredictor
    {
        private static Dictionary<int, float> pollutionCache = [];
        private static PlanetLayer cachedLayer = null;
        private static string cachedSeed = null;
        /// <summary>
        /// Starts at -1 so that the first call with any non-null seed triggers a rebuild.
        /// </summary>
        private static float cachedGlobalPollution = -1f;

        public static float GetPredictedPollution(int tileId, PlanetLayer layer, string seed, float globalPollution)
        {
            if (cachedLayer != layer || cachedSeed != seed || cachedGlobalPollution != globalPollution)
            {
                RecalculateAll(layer, seed, globalPollution);
            }

            // Tiles without a primary biome never get an entry, so they read as 0.
            return pollutionCache.TryGetValue(tileId, out float value) ? value : 0f;
        }

        private static void RecalculateAll(PlanetLayer layer, string seed, float globalPollution)
        {
            pollutionCache.Clear();
            cachedLayer = layer;
            cachedSeed = seed;
            cachedGlobalPollution = globalPollution;

            // At zero or negative levels, only biome baselines are stored and no noise is
            // computed.
            if (globalPollution <= 0f)
            {
                for (int i = 0; i < layer.TilesCount; i++)
                {
                    Tile tile = layer[i];
                    if (tile?.PrimaryBiome == null)
                        continue;

                    pollutionCache[i] = Mathf.Clamp01(tile.PrimaryBiome.pollutionOffset);
                }
                return;
            }

            Perlin noiseModule = new Perlin(frequency: 0.1, lacunarity: 2.0, persistence: 0.5, octaves: 6, seed: seed.GetHashCode(), quality: QualityMode.Medium);

            List<int> eligibleTiles = [];
            Dictionary<int, double> tileNoise = [];

            foreach (Tile tile in layer.Tiles)
            {
                if (tile?.PrimaryBiome?.allowPollution == true)
                {
                    var noise = noiseModule.GetValue(layer.GetTileCenter(tile.tile));
                    tileNoise[tile.tile] = noise;
                    eligibleTiles.Add(tile.tile);
                }
            }

            // Sorts in descending noise order, so the first entries are the ones chosen.
            eligibleTiles.Sort((a, b) => tileNoise[b].CompareTo(tileNoise[a]));
            // For example, 200 eligible tiles at level 0.3 gives 60 affected tiles.
            int affectedTileCount = Mathf.RoundToInt(eligibleTiles.Count * globalPollution);

            for (int i = 0; i < layer.TilesCount; i++)
            {
                Tile tile = layer[i];
                if (tile?.PrimaryBiome == null)
                    continue;

                pollutionCache[i] = Mathf.Clamp01(tile.PrimaryBiome.pollutionOffset);
            }

            // The second bound keeps the index valid when the level is above 1.
            for (int i = 0; i < affectedTileCount && i < eligibleTiles.Count; i++)
            {
                int tileId = eligibleTiles[i];
                // Mathf.Lerp clamps its factor, so noise of 0 or below gives 0.25. Noise of 0.4
                // gives 0.55. The result replaces the baseline rather than adding to it.
                float influence = Mathf.Lerp(0.25f, 1.0f, (float)tileNoise[tileId]);
                pollutionCache[tileId] = Mathf.Clamp01(influence);
            }
        }
    }
}
