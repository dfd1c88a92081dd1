/*
 * Shared store of candidate tile lists per faction def, auto-choosable flag, planet layer and extra
 * validator. The settlement tile postfix fills it, and it is emptied before world generation and
 * new games.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;

namespace FactionsWithBiome
{
    public static class FactionBiomeTileCache
    {
        public static Dictionary<(FactionDef faction, bool mustBeAutoChoosable, PlanetLayer layer, Predicate<PlanetTile> extraValidator), List<int>> CachedCandidates
            = new Dictionary<(FactionDef, bool, PlanetLayer, Predicate<PlanetTile>), List<int>>();

        public static void Clear()
        {
            CachedCandidates.Clear();
        }
    }
}
