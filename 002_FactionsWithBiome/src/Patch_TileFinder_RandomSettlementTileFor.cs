/*
 * Replaces the game's settlement tile choice for factions that have allowed biomes, after the
 * original method has run. Allowed biomes, mutators and pollution range come first from the
 * settings dialog's caches and otherwise from the preset loader. A candidate list per faction def,
 * auto-choosable flag, layer and validator is built once by scanning all tiles through base, biome,
 * validator and pollution checks, with fallback tiles added when nothing passes or a crowded tile
 * is met, and is stored in the shared tile cache. Each call then draws one candidate weighted by
 * biome, temperature and mutators, and removes it from the cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace FactionsWithBiome
{
    [HarmonyLib.HarmonyPatch(typeof(TileFinder))]
    [HarmonyLib.HarmonyPatch(nameof(TileFinder.RandomSettlementTileFor), new System.Type[]
    {
        typeof(PlanetLayer), typeof(Faction), typeof(bool), typeof(System.Predicate<PlanetTile>)
    })]
    public static class Patch_TileFinder_RandomSettlementTileFor
    {
        // On entry __result already holds the original choice. It is replaced only when the
        // weighted draw succeeds, and every early return keeps it.
        private static void Postfix(
            PlanetLayer layer,
            Faction faction,
            bool mustBeAutoChoosable,
            Predicate<PlanetTile> extraValidator,
            ref PlanetTile __result)
        {
            if (faction == null) return;

            List<BiomeDef> allowedBiomes = null;
            List<TileMutatorDef> allowedMutators = null;
            FloatRange allowedPollution = new FloatRange(0f, 1f);

            //Using cache prevents the game to generate new chosenBiomes matching with the newly generated tileMutators since tileMutators dont change the biome at all
            if (!Dialog_SettingForFactionBiome.CachedFactionTileMutators.TryGetValue(faction.def, out allowedMutators))
            {
                allowedMutators = FactionBiomePresetLoader.GetAllowedTileMutators(faction.def);
            }
            if (!Dialog_SettingForFactionBiome.CachedFactionPollution.TryGetValue(faction.def, out allowedPollution))
            {
                // The failed TryGetValue has set the range to 0–0, so a missing preset range
                // becomes the full 0–1 span, as in the dialog.
                allowedPollution = FactionBiomePresetLoader.GetAllowedPollutionRange(faction.def) ?? new FloatRange(0f, 1f);
            }
            if (!Dialog_SettingForFactionBiome.CachedFactionBiomes.TryGetValue(faction.def, out allowedBiomes))
            {
                allowedBiomes = FactionBiomePresetLoader.GetAllowedBiomes(faction.def);
            }

            // With no allowed biomes from either source the faction is unrestricted, and the
            // game's own pick stands.
            if (allowedBiomes == null || allowedBiomes.Count == 0)
                return;

            // Calls with the same faction def, flag, layer and validator share one list, so two
            // factions of the same def draw from it. The list lives until the tile cache is cleared.
            var cacheKey = (faction.def, mustBeAutoChoosable, layer, extraValidator);

            if (!FactionBiomeTileCache.CachedCandidates.TryGetValue(cacheKey, out var candidates))
            {
                candidates = new List<int>();

                // These are the tiles already holding a settlement when the list is built. Later,
                // only the removal after each pick keeps chosen tiles out of a cached list.
                HashSet<int> occupiedTiles = new HashSet<int>(
                    Find.WorldObjects.AllWorldObjects
                        .OfType<MapParent>()
                        .Where(o => o.def == WorldObjectDefOf.Settlement)
                        .Select(o => o.Tile.tileId)
                );

                bool anyTilePassed = false;
                bool anyUnsafeSpacing = false;
                // Three or more settlements within safeRadius tiles of a passing tile mark the area
                // as crowded.
                int crowdedSettlementCount = 3;
                float safeRadius = 10f;

                for (int i = 0; i < layer.TilesCount; i++)
                {
                    Tile tile = layer[i];
                    if (tile == null) continue;

                    // Skip occupied tiles
                    if (occupiedTiles.Contains(tile.tile)) continue;

                    // Skip ocean & impassable
                    if (tile.PrimaryBiome == null) continue;
                    if (!tile.PrimaryBiome.canBuildBase || !tile.PrimaryBiome.implemented || tile.hilliness == Hilliness.Impassable)
                        continue;

                    // Skip non auto-choosable biomes if required
                    if (mustBeAutoChoosable && !tile.PrimaryBiome.canAutoChoose)
                        continue;

                    // Check allowed biome
                    if (!allowedBiomes.Contains(tile.PrimaryBiome))
                    continue;

                    // Extra validator (landmark checks, etc)
                    if (extraValidator != null && !extraValidator(tile.tile))
                        continue;
                    // The pollution value comes from PollutionPredictor, using the tile id, layer,
                    // world seed string and world pollution setting. It is then tested against the
                    // allowed range.
                    float tilePollution = PollutionPredictor.GetPredictedPollution(tile.tile, layer, Find.World.info.seedString, Find.World.info.pollution);
                    if (!allowedPollution.Includes(tilePollution))
                    {
                        Log.Message($"[FactionsWithBiomePatch] Skipped tile {tile.tile} predicted pollution {tilePollution}");
                        continue;
                    }

                    // Passed all filters
                    bool hasMutator = allowedMutators != null && tile.mutatorsNullable?.Any(m => allowedMutators.Contains(m)) == true;

                    // A tile with any allowed mutator is inserted at the front and also appended
                    // below, so it appears twice in the list and gets two entries in the weighted
                    // draw.
                    if (hasMutator)
                    {
                        // Put at the front for priority
                        candidates.Insert(0, i);
                        Log.Message($"[FactionsWithBiomePatch] Added mutator tile: {tile.tile}");
                    }

                    // Set by every tile that passes all filters, so it stays false only when none
                    // passes, which triggers the fallback.
                    anyTilePassed = true;

                    // Always add as fallback
                    candidates.Add(i);



                    // Count settlements near this tile
                    int nearbySettlementCount = 0;
                    // Counts every settlement within safeRadius of this tile. At three or more the
                    // scan stops, keeping the candidates found so far, and the fallback tiles are
                    // added to them.
                    foreach (var settlement in Find.WorldObjects.AllWorldObjects.OfType<MapParent>().Where(o => o.def == WorldObjectDefOf.Settlement))
                    {
                        float dist = Find.WorldGrid.ApproxDistanceInTiles(tile.tile, settlement.Tile);
                        if (dist <= safeRadius) nearbySettlementCount++;
                    }
                    if (nearbySettlementCount >= crowdedSettlementCount)
                    {
                        anyUnsafeSpacing = true;
                        break;
                    }
                }

                if (!anyTilePassed || anyUnsafeSpacing)
                {
                    Log.Warning($"[FactionsWithBiome] No suitable allowedBiome tiles for {faction.def.defName}. Using fallback around existing settlements...");

                    // The fallback depends on whether this faction already owns settlements. Its
                    // loops skip the allowed-biome and pollution checks.
                    var factionSettlements = Find.WorldObjects.AllWorldObjects
                        .OfType<MapParent>()
                        .Where(o => o.Faction == faction && o.def == WorldObjectDefOf.Settlement)
                        .ToList();

                    // With no own settlements, every buildable tile that passes the base checks
                    // and the validator becomes a candidate.
                    if (factionSettlements.Count == 0)
                    {
                        for (int i = 0; i < layer.TilesCount; i++)
                        {
                            Tile tile = layer[i];
                            if (tile == null) continue;
                            if (occupiedTiles.Contains(tile.tile)) continue;
                            if (!tile.PrimaryBiome.canBuildBase || !tile.PrimaryBiome.implemented || tile.hilliness == Hilliness.Impassable) continue;
                            if (mustBeAutoChoosable && !tile.PrimaryBiome.canAutoChoose) continue;
                            if (extraValidator != null && !extraValidator(tile.tile)) continue;
                            candidates.Add(tile.tile);
                        }
                    }
                    else
                    {
                        Log.Warning("[FactionsWithBiome] Fallback Workingggggg.");
                        //Spawn near existing settlements
                        MapParent randomParent = factionSettlements.RandomElement();
                        int referenceTile = randomParent.Tile.tileId;

                        // Compute actual minimum distance from the reference settlement
                        float minSafeDist = 0f;
                        // minSafeDist becomes the distance from the reference to its nearest other
                        // own settlement, with zero meaning not yet set. With a single settlement
                        // it stays 0 and is raised to 10. Example: neighbours at 6 and 25 tiles
                        // give 6, raised to 10; neighbours at 14 and 30 give 14.
                        foreach (var other in factionSettlements)
                        {
                            if (other == randomParent) continue;
                            float dist = Find.WorldGrid.ApproxDistanceInTiles(referenceTile, other.Tile);
                            if (minSafeDist == 0f || dist < minSafeDist) minSafeDist = dist; // closest neighbor
                        }
                        if (minSafeDist < 10f) minSafeDist = 10f; // at least 10 tiles away

                        // Spawn everywhere within that distance, anywhere on the planet
                        for (int i = 0; i < layer.TilesCount; i++)
                        {
                            Tile tile = layer[i];
                            if (tile == null) continue;
                            if (occupiedTiles.Contains(tile.tile)) continue;
                            if (!tile.PrimaryBiome.canBuildBase || !tile.PrimaryBiome.implemented || tile.hilliness == Hilliness.Impassable) continue;
                            if (mustBeAutoChoosable && !tile.PrimaryBiome.canAutoChoose) continue;
                            if (extraValidator != null && !extraValidator(tile.tile)) continue;

                            // Only tiles at or inside minSafeDist of the reference are added. For
                            // example, with minSafeDist 14 a tile 12 tiles away qualifies and one
                            // 15 tiles away does not.
                            float dist = Find.WorldGrid.ApproxDistanceInTiles(referenceTile, tile.tile);
                            if (dist <= minSafeDist)
                                candidates.Add(tile.tile);
                        }
                    }

                    // Last resort when there is still no candidate: every buildable tile passing
                    // the base checks and the validator.
                    if (candidates.Count == 0)
                    {
                        Log.Warning("[FactionsWithBiome] Fallback still empty, using any available tile.");
                        for (int i = 0; i < layer.TilesCount; i++)
                        {
                            Tile tile = layer[i];
                            if (tile == null) continue;
                            if (occupiedTiles.Contains(tile.tile)) continue;
                            if (!tile.PrimaryBiome.canBuildBase || !tile.PrimaryBiome.implemented || tile.hilliness == Hilliness.Impassable) continue;
                            if (mustBeAutoChoosable && !tile.PrimaryBiome.canAutoChoose) continue;
                            if (extraValidator != null && !extraValidator(tile.tile)) continue;
                            candidates.Add(tile.tile);
                        }
                    }
                }

                // The list is stored even when empty, so later calls with the same key return at
                // the count check until the cache is cleared.
                FactionBiomeTileCache.CachedCandidates[cacheKey] = candidates;
            }
            if (candidates.Count == 0) return;
            // 🌡️ Temperature & mutator weighting
            SimpleCurve curve = faction.def?.minSettlementTemperatureChanceCurve;
            // Holds minimum temperatures for this call, keyed by tile id, so candidates listed
            // twice look their temperature up once.
            Dictionary<int, float> temperatureCache = new Dictionary<int, float>();

            // Candidates are read as layer indices. Weight is the biome's
            // settlementSelectionWeight, multiplied by the faction curve at the tile's minimum
            // temperature, plus 9999 for an allowed mutator. Example: weight 1 and curve value 0.5
            // give 0.5, and with a mutator the tile scores 9999.5, which dominates the draw. If
            // the draw fails, the original result stands.
            if (candidates.TryRandomElementByWeight(i =>
            {
                Tile tile = layer[i];

                float baseWeight = tile.PrimaryBiome.settlementSelectionWeight;

                // Temperature multiplier
                if (curve != null)
                {
                    if (!temperatureCache.TryGetValue(tile.tile, out float temp))
                    {
                        temp = GenTemperature.MinTemperatureAtTile(tile.tile);
                        temperatureCache[tile.tile] = temp;
                    }
                    baseWeight *= curve.Evaluate(temp);
                }

                // Mutator bonus
                if (allowedMutators != null && allowedMutators.Count > 0)
                {
                    var mutators = tile.mutatorsNullable;
                    if (mutators != null && mutators.Any(m => allowedMutators.Contains(m)))
                    {
                        baseWeight += 9999f; // strongly prioritize mutated tiles
                    }
                }

                return baseWeight;
            }, out int chosenIndex))
            {
                // The drawn value is used as a layer index and turned into that tile's id.
                __result = layer[chosenIndex].tile;

                // Remove chosen candidate by index (no reference equality needed)
                if (FactionBiomeTileCache.CachedCandidates.TryGetValue(cacheKey, out var cachedList))
                {
                    // Every entry of the value goes, as a mutator tile is listed twice.
                    cachedList.RemoveAll(t => t == chosenIndex); // works since we store ints
                }
            }
        }
    }
}
