/*
 * Draws an extra button on the planet world-creation page after the page's own contents are drawn.
 * Clicking it opens a faction-biome dialog that is given the page's chosen faction list.
 */
using HarmonyLib;
using RimWorld;
using FactionsWithBiome;
using System.Reflection;
using System.Collections.Generic;
using Verse;
using UnityEngine;
using Planets_Code.Core;


namespace FWB_RealPlanetPatch
{
    [HarmonyPatch(typeof(Planets_CreateWorldParams))]
    [HarmonyPatch("DoWindowContents")]
    public static class Patch_Page_CreateWorldParams_DoWindowContents
    {
        public static void Postfix(Rect rect, Page_CreateWorldParams __instance)
        {
            float buttonWidth = 200f;
            float buttonHeight = 40f;
            // The button sits 5 units from the left and 140 units above the bottom edge, so for a
            // 700-unit-high rect its top y is 560.
            var buttonRect = new Rect(5f, rect.height - buttonHeight - 100f, buttonWidth, buttonHeight);

            FieldInfo fieldInfo = typeof(Page_CreateWorldParams).GetField("factions", BindingFlags.NonPublic | BindingFlags.Instance);
            // If the private field or its list is missing, the button is not drawn.
            if (fieldInfo == null) return;
            var factions = fieldInfo.GetValue(__instance) as List<FactionDef>;
            if (factions == null) return;

            if (Widgets.ButtonText(buttonRect, "MF.OpenFactionChooseBiome".Translate(), true, true, true))
            {
                Find.WindowStack.Add(new Dialog_SettingForFactionBiome(factions));
            }
        }
    }
}
