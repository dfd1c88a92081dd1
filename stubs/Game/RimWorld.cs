/*
 * Stand-in for the game's content types (namespace RimWorld): biome, faction and tile mutator
 * defs, message types, factions, the world-creation page, the game's own settlement tile pick and
 * tile temperatures. Written from what the mods call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class BiomeDef : Def
    {
        public bool implemented = true;
        public bool canBuildBase = true;
        public bool canAutoChoose = true;
        public bool allowPollution = true;
        public float settlementSelectionWeight = 1f;
        public float pollutionOffset;
    }

    public class FactionDef : Def
    {
        public bool hidden;
        public string factionIconPath;
        public SimpleCurve minSettlementTemperatureChanceCurve;

        public Texture2D FactionIcon => factionIconPath == null ? null : new Texture2D { name = factionIconPath };
    }

    /// <summary>Valid on passable tiles of its biomes (any biome when none are listed); the world's
    /// mutator step gives it to a valid tile with its chance.</summary>
    public class TileMutatorDef : Def
    {
        public float chance;
        public List<BiomeDef> biomes;

        public bool IsValidTile(PlanetTile tile, PlanetLayer layer)
        {
            Tile t = layer[tile];
            return t.hilliness != Hilliness.Impassable && (biomes == null || biomes.Contains(t.PrimaryBiome));
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef TaskCompletion = new MessageTypeDef { defName = "TaskCompletion" };
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
    }

    public class WorldObjectDef : Def
    {
    }

    public static class WorldObjectDefOf
    {
        public static WorldObjectDef Settlement = new WorldObjectDef { defName = "Settlement" };
    }

    public class Faction
    {
        public FactionDef def;
        public string Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactions = new List<Faction>();

        public IEnumerable<Faction> AllFactionsVisible => AllFactions.Where(f => !f.def.hidden);
    }

    /// <summary>The world-creation page; the world is made with the factions in its list.</summary>
    public class Page_CreateWorldParams : Window
    {
        private List<FactionDef> factions = DefDatabase<FactionDef>.AllDefsListForReading.ToList();

        public override Vector2 InitialSize => new Vector2(1020f, 764f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect rect)
        {
            Widgets.Label(new Rect(0f, 0f, 400f, 30f), "Create world");
            Widgets.Label(new Rect(0f, 40f, 400f, 30f), "Factions: " + string.Join(", ", factions.Select(f => f.LabelCap)));
        }
    }

    public static class GenTemperature
    {
        public const float SeasonalSwing = 15f;

        public static float MinTemperatureAtTile(PlanetTile tile) => Find.WorldGrid.Surface[tile].temperature - SeasonalSwing;
    }

    public static class TileFinder
    {
        /// <summary>A random free tile of an implemented, base-buildable biome (auto-choosable
        /// when asked), not impassable, that passes the validator; Invalid when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PlanetTile RandomSettlementTileFor(PlanetLayer layer, Faction faction, bool mustBeAutoChoosable = false, Predicate<PlanetTile> extraValidator = null)
        {
            var occupied = new HashSet<int>(Find.WorldObjects.AllWorldObjects.Select(o => o.Tile.tileId));
            var free = layer.Tiles.Where(t => !occupied.Contains(t.tile) && t.PrimaryBiome != null
                && t.PrimaryBiome.implemented && t.PrimaryBiome.canBuildBase
                && (!mustBeAutoChoosable || t.PrimaryBiome.canAutoChoose)
                && t.hilliness != Hilliness.Impassable
                && (extraValidator == null || extraValidator(t.tile))).ToList();
            return free.Count > 0 ? free.RandomElement().tile : PlanetTile.Invalid;
        }
    }
}
