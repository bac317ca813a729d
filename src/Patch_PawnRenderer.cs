/*
 * Both prefixes return false for a transformed pawn's renderer, and Harmony then skips the
 * original shadow drawing. Other pawns draw their shadows as usual.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    [HarmonyPatch(typeof(PawnRenderer), "DrawShadowInternal")]
    public static class Patch_PawnRenderer_DrawShadowInternal
    {
        [HarmonyPrefix]
        public static bool Prefix(PawnRenderer __instance)
        {
            return !Ben10RenderUtility.IsTransformedRenderer(__instance);
        }
    }

    /// <summary>
    /// The shadow-only path is patched as well, so neither route draws a shadow under a transformed
    /// pawn.
    /// </summary>
    [HarmonyPatch(typeof(PawnRenderer), "RenderShadowOnlyAt")]
    public static class Patch_PawnRenderer_RenderShadowOnlyAt
    {
        [HarmonyPrefix]
        public static bool Prefix(PawnRenderer __instance)
        {
            return !Ben10RenderUtility.IsTransformedRenderer(__instance);
        }
    }
}
