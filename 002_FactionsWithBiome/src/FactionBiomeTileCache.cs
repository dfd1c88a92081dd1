/*
 * Shared store of candidate tile lists per faction def and auto-choosable flag. The settlement
 * tile postfix fills it, and it is emptied before world generation and new games.
 */
using System.Collections.Generic;
using RimWorld;

namespace FactionsWithBiome
{
    public static class FactionBiomeTileCache
    {
        public static Dictionary<(FactionDef faction, bool mustAutoChoosable), List<int>> CachedCandidates
            = new Dictionary<(FactionDef, bool), List<int>>();

        public static void Clear()
        {
            CachedCandidates.Clear();
        }
    }
}
