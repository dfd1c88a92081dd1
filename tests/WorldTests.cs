using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FactionsWithBiome;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace Tests
{
    public class WorldTests : GameTest
    {
        private static List<MapParent> Bases(string faction) =>
            Find.WorldObjects.AllWorldObjects.OfType<MapParent>().Where(b => b.Faction.def.defName == faction).ToList();

        private static Tile TileOf(MapParent settlement) => Find.WorldGrid.Surface[settlement.Tile];

        [Fact]
        public void BasesStandOnTheAllowedBiomesWithTheDialogCachesWinning()
        {
            // OutlanderTown's preset allows AridShrubland, so this cache entry must win over it.
            Dialog_SettingForFactionBiome.CachedFactionBiomes[Faction("OutlanderTown")] = new List<BiomeDef> { Biome("Tundra") };
            Run("world biomes 0");
            Assert.All(Bases("OutlanderTown"), b => Assert.Equal(Biome("Tundra"), TileOf(b).PrimaryBiome));
            Assert.All(Bases("TribeCamp"), b => Assert.Contains(TileOf(b).PrimaryBiome, new[] { Biome("TemperateForest"), Biome("Tundra") }));
            // PirateBand has no allowed biomes, so its bases only need a tile the game may build
            // on and auto-choose.
            Assert.All(Bases("PirateBand"), b => Assert.True(TileOf(b).PrimaryBiome.canBuildBase && TileOf(b).PrimaryBiome.canAutoChoose));
            Assert.Equal(3, Bases("PirateBand").Count);
        }

        [Fact]
        public void PredictedPollutionOutsideTheFactionRangeIsSkipped()
        {
            Dialog_SettingForFactionBiome.CachedFactionPollution[Faction("TribeCamp")] = new FloatRange(0.3f, 1f);
            Assert.Contains("Skipped tile", Run("world smog 0.5"));
            var layer = Find.WorldGrid.Surface;
            // Every TribeCamp base predicts at least 0.3, the lower bound set above.
            Assert.All(Bases("TribeCamp"), b => Assert.InRange(PollutionPredictor.GetPredictedPollution(b.Tile, layer, "smog", 0.5f), 0.3f, 1f));

            var eligible = layer.Tiles.Where(t => t.PrimaryBiome.allowPollution).ToList();
            var polluted = eligible.Select(t => PollutionPredictor.GetPredictedPollution(t.tile, layer, "smog", 0.5f)).ToList();
            // At amount 0.5, half of the eligible tiles, rounded down, reach 0.25: with 7 eligible
            // tiles, exactly 3 do.
            Assert.Equal(eligible.Count / 2, polluted.Count(p => p >= 0.25f));
            // Tiles whose biome forbids pollution predict 0.
            Assert.All(layer.Tiles.Where(t => !t.PrimaryBiome.allowPollution), t => Assert.Equal(0f, PollutionPredictor.GetPredictedPollution(t.tile, layer, "smog", 0.5f)));
            // The pollution name changes the pattern, so smog and haze differ.
            Assert.NotEqual(polluted, eligible.Select(t => PollutionPredictor.GetPredictedPollution(t.tile, layer, "haze", 0.5f)));
            // With amount 0, each tile predicts just its biome's pollutionOffset.
            Assert.All(layer.Tiles, t => Assert.Equal(t.PrimaryBiome.pollutionOffset, PollutionPredictor.GetPredictedPollution(t.tile, layer, "smog", 0f)));

            // This second world leaves a new surface layer, and the same rule must hold on it.
            Run("world smog 0 2000");
            var small = Find.WorldGrid.Surface;
            Assert.All(small.Tiles, t => Assert.Equal(t.PrimaryBiome.pollutionOffset, PollutionPredictor.GetPredictedPollution(t.tile, small, "smog", 0f)));

            // Biomes without a pollution range from the dialog or a preset allow any pollution.
            Dialog_SettingForFactionBiome.CachedFactionBiomes[Faction("PirateBand")] = new List<BiomeDef> { Biome("Tundra") };
            Run("world smog 1");
            Assert.All(Bases("PirateBand"), b => Assert.Equal(Biome("Tundra"), TileOf(b).PrimaryBiome));
        }

        [Fact]
        public void MutatorTilesAndWarmTilesArePreferredAndThePickLeavesTheCandidates()
        {
            Run("world mutators 0", "settle OutlanderTown");
            // OutlanderTown's preset lists Caves, so a tile with that mutator is preferred.
            Assert.Contains(Mutator("Caves"), TileOf(Bases("OutlanderTown").Last()).Mutators);
            // The picked tile leaves the candidates cached for OutlanderTown on the surface with
            // no validator.
            Assert.DoesNotContain(Bases("OutlanderTown").Last().Tile.tileId, FactionBiomeTileCache.CachedCandidates[(Faction("OutlanderTown"), false, Find.WorldGrid.Surface, null)]);

            Run("settle TribeCamp");
            // The list is held by reference, so each settle below shrinks this same list.
            var candidates = FactionBiomeTileCache.CachedCandidates[(Faction("TribeCamp"), false, Find.WorldGrid.Surface, null)];
            for (int i = 0; i < 4; i++)
            {
                var before = candidates.ToList();
                Run("settle TribeCamp");
                int picked = Bases("TribeCamp").Last().Tile.tileId;
                Assert.Contains(picked, before);
                Assert.DoesNotContain(picked, candidates);
            }
            // Warm tiles are preferred, so every TribeCamp base has a minimum temperature above
            // -30.
            Assert.All(Bases("TribeCamp"), b => Assert.True(GenTemperature.MinTemperatureAtTile(b.Tile) > -30f));

            // A call with another validator gets its own candidates.
            int only = candidates.First(t => !Find.WorldObjects.AllWorldObjects.Any(o => o.Tile.tileId == t));
            var tribe = Find.FactionManager.AllFactions.First(f => f.def == Faction("TribeCamp"));
            // The validator accepts only the free candidate chosen above, so the call must return
            // that tile.
            Assert.Equal(only, TileFinder.RandomSettlementTileFor(Find.WorldGrid.Surface, tribe, false, t => t.tileId == only).tileId);
        }

        [Fact]
        public void FallbacksTakeAnyBuildableTileOrOneNearTheFactionsOwnBases()
        {
            var pirate = Faction("PirateBand");
            Dialog_SettingForFactionBiome.CachedFactionBiomes[pirate] = new List<BiomeDef> { Biome("Desert") };
            // No Desert tile suits PirateBand in this world, so its bases fall back to any
            // buildable, auto-choosable tile.
            Assert.Contains("No suitable allowedBiome tiles for PirateBand", Run("world fallback 0"));
            var own = Bases("PirateBand");
            Assert.All(own, b => Assert.True(TileOf(b).PrimaryBiome.canBuildBase && TileOf(b).PrimaryBiome.canAutoChoose));

            // Three hidden-faction settlements crowd the first Desert tile that passes.
            var grid = Find.WorldGrid;
            var first = grid.Surface.Tiles.First(t => t.PrimaryBiome == Biome("Desert") && t.hilliness != Hilliness.Impassable);
            var ancients = Find.FactionManager.AllFactions.First(f => f.def.hidden);
            // These are tiles within 5 tiles of that Desert tile, not counting the tile itself.
            foreach (var near in grid.Surface.Tiles.Where(t => t != first && grid.ApproxDistanceInTiles(first.tile, t.tile) < 5f).Take(3))
                Find.WorldObjects.AllWorldObjects.Add(new MapParent { def = WorldObjectDefOf.Settlement, Faction = ancients, Tile = near.tile });
            Assert.Contains("Fallback Workingggggg", Run("settle PirateBand"));
            var founded = Bases("PirateBand").Last();
            // own was taken before this settle, so founded is not in it. The new base must stand
            // on the Desert tile, or no farther from some own base than that base's nearest other
            // own base, with at least 10 tiles always allowed.
            Assert.Contains(own, b => founded.Tile.tileId == first.tile.tileId
                || grid.ApproxDistanceInTiles(b.Tile, founded.Tile) <= Math.Max(10f, own.Where(o => o != b).Min(o => grid.ApproxDistanceInTiles(b.Tile, o.Tile))));
        }

        [Fact]
        public void TheTileCacheIsEmptiedBeforeWorldGenerationAndOnANewGame()
        {
            var key = (Faction("PirateBand"), true, (PlanetLayer)null, (Predicate<PlanetTile>)null);
            // A planted entry shows that the cache is cleared rather than only overwritten.
            FactionBiomeTileCache.CachedCandidates[key] = new List<int> { 1 };
            Run("world clear 0 2000");
            Assert.False(FactionBiomeTileCache.CachedCandidates.ContainsKey(key));
            // Generation fills the cache again after clearing it.
            Assert.NotEmpty(FactionBiomeTileCache.CachedCandidates);
            Run("newgame");
            Assert.Empty(FactionBiomeTileCache.CachedCandidates);
        }

        [Fact]
        public void WithTheExpansionActivePresetMutatorsAreAddedToTheFactionsBases()
        {
            Run("world odyssey 0");
            // Without the expansion, preset mutators are not added, so some OutlanderTown base
            // lacks Caves.
            Assert.Contains(Bases("OutlanderTown"), b => !TileOf(b).Mutators.Contains(Mutator("Caves")));

            // The flag is private and static, so it is set by reflection and put back in the
            // finally block for the tests that follow.
            var active = typeof(ModsConfig).GetField("odysseyActive", BindingFlags.NonPublic | BindingFlags.Static);
            active.SetValue(null, true);
            try
            {
                Run("world odyssey 0");
            }
            finally
            {
                active.SetValue(null, false);
            }
            Assert.All(Bases("OutlanderTown"), b => Assert.Contains(Mutator("Caves"), TileOf(b).Mutators));
        }
    }
}
