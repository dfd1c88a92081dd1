/*
 * Loads the faction presets once at game startup, after defs are loaded.
 */
using Verse;

namespace FactionsWithBiome
{
    [StaticConstructorOnStartup]
    public static class FactionBiomePresetBootstrap
    {
        static FactionBiomePresetBootstrap()
        {
            FactionBiomePresetLoader.LoadPresets();
        }
    }
}
