/*
 * Holds preset defs that map factions to allowed biomes, allowed tile mutators and an optional
 * pollution range. The preset loader reads these defs at startup into its per-faction
 * dictionaries.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace FactionsWithBiome
{
    public class FactionBiomePreset : Def
    {
        public List<FactionBiomeEntry> factionBiomes = new List<FactionBiomeEntry>();

        /// <summary>
        /// Returns the biome list of the first entry whose faction resolves to factionDef. Returns
        /// null for a null factionDef or when no entry matches, so an entry with an unresolvable
        /// name never matches.
        /// </summary>
        public List<BiomeDef> GetAllowedBiomes(FactionDef factionDef)
        {
            if (factionDef == null) return null;

            foreach (var entry in factionBiomes)
            {
                if (entry.faction == factionDef)
                    return entry.allowedBiomes;
            }

            return null;
        }

        public List<TileMutatorDef> GetAllowedTileMutators(FactionDef factionDef)
        {
            if (factionDef == null) return null;

            foreach (var entry in factionBiomes)
            {
                if (entry.faction == factionDef)
                    return entry.allowedTileMutators;
            }

            return null;
        }
    }

    public class FactionBiomeEntry
    {
        public string factionDefName; // Use string instead of FactionDef
        public List<BiomeDef> allowedBiomes = new List<BiomeDef>();
        public List<TileMutatorDef> allowedTileMutators = new List<TileMutatorDef>();
        /// <summary>
        /// Null means the preset sets no range; the loader then stores the full range 0 to 1.
        /// </summary>
        public FloatRange? pollutionTolerance;

        // Resolves to actual FactionDef
        public FactionDef faction => DefDatabase<FactionDef>.GetNamedSilentFail(factionDefName);
    }
}
