using System;
using System.IO;
using System.Linq;
using FactionsWithBiome;
using RimWorld;
using StandIn;
using Verse;

namespace Tests
{
    /// <summary>
    /// Starts the game stand-in once for the whole run, as the start command does, with 002, the
    /// planet-mod stand-in, 001 and a test mod that brings one preset def; each test then starts
    /// from no open window, empty dialog caches and freshly loaded presets.
    /// </summary>
    public abstract class GameTest
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string[] ModFolders = { "002_FactionsWithBiome", "stubs/Planets", "001_FWBRealPlanetPatch" };
        protected static string StartOutput;

        protected GameTest()
        {
            if (StartOutput == null)
                StartOutput = Capture(() => ModLoader.Start(ModFolders.Append("tests/TestMod").Select(f => Path.Combine(Root, f))));
            Capture(Reset);
        }

        private static void Reset()
        {
            Find.WindowStack.Windows.Clear();
            Dialog_SettingForFactionBiome.CachedFactionBiomes.Clear();
            Dialog_SettingForFactionBiome.CachedFactionTileMutators.Clear();
            Dialog_SettingForFactionBiome.CachedFactionPollution.Clear();
            FactionBiomePresetLoader.LoadPresets();
            FactionBiomeTileCache.Clear();
        }

        private static string FindRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "002_FactionsWithBiome")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        protected static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Runs start commands, as typed after the start, and returns what they print.</summary>
        protected static string Run(params string[] commands) => Capture(() => Array.ForEach(commands, Program.Run));

        protected static FactionDef Faction(string defName) => DefDatabase<FactionDef>.GetNamedSilentFail(defName);
        protected static BiomeDef Biome(string defName) => DefDatabase<BiomeDef>.GetNamedSilentFail(defName);
        protected static TileMutatorDef Mutator(string defName) => DefDatabase<TileMutatorDef>.GetNamedSilentFail(defName);
    }
}
