using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using FactionsWithBiome;
using RimWorld;
using Verse;
using Xunit;

namespace Tests
{
    public class DialogTests : GameTest
    {
        // Returns the dialog as a Window: a mod type in a test class's signatures would be looked
        // up when the tests are listed, before the game has loaded the mod.
        private static Window OpenDialog(string page = "RimWorld.Page_CreateWorldParams")
        {
            Run("open " + page, "click Faction biomes");
            return Find.WindowStack.Top;
        }

        [Fact]
        public void BothPageButtonsOpenTheDialogWithThePageFactions()
        {
            foreach (var page in new[] { "RimWorld.Page_CreateWorldParams", "Planets_Code.Core.Planets_CreateWorldParams" })
            {
                var dialog = Assert.IsType<Dialog_SettingForFactionBiome>(OpenDialog(page));
                // The page stays on the stack under the dialog, second from the top.
                var pageWindow = Find.WindowStack.Windows[Find.WindowStack.Windows.Count - 2];
                Assert.Equal(page, pageWindow.GetType().FullName);
                // The dialog works on the page's own private faction list, the same object rather
                // than a copy.
                Assert.Same(typeof(Page_CreateWorldParams).GetField("factions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pageWindow), dialog.factions);
                // The stack is emptied so that the second page opens from nothing.
                Find.WindowStack.Windows.Clear();
            }
        }

        [Fact]
        public void ChooseAFactionThenEditItsBiomesMutatorsAndPollutionRange()
        {
            var dialog = (Dialog_SettingForFactionBiome)OpenDialog();
            // Three factions are listed, each with one Choose button, and Ancients is left out.
            Assert.Equal(3, Widgets.Drawn.Count(c => c.Text == "Choose"));
            Assert.DoesNotContain(Widgets.Drawn, c => c.Text == "Ancients");

            // The chosen faction's name is drawn in Unity's Color.yellow, and the stub's Label
            // records the color because it is not white.
            Assert.Contains("Label RGBA(1, 0.92, 0.016, 1) \"Pirate band\"", Run("click Choose #3"));
            Run("click Add biome");
            // The menu of biomes to add is now the top window, so Drawn holds only its four
            // buttons.
            Assert.Equal(new[] { "Tundra", "Temperate forest", "Arid shrubland", "Desert" }, Widgets.Drawn.Select(c => c.Text));
            // The first X removes Desert, the first biome in the list, which leaves Tundra; the
            // range command then sets the pollution slider.
            Run("click Desert", "click Add biome", "click Tundra", "click Add tile mutator", "click Caves", "click X", "range 0.2 0.6");

            var pirate = Faction("PirateBand");
            Assert.Equal(new[] { Biome("Tundra") }, dialog.factionBiomes[pirate]);
            Assert.Equal(new[] { Mutator("Caves") }, dialog.factionTileMutators[pirate]);
            Assert.Equal(new FloatRange(0.2f, 0.6f), dialog.factionPollutionRange[pirate]);
            // With Desert gone, the second X is the one beside Caves.
            Run("click X #2");
            Assert.Empty(dialog.factionTileMutators[pirate]);
        }

        [Fact]
        public void CopyOnOneFactionPastesOnAnother()
        {
            var dialog = (Dialog_SettingForFactionBiome)OpenDialog();
            // The first faction's settings, which are OutlanderTown's from the test preset, are
            // copied and then pasted onto PirateBand.
            Run("click Copy #1", "click Paste #5");
            var pirate = Faction("PirateBand");
            Assert.Equal(new[] { Biome("AridShrubland") }, dialog.factionBiomes[pirate]);
            Assert.Equal(new[] { Mutator("Caves") }, dialog.factionTileMutators[pirate]);
            Assert.Equal(new FloatRange(0f, 0.5f), dialog.factionPollutionRange[pirate]);
            // The paste gives PirateBand its own list, so later edits to one faction leave the
            // other alone.
            Assert.NotSame(dialog.factionBiomes[Faction("OutlanderTown")], dialog.factionBiomes[pirate]);
        }

        [Fact]
        public void ClearAllEmptiesEveryFactionAndDropsTheSelection()
        {
            var dialog = (Dialog_SettingForFactionBiome)OpenDialog();
            // A faction is chosen first so the test can see Clear All drop the selection, after
            // which no pollution slider is drawn.
            Run("click Choose #1");
            string output = Run("click Clear All");
            Assert.Contains("Message (TaskCompletion): Cleared all biomes for all factions", output);
            Assert.DoesNotContain("Pollution range", output);
            Assert.All(dialog.factions, f => Assert.Empty(dialog.factionBiomes[f]));
            Assert.All(dialog.factions, f => Assert.Empty(dialog.factionTileMutators[f]));
            // Clear All resets each range to the full 0 to 1, not to an empty range.
            Assert.All(dialog.factions, f => Assert.Equal(new FloatRange(0f, 1f), dialog.factionPollutionRange[f]));
        }

        [Fact]
        public void AcceptWritesTheCachesThatTheNextDialogStartsFrom()
        {
            OpenDialog();
            // Accept closes the dialog, which leaves the page on top, and copies the dialog's maps
            // into the static caches.
            Run("click Choose #3", "click Add biome", "click Tundra", "range 0.1 0.4", "click Accept");
            Assert.IsNotType<Dialog_SettingForFactionBiome>(Find.WindowStack.Top);
            var pirate = Faction("PirateBand");
            Assert.Equal(new[] { Biome("Tundra") }, Dialog_SettingForFactionBiome.CachedFactionBiomes[pirate]);
            Assert.Equal(new FloatRange(0.1f, 0.4f), Dialog_SettingForFactionBiome.CachedFactionPollution[pirate]);

            // A new dialog starts from the caches, so PirateBand keeps Tundra and the range 0.1 to
            // 0.4.
            var next = (Dialog_SettingForFactionBiome)OpenDialog();
            Assert.Equal(new[] { Biome("Tundra") }, next.factionBiomes[pirate]);
            Assert.Equal(new FloatRange(0.1f, 0.4f), next.factionPollutionRange[pirate]);
        }

        [Fact]
        public void RejectAndTheCloseButtonWriteNothing()
        {
            var outlander = Faction("OutlanderTown");
            // Close is the label of the stub's close button, which the window stack draws for a
            // window with doCloseX set.
            foreach (var leave in new[] { "click Reject", "click Close" })
            {
                OpenDialog();
                // X #2 removes Caves from OutlanderTown's mutators, so the loader check below
                // shows the preset's own list was not edited in place.
                Run("click Choose #1", "click X #2", "click Add biome", "click Tundra", leave);
                Run("click Clear All", leave);
                // The caches are not reset inside the loop, so they must stay empty through both
                // ways out.
                Assert.Empty(Dialog_SettingForFactionBiome.CachedFactionBiomes);
                Assert.Equal(new[] { Mutator("Caves") }, FactionBiomePresetLoader.GetAllowedTileMutators(outlander));
                var next = (Dialog_SettingForFactionBiome)OpenDialog();
                Assert.Equal(new[] { Biome("AridShrubland") }, next.factionBiomes[outlander]);
                Assert.Equal(new[] { Mutator("Caves") }, next.factionTileMutators[outlander]);
                Find.WindowStack.Windows.Clear();
            }
        }

        [Fact]
        public void LoadPresetAppliesThePickedPresetOrSaysThereIsNone()
        {
            var dialog = (Dialog_SettingForFactionBiome)OpenDialog();
            // After Clear All the dialog holds no data, so the values checked next can only come
            // from the preset. The menu lists the single preset by its label.
            Run("click Clear All", "click Load preset");
            Assert.Equal(new[] { "test preset" }, Widgets.Drawn.Select(c => c.Text));
            string output = Run("click test preset");
            Assert.Contains("Label \"Current Preset:test preset\"", output);
            var tribe = Faction("TribeCamp");
            Assert.Equal(new[] { Biome("TemperateForest"), Biome("Tundra") }, dialog.factionBiomes[tribe]);
            // Loading a preset writes the caches at once, without Accept.
            Assert.Equal(new[] { Biome("TemperateForest"), Biome("Tundra") }, Dialog_SettingForFactionBiome.CachedFactionBiomes[tribe]);
            Assert.Equal(new FloatRange(0f, 1f), Dialog_SettingForFactionBiome.CachedFactionPollution[tribe]);

            var presets = DefDatabase<FactionBiomePreset>.AllDefsListForReading;
            var saved = presets.ToList();
            // This list is the def database's own and is shared by every test of the run, so the
            // finally block puts the defs back even when the check fails.
            presets.Clear();
            try
            {
                Assert.Contains("Message (RejectInput): No presets found", Run("click Load preset"));
            }
            finally
            {
                presets.AddRange(saved);
            }
        }

        [Fact]
        public void SaveRefusesAnEmptyNameAndADialogWithNothingToSave()
        {
            OpenDialog();
            // The dialog still has data at this point, so only the name check can cause the first
            // message.
            Assert.Contains("Message (RejectInput): Preset name cannot be empty!", Run("type ", "click Save preset"));
            Assert.Contains("Message (RejectInput): No valid faction-biome data to save!", Run("type Empty", "click Clear All", "click Save preset"));
        }

        [Fact]
        public void ASavedPresetLoadsAtTheNextStartAndIsOffered()
        {
            // A random folder under the temp path keeps each run's copy apart.
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string mod = Path.Combine(temp, "002_FactionsWithBiome");
            // Only About, Languages and Assemblies are copied, so the copy has no Defs folder and
            // no preset of its own.
            foreach (var file in new[] { "About", "Languages", "Assemblies" }.SelectMany(d => Directory.GetFiles(Path.Combine(Root, ModFolders[0], d), "*", SearchOption.AllDirectories)))
            {
                // This keeps each file's path below the mod folder:
                // Root/002_FactionsWithBiome/About/About.xml becomes
                // temp/002_FactionsWithBiome/About/About.xml.
                string copy = mod + file.Substring(Path.Combine(Root, ModFolders[0]).Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            try
            {
                string open = "open RimWorld.Page_CreateWorldParams\nclick Faction biomes\n";
                // The in-process game was started once for the whole run, so loading the newly
                // saved def needs a fresh game process.
                StartGame(mod, open + "click Choose #3\nclick Add biome\nclick Desert\ntype My Preset-2\nclick Save preset\n");
                // The def name drops the space and the hyphen of the typed name "My Preset-2".
                Assert.True(File.Exists(Path.Combine(mod, "Defs", "MyPreset2.xml")));

                string output = StartGame(mod, open + "click Load preset\n");
                Assert.Contains("Preset 'MyPreset2' applied to faction 'PirateBand' with biomes: Desert | tile mutators: (no tile mutators)", output);
                Assert.Contains("Button \"My Preset-2\"", output);
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }

        private static string StartGame(string mod, string input)
        {
            // The copy takes the place of the mod folder and the test mod is left out, so the only
            // preset is the one just saved.
            var mods = new[] { mod, Path.Combine(Root, ModFolders[1]), Path.Combine(Root, ModFolders[2]) };
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs/Game/bin/Game.exe")}\" \"{string.Join("\" \"", mods)}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var game = Process.Start(start))
            {
                // All input is written and stdin is closed before reading, so the game reaches the
                // end of its commands. Reading the whole output before WaitForExit keeps a full
                // output pipe from blocking the child.
                game.StandardInput.Write(input);
                game.StandardInput.Close();
                string output = game.StandardOutput.ReadToEnd();
                game.WaitForExit();
                return output;
            }
        }
    }
}
