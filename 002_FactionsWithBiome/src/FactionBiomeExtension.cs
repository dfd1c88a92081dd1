/*
 * A mod extension that any def can carry, listing allowed biomes.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace FactionsWithBiome
{
    public class FactionBiomeExtension : DefModExtension
    {
        public List<BiomeDef> allowedBiomes;
    }

}
