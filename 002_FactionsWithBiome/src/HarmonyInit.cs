/*
 * Creates the Harmony instance at startup and applies every patch class in this assembly, which
 * activates all patches in the other files.
 */
using System.Reflection;
using Verse;
using RimWorld.Planet;
using HarmonyLib;

namespace FactionsWithBiome
{
    public class HarmonyInit
    {
        [StaticConstructorOnStartup]
        public class PatchMain
        {

            public static Harmony instance;

            static PatchMain()
            {

                instance = new Harmony("FactionsWithBiome.Harmony");

                instance.PatchAll(Assembly.GetExecutingAssembly());
            }
        }
    }
}
