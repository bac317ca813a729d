/*
 * Keeps a pawn whose AlienX form is active from being downed or reported dead. It does this by
 * patching two health-tracker methods, each of which reads the tracker's private pawn field
 * through a cached field reference.
 */
using HarmonyLib;
using Verse;

namespace Belritec.Ben10
{
    [HarmonyPatch(typeof(Pawn_HealthTracker), "MakeDowned", new[] { typeof(DamageInfo?), typeof(Hediff) })]
    public static class Patch_Pawn_HealthTracker_MakeDowned_AlienX
    {
        private static readonly AccessTools.FieldRef<Pawn_HealthTracker, Pawn> TrackerPawnRef = AccessTools.FieldRefAccess<Pawn_HealthTracker, Pawn>("pawn");

        [HarmonyPrefix]
        public static bool Prefix(Pawn_HealthTracker __instance)
        {
            // Returning false skips the original MakeDowned for an active AlienX pawn; returning
            // true lets it run as normal.
            return !AlienXUtility.IsAlienXActive(TrackerPawnRef(__instance));
        }
    }

    [HarmonyPatch(typeof(Pawn_HealthTracker), "ShouldBeDead")]
    public static class Patch_Pawn_HealthTracker_ShouldBeDead_AlienX
    {
        private static readonly AccessTools.FieldRef<Pawn_HealthTracker, Pawn> TrackerPawnRef = AccessTools.FieldRefAccess<Pawn_HealthTracker, Pawn>("pawn");

        [HarmonyPostfix]
        public static void Postfix(Pawn_HealthTracker __instance, ref bool __result)
        {
            // Only a true result is cleared; a false result passes through unchanged.
            if (__result && AlienXUtility.IsAlienXActive(TrackerPawnRef(__instance)))
            {
                __result = false;
            }
        }
    }
}
