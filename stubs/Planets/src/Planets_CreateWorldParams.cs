/*
 * Stand-in for the other mod's world-creation page (Planets_Code.Core): a page derived from the
 * game's world-creation page that draws its own plain content instead of the base page's.
 */
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace Planets_Code.Core
{
    public class Planets_CreateWorldParams : Page_CreateWorldParams
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect rect)
        {
            Widgets.Label(new Rect(0f, 0f, 400f, 30f), "Create planet");
        }
    }
}
