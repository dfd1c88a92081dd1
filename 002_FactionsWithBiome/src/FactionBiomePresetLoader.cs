/*
 * Copies every FactionBiomePreset def into three dictionaries keyed by faction defName, holding
 * allowed biomes, allowed tile mutators and pollution range, and answers lookups by FactionDef
 * from them. LoadPresets must run before any lookup; the startup bootstrap calls it once. A later
 * entry for the same faction overwrites an earlier one, and lookups return the stored lists
 * themselves, so all callers share them.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using Verse;
using RimWorld;

namespace FactionsWithBiome
{
    public static class FactionBiomePresetLoader
    {
        // Loaded in-memory cache: Faction defName -> Allowed biomes
        public static Dictionary<string, List<BiomeDef>> LoadedPresets = new Dictionary<string, List<BiomeDef>>();
        // allowed tile mutaors for each faction after loaded Xml files
        public static Dictionary<string, List<TileMutatorDef>> LoadedTileMutators = new Dictionary<string, List<TileMutatorDef>>();
        // allowed pollution range for each faction
        public static Dictionary<string, FloatRange> LoadedPollutionRanges = new Dictionary<string, FloatRange>();

        /// <summary>
        /// Rebuilds the maps from the current def database. Each valid entry writes all three maps,
        /// so within one load a faction known to one map is known to all three.
        /// </summary>
        public static void LoadPresets()
        {
            LoadedPresets.Clear();
            LoadedTileMutators.Clear();

            var presets = DefDatabase<FactionBiomePreset>.AllDefsListForReading;
            Log.Message($"[FactionBiomePresetLoader] Found {presets.Count} presets.");

            foreach (var preset in presets)
            {
                if (preset.factionBiomes == null || preset.factionBiomes.Count == 0)
                {
                    Log.Warning($"[FactionBiomePresetLoader] Preset '{preset.defName}' has no factionBiomes defined.");
                    continue;
                }

                foreach (var entry in preset.factionBiomes)
                {
                    // Entries whose factionDefName does not resolve to a loaded FactionDef are
                    // logged and skipped.
                    if (entry.faction == null)
                    {
                        Log.Warning($"[FactionBiomePresetLoader] Preset '{preset.defName}' has a factionBiomes entry with null faction.");
                        continue;
                    }

                    // --- BIOMES ---
                    var biomes = entry.allowedBiomes ?? new List<BiomeDef>();
                    // A copy is stored, so later edits to the def's list do not reach the map. A
                    // missing list becomes an empty one, which the selection patch treats as
                    // unrestricted.
                    LoadedPresets[entry.faction.defName] = new List<BiomeDef>(biomes);

                    string biomesString = biomes.Count > 0
                        ? string.Join(", ", biomes.ConvertAll(b => b.defName))
                        : "(no biomes)";

                    // --- TILE MUTATORS ---
                    var mutators = entry.allowedTileMutators ?? new List<TileMutatorDef>();
                    LoadedTileMutators[entry.faction.defName] = new List<TileMutatorDef>(mutators);

                    string mutatorsString = mutators.Count > 0
                        ? string.Join(", ", mutators.ConvertAll(t => t.defName))
                        : "(no tile mutators)";
                    //pollutions
                    if(entry.pollutionTolerance != null)
                    {
                        // The nullable is unwrapped here; when it is absent the full range 0 to 1
                        // is stored instead. So every loaded faction has a pollution range.
                        LoadedPollutionRanges[entry.faction.defName] = (FloatRange)entry.pollutionTolerance;
                    }
                    else
                    {
                        // If not defined in XML, allow the full pollution range
                        LoadedPollutionRanges[entry.faction.defName] = new FloatRange(0f, 1f);
                    }
                    Log.Message($"[FactionBiomePresetLoader] Preset '{preset.defName}' applied to faction '{entry.faction.defName}' with biomes: {biomesString} | tile mutators: {mutatorsString}");
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, or null when the faction has no preset or the def is
        /// null. Logs on every call.
        /// </summary>
        public static List<BiomeDef> GetAllowedBiomes(FactionDef factionDef)
        {
            if (factionDef == null) return null;

            if (LoadedPresets.TryGetValue(factionDef.defName, out var biomes))
            {
                string biomesString = biomes.Count > 0
                    ? string.Join(", ", biomes.ConvertAll(b => b.defName))
                    : "(no biomes)";

                Verse.Log.Message($"[FactionBiomePresetLoader] Faction '{factionDef.defName}' allowed biomes: {biomesString}");

                return biomes;
            }

            Verse.Log.Message($"[FactionBiomePresetLoader] No biome preset found for faction '{factionDef.defName}'");
            return null;
        }

        /// <summary>
        /// Same lookup as GetAllowedBiomes, against the mutator map. It is also used by the mutator
        /// postfix for each visible faction.
        /// </summary>
        public static List<TileMutatorDef> GetAllowedTileMutators(FactionDef factionDef)
        {
            if (factionDef == null) return null;

            if (LoadedTileMutators.TryGetValue(factionDef.defName, out var mutators))
            {
                string mutatorsString = mutators.Count > 0
                    ? string.Join(", ", mutators.ConvertAll(t => t.defName))
                    : "(no tile mutators)";

                Verse.Log.Message($"[FactionBiomePresetLoader] Faction '{factionDef.defName}' allowed tile mutators: {mutatorsString}");

                return mutators;
            }

            Verse.Log.Message($"[FactionBiomePresetLoader] No tile mutator preset found for faction '{factionDef.defName}'");
            return null;
        }
        /// <summary>
        /// Null means a null def or no preset for the faction; callers then fall back to their own
        /// default.
        /// </summary>
        public static FloatRange? GetAllowedPollutionRange(FactionDef factionDef)
        {
            if (factionDef == null) return null;

            if (LoadedPollutionRanges.TryGetValue(factionDef.defName, out var range))
            {
                Log.Message($"[FactionBiomePresetLoader] Faction '{factionDef.defName}' pollution range: {range}");
                return range;
            }

            Log.Message($"[FactionBiomePresetLoader] No pollution range preset found for faction '{factionDef.defName}'");
            return null;
        }
    }
}
