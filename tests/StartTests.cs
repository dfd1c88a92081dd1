using System.Linq;
using FactionsWithBiome;
using Verse;
using Xunit;

namespace Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void ModsLoadAndThePresetDefReachesTheLoader()
        {
            Assert.Equal(new[] { "fcb.factionchoosebiomes", "standin.planets", "fcb.factionchoosebiomes.realplanetpatch", "test.presets" },
                LoadedModManager.RunningMods.Select(m => m.PackageId));
            Assert.Contains("[FactionBiomePresetLoader] Found 1 presets.", StartOutput);
            Assert.Contains("Preset 'TestPreset' applied to faction 'OutlanderTown' with biomes: AridShrubland | tile mutators: Caves", StartOutput);
            Assert.Contains("Warning: [FactionBiomePresetLoader] Preset 'TestPreset' has a factionBiomes entry with null faction.", StartOutput);

            Assert.Equal(new[] { Biome("AridShrubland") }, FactionBiomePresetLoader.GetAllowedBiomes(Faction("OutlanderTown")));
            Assert.Equal(new[] { Mutator("Caves") }, FactionBiomePresetLoader.GetAllowedTileMutators(Faction("OutlanderTown")));
            Assert.Equal(new FloatRange(0f, 0.5f), FactionBiomePresetLoader.GetAllowedPollutionRange(Faction("OutlanderTown")));
            Assert.Equal(new FloatRange(0f, 1f), FactionBiomePresetLoader.GetAllowedPollutionRange(Faction("TribeCamp")));
            // A faction that the preset does not name gets null rather than an empty list, and
            // LoadedPresets has keys only for the two named factions.
            Assert.Null(FactionBiomePresetLoader.GetAllowedBiomes(Faction("PirateBand")));
            Assert.Equal(new[] { "OutlanderTown", "TribeCamp" }, FactionBiomePresetLoader.LoadedPresets.Keys.OrderBy(k => k));
        }
    }
}
