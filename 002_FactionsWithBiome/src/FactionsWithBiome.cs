/*
 * Holds the remaining Harmony patches. One draws a button on the world creation page that opens
 * the per-faction settings dialog with the page's faction list. Two prefixes empty the candidate
 * tile cache before world generation and before a new game, because cached lists hold tile indices
 * of an earlier world. A postfix adds each faction's preset tile mutators to its settlement tiles
 * after the game's own mutator step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using RimWorld.Planet;
using Verse;
using UnityEngine;

namespace FactionsWithBiome
{
    [HarmonyLib.HarmonyPatch(typeof(Page_CreateWorldParams))]
    [HarmonyLib.HarmonyPatch("DoWindowContents")]
    public static class Patch_Page_CreateWorldParams_DoWindowContents
    {
        public static void Postfix(Rect rect, Page_CreateWorldParams __instance)
        {
            float buttonWidth = 200f;
            float buttonHeight = 40f;

            // The button sits 10 pixels from the left, with its bottom 200 pixels above the window
            // bottom. For example, with a rect height of 700 its top is at 460.
            Rect buttonRect = new Rect(10f, rect.height - buttonHeight - 200f, buttonWidth, buttonHeight);

            // The page keeps its faction list in a private field, read by reflection on every
            // draw. If the field is missing or is not a List<FactionDef>, no button is drawn.
            FieldInfo factionsField = typeof(Page_CreateWorldParams)
                .GetField("factions", BindingFlags.Instance | BindingFlags.NonPublic);
            if (factionsField == null) return;

            List<FactionDef> allFactions = factionsField.GetValue(__instance) as List<FactionDef>;
            if (allFactions == null) return;

            if (Widgets.ButtonText(buttonRect, "MF.OpenFactionChooseBiome".Translate()))
            {
                // The dialog receives the page's own list object, not a copy.
                Find.WindowStack.Add(new Dialog_SettingForFactionBiome(allFactions));
            }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.InitNewGame))]
        public static class Patch_ClearCacheOnNewGame
    {
        static void Prefix()
        {
            FactionBiomeTileCache.Clear();
        }
    }
    
    [HarmonyLib.HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GenerateWorld))]
    public static class Patch_ClearCacheOnWorldGen
    {
        static void Prefix()
        {
            Log.Message("[FactionsWithBiome] Clearing biome tile cache before world generation...");
            FactionBiomeTileCache.Clear();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(WorldGenStep_Mutators))]
    [HarmonyLib.HarmonyPatch("AddMutatorsFromTile")]
    public static class Patch_WorldGenStep_Mutators_AddMutatorsFromTile
    {
        static void Postfix(PlanetLayer layer)
        {
            // Does nothing unless ModsConfig.OdysseyActive is true.
            if (!ModsConfig.OdysseyActive) return;

            foreach (var faction in Find.FactionManager.AllFactionsVisible)
            {
                var allowedMutators = FactionBiomePresetLoader.GetAllowedTileMutators(faction.def);
                // Factions without preset mutators are skipped.
                if (allowedMutators == null || allowedMutators.Count == 0)
                {
                    continue;
                }

                // Collects this faction's settlement tile ids without duplicates. They are used as
                // indices into the given layer, so out-of-range ids are skipped below.
                var factionSettlements = Find.WorldObjects.AllWorldObjects
                    .OfType<MapParent>()
                    .Where(o => o.Faction == faction && o.def == WorldObjectDefOf.Settlement)
                    .Select(o => o.Tile.tileId)
                    .ToHashSet(); 

                if (factionSettlements.Count == 0)
                {
                    continue;
                }

                foreach (var tileId in factionSettlements)
                {
                    if (tileId < 0 || tileId >= layer.TilesCount) continue;

                    var tile = layer[tileId];
                    if (tile == null) continue;

                    foreach (var mutator in allowedMutators)
                    {
                        // Mutators already on the tile are skipped here. TryAddMutator still
                        // checks validity itself.
                        if (tile.mutatorsNullable != null && tile.mutatorsNullable.Contains(mutator))
                        continue;

                        TryAddMutator(tile, layer, mutator);
                        Log.Message($"[FactionMutatorPatch] Added {mutator.defName} to tile {tile.tile} for faction {faction.Name}");
                    }
                }
            }
        }
        /// <summary>
        /// Adds one mutator if the tile lacks it and mutator.IsValidTile accepts the tile. Returns
        /// true only when AddMutator completes; an exception is logged and gives false.
        /// </summary>
        private static bool TryAddMutator(Tile tile, PlanetLayer layer, TileMutatorDef mutator)
        {
            // Skip if already has this mutator
            if (tile.Mutators.Contains(mutator)) return false;

            // Check validity
            if (!mutator.IsValidTile(tile.tile, layer)) return false;

            // Add mutator safely
            try
            {
                tile.AddMutator(mutator);
            }
            catch (Exception ex)
            {
                Log.Error($"Error adding mutator {mutator} to tile {tile}: {ex}");
                return false;
            }

            return true;
        }
    }
}
