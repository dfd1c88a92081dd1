/*
 * Registers every Harmony patch in this assembly when the game loads, and keeps the Harmony
 * instance in a static field.
 */
using System.Collections.Concurrent;
using Verse;
using RimWorld;
using HarmonyLib;
using System.Reflection;

namespace FWB_RealPlanetPatch
{
    public class HarmonyInit
    {
        [StaticConstructorOnStartup]
        public class PatchMain
        {
            public static HarmonyLib.Harmony instance;

            static PatchMain()
            {
                instance = new Harmony("FWB_RealPlanetPatch.Harmony");
                // Scans this assembly for classes marked as patches.
                instance.PatchAll(Assembly.GetExecutingAssembly());
            }
        }

    }
}
