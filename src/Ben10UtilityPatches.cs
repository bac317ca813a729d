/*
 * Adds Harmony patches that change how RimWorld draws, counts, paths and evaluates pawns and
 * buildings when the transformation and merge systems are active. Transformed pawns get a scaled
 * body, no render caching and per-form stat offsets. Controllers in an active merge are added to
 * colonist lists and counts, and the game-over check is skipped while any merge is active. Merged
 * buildings get boosted work, research and turret numbers, kept-on power, tint, a status line and
 * a detach button, and EMP damage asks the manager to break a merge. Ghost-phased pawns ignore
 * traps, blocking things, path costs and reachability limits. Every merge-related patch first
 * fetches the shared Ben10GameComponent and does nothing when there is none.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using RimWorld;
using UnityEngine;
using HarmonyLib;

namespace Belritec.Ben10
{
    // ===== 体型补丁 =====
    [HarmonyPatch(typeof(PawnRenderNodeWorker), nameof(PawnRenderNodeWorker.ScaleFor))]
    public static class Patch_BodyWorker_ScaleFor
    {
        /// <summary>
        /// Only the body render node is scaled. The factor comes from the settings and falls back
        /// to the form's own drawScale when the settings are null. A factor of 1.005 counts as 1
        /// and is skipped, while 1.5 turns a (1,1,1) scale into (1.5,1.5,1.5).
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PawnRenderNode node, PawnDrawParms parms, ref Vector3 __result)
        {
            if (!(node is PawnRenderNode_Body) || parms.pawn == null)
                return;

            Hediff_TransformationState tf = TransformationUtility.GetActiveTransformation(parms.pawn);
            if (tf?.ActiveForm == null)
                return;

            float scale = Ben10Mod.Settings?.GetFormDrawScale(tf.ActiveForm) ?? tf.ActiveForm.drawScale;
            // Zero or negative factors are ignored, since multiplying by them would collapse or
            // mirror the body.
            if (scale <= 0f || Mathf.Abs(scale - 1f) <= 0.01f)
                return;

            __result *= scale;
        }
    }

    // ===== 缓存补丁 =====
    [HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.ParallelGetPreRenderResults))]
    public static class Patch_PawnRenderer_ParallelGetPreRenderResults
    {
        /// <summary>
        /// Turns the render cache off for transformed renderers so the altered drawing is rebuilt
        /// instead of coming from the cache. It only ever sets the flag to true and leaves callers
        /// that already disabled the cache alone.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(PawnRenderer __instance, ref bool disableCache)
        {
            if (!disableCache && Ben10RenderUtility.IsTransformedRenderer(__instance))
                disableCache = true;
        }
    }

    // ===== 选择面板补丁 =====
    [HarmonyPatch(typeof(ColonistBarColonistDrawer), nameof(ColonistBarColonistDrawer.HandleClicks))]
    public static class Patch_ColonistBarColonistDrawer_HandleClicks
    {
        /// <summary>
        /// Returning true lets the vanilla click handling run. Returning false skips it. The only
        /// click taken over is a left-button press or release inside the portrait rect of a
        /// colonist who currently controls a merge, and only when the jump to the merged target
        /// succeeds.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Rect rect, Pawn colonist, ref bool reordering)
        {
            if (colonist == null || reordering || !Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return true;

            // Event.current can be null when this runs outside GUI event processing, so that case
            // falls through to vanilla.
            Event current = Event.current;
            bool isMergedController = manager.GetMergeTargetForController(colonist) != null;
            if (!isMergedController || current == null || current.button != 0 || !rect.Contains(current.mousePosition))
                return true;

            // Drags, repaints and other event types stay with the vanilla bar so its normal
            // behaviour is kept.
            if (current.type != EventType.MouseDown && current.type != EventType.MouseUp)
                return true;

            if (Ben10RenderUtility.TryJumpToMergedTarget(colonist, manager))
            {
                // Clearing reordering and using the event stop the bar from starting a drag or
                // passing the same click on to other handlers.
                reordering = false;
                current.Use();
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Appends the controllers of active merges to the getter's result so they are still reported
    /// among free colonists. The two patches that follow do the same for the caravan-inclusive
    /// lists.
    /// </summary>
    [HarmonyPatch(typeof(PawnsFinder), nameof(PawnsFinder.AllMaps_FreeColonists), MethodType.Getter)]
    public static class Patch_PawnsFinder_AllMaps_FreeColonists
    {
        [HarmonyPostfix]
        public static void Postfix(ref List<Pawn> __result)
        {
            if (Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                Ben10RenderUtility.AppendActiveMergeControllers(__result, manager);
        }
    }

    /// <summary>
    /// Same append, applied to the list that also covers caravans and travelling transporters.
    /// </summary>
    [HarmonyPatch(typeof(PawnsFinder), nameof(PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists), MethodType.Getter)]
    public static class Patch_PawnsFinder_AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists
    {
        [HarmonyPostfix]
        public static void Postfix(ref List<Pawn> __result)
        {
            if (Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                Ben10RenderUtility.AppendActiveMergeControllers(__result, manager);
        }
    }

    /// <summary>
    /// Same append for the variant of that list that leaves out lodgers.
    /// </summary>
    [HarmonyPatch(typeof(PawnsFinder), nameof(PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists_NoLodgers), MethodType.Getter)]
    public static class Patch_PawnsFinder_AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists_NoLodgers
    {
        [HarmonyPostfix]
        public static void Postfix(ref List<Pawn> __result)
        {
            if (Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                Ben10RenderUtility.AppendActiveMergeControllers(__result, manager);
        }
    }

    /// <summary>
    /// Only player-faction queries are extended, and only with controllers tied to the map that
    /// owns this MapPawns instance.
    /// </summary>
    [HarmonyPatch(typeof(MapPawns), nameof(MapPawns.FreeHumanlikesOfFaction))]
    public static class Patch_MapPawns_FreeHumanlikesOfFaction
    {
        [HarmonyPostfix]
        public static void Postfix(MapPawns __instance, Faction faction, ref List<Pawn> __result)
        {
            if (faction != Faction.OfPlayer || !Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            Map map = Ben10RenderUtility.MapPawnsMapRef(__instance);
            Ben10RenderUtility.AppendActiveMergeControllersForMap(__result, map, manager);
        }
    }

    /// <summary>
    /// Adds that map's active merge controllers to the count, so checks based on this number see
    /// them as present.
    /// </summary>
    [HarmonyPatch(typeof(MapPawns), nameof(MapPawns.FreeColonistsSpawnedOrInPlayerEjectablePodsCount), MethodType.Getter)]
    public static class Patch_MapPawns_FreeColonistsSpawnedOrInPlayerEjectablePodsCount
    {
        [HarmonyPostfix]
        public static void Postfix(MapPawns __instance, ref int __result)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            Map map = Ben10RenderUtility.MapPawnsMapRef(__instance);
            __result += Ben10RenderUtility.CountActiveMergeControllersForMap(map, manager);
        }
    }

    // ===== 工具：状态联动 =====
    [HarmonyPatch(typeof(CompPowerTrader), nameof(CompPowerTrader.PowerOn), MethodType.Getter)]
    public static class Patch_CompPowerTrader_PowerOn
    {
        /// <summary>
        /// Can only turn a false result into true, never the reverse. All of these must hold: the
        /// comp has a parent, the manager reports a power override for it, and the flick state
        /// wants it on. A building switched off by the player therefore stays off.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(CompPowerTrader __instance, ref bool __result)
        {
            if (!__result &&
                __instance?.parent != null &&
                Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) &&
                manager.ThingHasActiveMergePowerOverride(__instance.parent) &&
                FlickUtility.WantsToBeOn(__instance.parent))
                __result = true;
        }
    }

    // ===== 统计补丁 =====
    [HarmonyPatch(typeof(StatWorker), nameof(StatWorker.GetValueUnfinalized))]
    public static class Patch_StatWorker_GetValueUnfinalized
    {
        /// <summary>
        /// Pawns and buildings take separate paths. A transformed pawn gets its form's additive
        /// offset for this stat and returns at once, so it never reaches the building branch.
        /// Offsets close to zero are skipped.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(StatRequest req, StatDef ___stat, ref float __result)
        {
            if (!req.HasThing)
                return;

            if (req.Thing is Pawn pawn)
            {
                Hediff_TransformationState tf = TransformationUtility.GetActiveTransformation(pawn);
                if (tf?.ActiveForm == null)
                    return;

                float offset = tf.ActiveForm.GetStatOffset(___stat);
                if (!Mathf.Approximately(offset, 0f))
                    __result += offset;

                return;
            }

            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            // The work-table check comes first. There both work speed and research speed are
            // multiplied, each by 10 when settings are missing, so a work speed of 1.0 becomes
            // 10.0. A research bench only has its research speed multiplied.
            if (req.Thing is Building_WorkTable bench && manager.IsActiveMergedTarget(bench))
            {
                if (___stat == StatDefOf.WorkTableWorkSpeedFactor)
                    __result *= Ben10Mod.Settings?.UpgradeWorkbenchSpeedFactor ?? 10f;
                else if (___stat == StatDefOf.ResearchSpeedFactor)
                    __result *= Ben10Mod.Settings?.UpgradeResearchSpeedFactor ?? 10f;
            }
            else if (req.Thing is Building_ResearchBench researchBench && manager.IsActiveMergedTarget(researchBench))
            {
                if (___stat == StatDefOf.ResearchSpeedFactor)
                    __result *= Ben10Mod.Settings?.UpgradeResearchSpeedFactor ?? 10f;
            }
        }
    }

    // ===== 涂装 =====
    [HarmonyPatch(typeof(Thing), nameof(Thing.DrawColor), MethodType.Getter)]
    public static class Patch_Thing_DrawColor
    {
        /// <summary>
        /// The merge overlay takes precedence over the hijack tint when both apply. The primary
        /// color is blended toward the merge tint with weight 0.72, or toward the hijack tint with
        /// weight 0.22.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, ref Color __result)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            if (manager.ThingHasActiveMergeOverlay(__instance))
                __result = Ben10RenderUtility.BlendTowards(__result, Ben10RenderUtility.ActiveMergePrimaryTint, 0.72f);
            else if (manager.ThingHasHijackTint(__instance))
                __result = Ben10RenderUtility.BlendTowards(__result, Ben10RenderUtility.HijackPrimaryTint, 0.22f);
        }
    }

    /// <summary>
    /// Same precedence as the primary color, using the secondary tints with weights 0.58 and 0.18.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.DrawColorTwo), MethodType.Getter)]
    public static class Patch_Thing_DrawColorTwo
    {
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, ref Color __result)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            if (manager.ThingHasActiveMergeOverlay(__instance))
                __result = Ben10RenderUtility.BlendTowards(__result, Ben10RenderUtility.ActiveMergeSecondaryTint, 0.58f);
            else if (manager.ThingHasHijackTint(__instance))
                __result = Ben10RenderUtility.BlendTowards(__result, Ben10RenderUtility.HijackSecondaryTint, 0.18f);
        }
    }

    /// <summary>
    /// An empty status adds nothing. If the vanilla inspect string is empty the status stands
    /// alone, otherwise it is appended on a new line.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.GetInspectString))]
    public static class Patch_Thing_GetInspectString
    {
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, ref string __result)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                return;

            string status = manager.GetStatusLabel(__instance);
            if (status.NullOrEmpty())
                return;

            __result = __result.NullOrEmpty() ? status : __result + "\n" + status;
        }
    }

    [HarmonyPatch(typeof(Building), nameof(Building.GetGizmos))]
    public static class Patch_Building_GetGizmos
    {
        /// <summary>
        /// This postfix returns a new sequence. It yields every vanilla gizmo first so none are
        /// lost, then adds the detach command only for buildings that are the target of an active
        /// merge.
        /// </summary>
        [HarmonyPostfix]
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Building __instance)
        {
            foreach (Gizmo gizmo in __result)
                yield return gizmo;

            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) ||
                !manager.IsActiveMergedTarget(__instance))
                yield break;

            yield return new Command_Action
            {
                defaultLabel = "Detach Upgrade",
                defaultDesc = "End Upgrade's technology merge and return the controller to the map.",
                icon = TexCommand.ClearPrioritizedWork,
                action = delegate
                {
                    // The controller is looked up when the button is clicked, not when the gizmo
                    // is built, so it matches the merge state at that moment.
                    manager.EndActiveMerge(manager.GetControllerForTarget(__instance), true, null);
                }
            };
        }
    }

    // ===== 武器倍率 =====
    [HarmonyPatch(typeof(Building_TurretGun), "BeginBurst")]
    public static class Patch_Building_TurretGun_BeginBurst
    {
        /// <summary>
        /// Harmony field reference to the turret's private warmup counter, allowing it to be read
        /// and written in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Building_TurretGun, int> BurstWarmupTicksLeftRef =
            AccessTools.FieldRefAccess<Building_TurretGun, int>("burstWarmupTicksLeft");

        /// <summary>
        /// Runs after BeginBurst has set the warmup and shortens it by the configured factor, 0.1
        /// by default, with a floor of one tick. For example, 120 ticks becomes 12, and 4 ticks
        /// gives 0.4, which rounds to 0 and is raised to 1.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Building_TurretGun __instance)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) ||
                !manager.IsActiveMergedTarget(__instance))
                return;

            int current = BurstWarmupTicksLeftRef(__instance);
            BurstWarmupTicksLeftRef(__instance) =
                Mathf.Max(1, Mathf.RoundToInt(current * (Ben10Mod.Settings?.UpgradeTurretWarmupFactor ?? 0.1f)));
        }
    }

    [HarmonyPatch(typeof(Building_TurretGun), nameof(Building_TurretGun.BurstCooldownTime))]
    public static class Patch_Building_TurretGun_BurstCooldownTime
    {
        /// <summary>
        /// Scales the cooldown between bursts of a merged turret by the factor, 0.1 by default, so
        /// 4.8 becomes 0.48.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Building_TurretGun __instance, ref float __result)
        {
            if (Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) &&
                manager.IsActiveMergedTarget(__instance))
                __result *= Ben10Mod.Settings?.UpgradeTurretCooldownFactor ?? 0.1f;
        }
    }

    [HarmonyPatch(typeof(Verb), nameof(Verb.ShotsPerBurst), MethodType.Getter)]
    public static class Patch_Verb_ShotsPerBurst
    {
        /// <summary>
        /// Applies only to verbs whose caster is a merged turret. With the default factor 2, a
        /// 3-shot burst becomes 6. The floor of 1 keeps at least one shot when a small factor
        /// rounds down, for example 3 × 0.1 rounds to 0 and becomes 1.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Verb __instance, ref int __result)
        {
            if (__instance.Caster is Building_TurretGun gun &&
                Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) &&
                manager.IsActiveMergedTarget(gun))
                __result = Mathf.Max(1, Mathf.RoundToInt(__result * (Ben10Mod.Settings?.UpgradeTurretBurstFactor ?? 2f)));
        }
    }

    // ===== EMP 触发合体解除 =====
    [HarmonyPatch(typeof(Thing), nameof(Thing.TakeDamage))]
    public static class Patch_Thing_TakeDamage
    {
        /// <summary>
        /// Runs after damage has been applied to any Thing. Only EMP damage is passed on, and the
        /// manager receives every EMP-hit thing together with a message naming it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Thing __instance, DamageInfo dinfo)
        {
            if (dinfo.Def != Ben10DefOf.EMP)
                return;

            if (Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager))
                manager.RequestMergeBreak(__instance, __instance.LabelCap + " was disrupted by EMP.");
        }
    }

    // ===== 战斗模式同步保险 =====
    [HarmonyPatch(typeof(Pawn_DraftController), nameof(Pawn_DraftController.Drafted), MethodType.Setter)]
    public static class Patch_Pawn_DraftController_set_Drafted
    {
        /// <summary>
        /// Re-syncs the stored draft state after every Drafted assignment on a spawned pawn, so the
        /// stored copy follows the live controller. Unspawned pawns are skipped.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn_DraftController __instance)
        {
            Pawn pawn = Ben10RenderUtility.DraftControllerPawnRef(__instance);
            if (pawn?.Spawned != true)
                return;

            TransformationUtility.SyncStoredDraftState(pawn);
        }
    }

    [HarmonyPatch(typeof(Pawn_DraftController), nameof(Pawn_DraftController.FireAtWill), MethodType.Setter)]
    public static class Patch_Pawn_DraftController_set_FireAtWill
    {
        /// <summary>
        /// Same sync, triggered by the fire-at-will setter.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pawn_DraftController __instance)
        {
            Pawn pawn = Ben10RenderUtility.DraftControllerPawnRef(__instance);
            if (pawn?.Spawned != true)
                return;

            TransformationUtility.SyncStoredDraftState(pawn);
        }
    }

    // ===== 结局保护 =====
    [HarmonyPatch(typeof(GameEnder), nameof(GameEnder.CheckOrUpdateGameOver))]
    public static class Patch_GameEnder_CheckOrUpdateGameOver
    {
        /// <summary>
        /// Harmony field references to the GameEnder's private ending flag and countdown.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameEnder, bool> GameEndingRef =
            AccessTools.FieldRefAccess<GameEnder, bool>("gameEnding");
        private static readonly AccessTools.FieldRef<GameEnder, int> TicksToGameOverRef =
            AccessTools.FieldRefAccess<GameEnder, int>("ticksToGameOver");

        /// <summary>
        /// While any merge controller is active, the pending ending flag and countdown are cleared
        /// and the vanilla check is skipped. Once no merge is active, the vanilla check runs again
        /// and decides from scratch.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(GameEnder __instance)
        {
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent manager) ||
                !Ben10RenderUtility.HasAnyActiveMergeController(manager))
                return true;

            GameEndingRef(__instance) = false;
            TicksToGameOverRef(__instance) = 0;
            return false;
        }
    }

    // ===== Ghost Phase =====
    [HarmonyPatch(typeof(Building_Trap), nameof(Building_Trap.Spring))]
    public static class Patch_Building_Trap_Spring_GhostPhase
    {
        /// <summary>
        /// Returning false skips Spring, so a trap never fires for a ghost-phased pawn. Everyone
        /// else triggers it as usual.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Pawn p)
        {
            return !GhostPhaseUtility.IsGhostPhaseActive(p);
        }
    }

    [HarmonyPatch(typeof(Pawn_PathFollower), nameof(Pawn_PathFollower.CostToMoveIntoCell), new System.Type[] { typeof(IntVec3) })]
    public static class Patch_Pawn_PathFollower_CostToMoveIntoCell_GhostPhase
    {
        // Ghost phase or XLR8 replaces the cell cost with the pawn's plain diagonal or cardinal
        // move ticks, leaving out every other cost vanilla would add for the cell. Out-of-bounds
        // cells and pawns without a map fall back to vanilla. The private pawn field is read by
        // reflection on each call.
        [HarmonyPrefix]
        public static bool Prefix(Pawn_PathFollower __instance, IntVec3 c, ref float __result)
        {
            Pawn pawn = AccessTools.Field(typeof(Pawn_PathFollower), "pawn").GetValue(__instance) as Pawn;
            bool shouldIgnore = GhostPhaseUtility.IsGhostPhaseActive(pawn) ||
                                Ben10AbilityUtility.IsXlr8Active(pawn);
            if (!shouldIgnore || pawn?.Map == null)
                return true;

            if (!c.InBounds(pawn.Map))
                return true;

            __result = c.AdjacentToDiagonal(pawn.Position) ? pawn.TicksPerMoveDiagonal : pawn.TicksPerMoveCardinal;
            return false;
        }
    }

    /// <summary>
    /// The type array pins the exact CreateRequest overload. For ghost-phased pawns, the given
    /// tuning, or the default one when none is passed, is copied with the wall, natural-wall, door,
    /// danger, water, lord-walk-grid and blueprint costs set to zero, and then written back through
    /// the ref parameter.
    /// </summary>
    [HarmonyPatch(typeof(PathFinder), nameof(PathFinder.CreateRequest), new System.Type[] { typeof(IntVec3), typeof(LocalTargetInfo), typeof(IntVec3?), typeof(TraverseParms), typeof(PathFinderCostTuning?), typeof(PathEndMode), typeof(Pawn), typeof(PathRequest.IPathGridCustomizer) })]
    public static class Patch_PathFinder_CreateRequest_GhostPhase
    {
        [HarmonyPrefix]
        public static void Prefix(ref TraverseParms traverseParms, ref PathFinderCostTuning? mtuning)
        {
            if (!GhostPhaseUtility.IsGhostPhaseActive(traverseParms.pawn))
                return;

            PathFinderCostTuning tuning = mtuning ?? PathFinderCostTuning.DefaultTuning;
            tuning.costBlockedWallBase = 0;
            tuning.costBlockedWallExtraForNaturalWalls = 0;
            tuning.costBlockedDoor = 0;
            tuning.costDanger = 0;
            tuning.costWater = 0;
            tuning.costOffLordWalkGrid = 0;
            tuning.costBlueprintFrame = 0;
            mtuning = tuning;
        }
    }

    [HarmonyPatch(typeof(PathFinderMapData), nameof(PathFinderMapData.ParameterizeGridJob))]
    public static class Patch_PathFinderMapData_ParameterizeGridJob_GhostPhase
    {
        /// <summary>
        /// For ghost-phased pawns on a map with a flying path grid, the job reads that grid's raw
        /// data in place of the one it was built with. Any exception during the swap leaves the job
        /// unchanged.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PathRequest request, ref PathGridJob job)
        {
            try
            {
                if (!GhostPhaseUtility.IsGhostPhaseActive(request.pawn) || request.pawn?.Map?.pathing?.Flying?.pathGrid == null)
                    return;

                job.pathGridDirect = request.pawn.Map.pathing.Flying.pathGrid.Grid_Unsafe.AsReadOnly();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(PathGrid), nameof(PathGrid.CalculatedCostAt), new System.Type[] { typeof(IntVec3), typeof(bool), typeof(IntVec3), typeof(int?) })]
    public static class Patch_PathGrid_CalculatedCostAt_GhostPhase
    {
        // Caches the Flying grid def. A failed lookup stores null, so the lookup is tried again on
        // later calls.
        private static PathGridDef cachedFlyingDef;
        private static PathGridDef FlyingDef => cachedFlyingDef ?? (cachedFlyingDef = DefDatabase<PathGridDef>.GetNamedSilentFail("Flying"));

        // Sets the cost of every cell on the Flying grid to zero, whichever pawn asks. The grid is
        // matched by the cached def or, as a second check, by its defName.
        [HarmonyPostfix]
        public static void Postfix(PathGrid __instance, ref int __result)
        {
            if (__instance.def == null ||
                (__instance.def != FlyingDef && __instance.def.defName != "Flying"))
                return;

            __result = 0;
        }
    }

    [HarmonyPatch(typeof(Map), nameof(Map.FinalizeInit))]
    public static class Patch_Map_FinalizeInit_GhostPhase
    {
        /// <summary>
        /// Recalculates the flying grid's stored costs after map setup so they are computed through
        /// the patched CalculatedCostAt.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Map __instance)
        {
            if (__instance == null) return;
            __instance.pathing?.Flying?.pathGrid?.RecalculateAllPerceivedPathCosts();
        }
    }

    [HarmonyPatch(typeof(Thing), nameof(Thing.BlocksPawn))]
    public static class Patch_Thing_BlocksPawn_GhostPhase
    {
        /// <summary>
        /// Nothing blocks a ghost-phased pawn. Other pawns get the vanilla answer.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Pawn p, ref bool __result)
        {
            if (!GhostPhaseUtility.IsGhostPhaseActive(p))
                return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Reachability), nameof(Reachability.CanReach), new System.Type[] { typeof(IntVec3), typeof(LocalTargetInfo), typeof(PathEndMode), typeof(TraverseParms) })]
    public static class Patch_Reachability_CanReach_GhostPhase
    {
        // For a ghost-phased pawn on a map, any valid destination whose cell is in bounds, reached
        // from an in-bounds start, counts as reachable. Any other case goes to the vanilla check.
        [HarmonyPrefix]
        public static bool Prefix(IntVec3 start, LocalTargetInfo dest, TraverseParms traverseParams, ref bool __result)
        {
            if (!GhostPhaseUtility.IsGhostPhaseActive(traverseParams.pawn) || traverseParams.pawn?.Map == null)
                return true;

            if (!dest.IsValid ||
                !start.InBounds(traverseParams.pawn.Map) ||
                !dest.Cell.InBounds(traverseParams.pawn.Map))
                return true;

            __result = true;
            return false;
        }
    }

    // ===== 欧米茄面板 =====
    public class HediffCompProperties_TransformDevice : HediffCompProperties
    {
        /// <summary>
        /// Setting compClass makes hediff defs that use these properties create
        /// HediffComp_TransformDevice.
        /// </summary>
        public HediffCompProperties_TransformDevice()
        {
            compClass = typeof(HediffComp_TransformDevice);
        }
    }

    public class HediffComp_TransformDevice : HediffComp
    {
        /// <summary>
        /// Starts from the base description. A transformed pawn gets the remaining duration, shown
        /// as the infinite label or a tick period, and returns early, so the cooldown line is never
        /// shown while transformed. Otherwise the cooldown remaining is added when on cooldown.
        /// </summary>
        private string BuildSelectorDescription(bool isTransformed, bool isOnCooldown, Hediff_TransformationState transformation)
        {
            string description = "Belritec_Ben10_OpenOmnitrixDesc".Translate().ToString();
            if (isTransformed && transformation != null)
            {
                string remaining = transformation.IsDurationInfinite
                    ? "Belritec_Ben10_Infinite".Translate().ToString()
                    : GenDate.ToStringTicksToPeriod(transformation.TicksRemaining);
                description += "\n\n" + "Belritec_Ben10_SelectorDurationRemaining".Translate(remaining);
                return description;
            }

            if (isOnCooldown)
                description += "\n\n" + "Belritec_Ben10_SelectorCooldownRemaining".Translate(
                    Ben10TuningUtility.FormatCooldownLabel(TransformationUtility.GetCooldownTicksRemaining(Pawn)));

            return description;
        }

        private void OpenSelectorDialog()
        {
            Find.WindowStack.Add(new Dialog_OmnitrixSelector(Pawn));
        }

        /// <summary>
        /// Gizmos are offered only to living, player-controlled colonists. The selector button
        /// always comes first and its icon reflects the cooldown state. A Diamondhead form adds the
        /// wall command, and an Alien X form adds that form's gizmos. The transformation is only
        /// looked up when the pawn is transformed.
        /// </summary>
        public override IEnumerable<Gizmo> CompGetGizmos()
        {
            if (Pawn == null || Pawn.Dead || !Pawn.IsColonistPlayerControlled)
                yield break;

            bool isTransformed = TransformationUtility.IsTransformed(Pawn);
            bool isOnCooldown = TransformationUtility.IsOnCooldown(Pawn);
            Hediff_TransformationState transformation = isTransformed
                ? TransformationUtility.GetActiveTransformation(Pawn)
                : null;

            yield return new Command_Action
            {
                defaultLabel = "Belritec_Ben10_OpenOmnitrix".Translate(),
                defaultDesc = BuildSelectorDescription(isTransformed, isOnCooldown, transformation),
                icon = OmnitrixSelectorTextures.GetOmnitrixCommandIcon(isOnCooldown),
                action = OpenSelectorDialog
            };

            FormDef formDef = transformation?.ActiveForm;
            if (isTransformed && formDef == Ben10DefOf.Belritec_Form_Diamondhead)
            {
                yield return DiamondheadWallUtility.CreateWallCommand(Pawn, transformation);
            }

            if (isTransformed && transformation?.ActiveForm?.IsAlienXForm == true)
                foreach (Gizmo gizmo in AlienXUtility.GetAlienXGizmos(Pawn, transformation))
                    yield return gizmo;
        }
    }
}
