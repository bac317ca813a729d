/*
 * Gives the Alien X form its powers: commands to erase or revive pawns and corpses, a per-map time
 * stop and a create mode. The on/off flags live on each pawn's transformation state, while the
 * static utility keeps caches of frozen map IDs and create-mode user IDs. EnsureRuntimeState
 * rebuilds those caches from every living pawn after MarkRuntimeStateDirty clears them. Harmony
 * patches consult this state to skip ticks on frozen maps, block damage and killing of active
 * Alien X pawns, and unlock player-buildable defs while create mode is on the current map. Create
 * mode also switches on debug god mode and restores the earlier value when the last user stops.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    internal static class AlienXUtility
    {
        /// <summary>
        /// Exposed unchanged through FixedCooldownTicks.
        /// </summary>
        private const int AlienXCooldownTicks = 60000;
        private const string QuestionMarkTexturePath = "Things/Silhouettes/AlienXQuestion";

        /// <summary>
        /// Holds the uniqueIDs of maps where at least one Alien X pawn has time stop on; the tick
        /// prefix reads it for every ticking thing.
        /// </summary>
        private static readonly HashSet<int> TimeStoppedMapIds = new HashSet<int>();
        /// <summary>
        /// Holds the thingIDNumbers of create-mode pawns; its count decides when god mode is saved
        /// and restored.
        /// </summary>
        private static readonly HashSet<int> CreateModeUsers = new HashSet<int>();

        /// <summary>
        /// While false, the next EnsureRuntimeState call rebuilds both sets from the pawns'
        /// transformation state.
        /// </summary>
        private static bool runtimeStateInitialized;
        /// <summary>
        /// Stores the god mode value from before the first create-mode user; null means nothing is
        /// saved.
        /// </summary>
        private static bool? previousGodModeState;

        public static Texture2D CommandIcon => ContentFinder<Texture2D>.Get(QuestionMarkTexturePath);

        public static int FixedCooldownTicks => AlienXCooldownTicks;

        /// <summary>
        /// If the settings are null, Alien X counts as disabled.
        /// </summary>
        public static bool IsEnabled => Ben10Mod.Settings?.enableAlienX ?? false;

        public static bool IsAlienXActive(Pawn pawn)
        {
            return TransformationUtility.GetActiveTransformation(pawn)?.ActiveForm?.IsAlienXForm == true;
        }

        /// <summary>
        /// A null form is never available, and non-Alien X forms are always available; Alien X
        /// forms depend on the setting.
        /// </summary>
        public static bool IsAvailable(FormDef form)
        {
            return form != null && (!form.IsAlienXForm || IsEnabled);
        }

        public static bool IsCreateModeActiveOnCurrentMap()
        {
            // Decided by scanning the live pawns on the map, not by the CreateModeUsers set.
            return IsCreateModeActive(Find.CurrentMap);
        }

        /// <summary>
        /// Clears the caches and discards the saved god mode value without writing it back, so
        /// DebugSettings.godMode keeps its current value.
        /// </summary>
        public static void MarkRuntimeStateDirty()
        {
            runtimeStateInitialized = false;
            TimeStoppedMapIds.Clear();
            CreateModeUsers.Clear();
            previousGodModeState = null;
        }

        /// <summary>
        /// Only adds entries and never removes them; removal goes through SetTimeStopActive and
        /// SetCreateModeActive.
        /// </summary>
        public static void RefreshActiveTransformationState(Pawn pawn, Hediff_TransformationState transformation)
        {
            if (pawn?.MapHeld == null || transformation?.ActiveForm?.IsAlienXForm != true)
            {
                return;
            }

            EnsureRuntimeState();

            if (transformation.TimeStopActive)
            {
                TimeStoppedMapIds.Add(pawn.MapHeld.uniqueID);
            }

            if (transformation.CreateModeActive)
            {
                RegisterCreateModeUser(pawn);
            }
        }

        /// <summary>
        /// Both toggles run silently; SetTimeStopActive does nothing when the pawn has no map, so
        /// the time stop flag stays set in that case.
        /// </summary>
        public static void CleanupBeforeRevert(Pawn pawn, Hediff_TransformationState transformation)
        {
            if (transformation?.ActiveForm?.IsAlienXForm != true)
            {
                return;
            }

            SetTimeStopActive(pawn, transformation, false, true);
            SetCreateModeActive(pawn, transformation, false, true);
        }

        /// <summary>
        /// Returns true only for a spawned thing on a cached frozen map that is not an active Alien
        /// X pawn, which keeps the time stopper and other Alien X pawns moving.
        /// </summary>
        public static bool ShouldSkipTick(Thing thing)
        {
            if (thing?.MapHeld == null || !thing.Spawned)
            {
                return false;
            }

            EnsureRuntimeState();

            if (!TimeStoppedMapIds.Contains(thing.MapHeld.uniqueID))
            {
                return false;
            }

            if (thing is Pawn pawn && IsAlienXActive(pawn))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds six commands, which share one disable rule; the label and isActive of the toggles
        /// read the transformation captured in these closures.
        /// </summary>
        public static IEnumerable<Gizmo> GetAlienXGizmos(Pawn pawn, Hediff_TransformationState transformation)
        {
            var godMode = new Command_Action
            {
                defaultLabel = "God Mode",
                defaultDesc = "Instantly clears the current map of living colonists and corpses.",
                icon = CommandIcon,
                action = delegate
                {
                    BeginEraseTarget(pawn);
                },
            };
            // Any aggressive mental state also counts as a mental state, so the ternary is needed
            // to give it its own reason.
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                godMode.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return godMode;

            var nuke = new Command_Action
            {
                defaultLabel = "Nuke",
                defaultDesc = "Immediately erases every living pawn and corpse on the current map.",
                icon = CommandIcon,
                action = delegate
                {
                    EraseAll(pawn);
                },
            };
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                nuke.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return nuke;

            var resurrect = new Command_Action
            {
                defaultLabel = "Ressurrect",
                defaultDesc = "Revive a shroud on the ground to fully awaken it.",
                icon = CommandIcon,
                action = delegate
                {
                    BeginReviveTarget(pawn);
                },
            };
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                resurrect.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return resurrect;

            var resurrectAll = new Command_Action
            {
                defaultLabel = "Ressurrect All",
                defaultDesc = "Immediately resurrects every resurrectable corpse on the current map.",
                icon = CommandIcon,
                action = delegate
                {
                    ReviveAll(pawn);
                },
            };
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                resurrectAll.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return resurrectAll;

            // The label text is fixed when the gizmos are built, while isActive reads the flag
            // live.
            var timeStop = new Command_Toggle
            {
                defaultLabel = string.Concat("Time ", transformation.TimeStopActive ? "On" : "Off"),
                defaultDesc = "Toggle a full map-wide time stop. Alien X abilities still work while it is active.",
                icon = CommandIcon,
                isActive = () => transformation.TimeStopActive,
                toggleAction = delegate
                {
                    SetTimeStopActive(pawn, transformation, !transformation.TimeStopActive);
                },
            };
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                timeStop.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return timeStop;

            var create = new Command_Toggle
            {
                defaultLabel = string.Concat("Create Mode ", transformation.CreateModeActive ? "On" : "Off"),
                defaultDesc = "Toggle instant place-and-forget builds for anything Architect can normally place.",
                icon = CommandIcon,
                isActive = () => transformation.CreateModeActive,
                toggleAction = delegate
                {
                    SetCreateModeActive(pawn, transformation, !transformation.CreateModeActive);
                },
            };
            if (pawn.Drafted || pawn.InMentalState || pawn.Downed || pawn.InAggroMentalState)
            {
                create.Disable(pawn.InAggroMentalState ? "Calm down first" : "Cannot act right now");
            }
            yield return create;
        }

        /// <summary>
        /// The validator filters clicks while targeting, and ExecuteEraseTarget checks again before
        /// acting.
        /// </summary>
        private static void BeginEraseTarget(Pawn pawn)
        {
            if (pawn?.MapHeld == null)
            {
                return;
            }

            Find.Targeter.BeginTargeting(new TargetingParameters
            {
                canTargetPawns = true,
                canTargetItems = true,
                canTargetBuildings = false,
                canTargetLocations = false,
                canTargetSelf = false,
                validator = target => IsValidEraseTarget(pawn, target.Thing),
            }, delegate(LocalTargetInfo target)
            {
                ExecuteEraseTarget(pawn, target.Thing);
            }, null, null, null, true);
        }

        /// <summary>
        /// A living pawn is killed, the corpse of a dead pawn vanishes, and a corpse target
        /// vanishes; an active Alien X target survives because the Kill prefix blocks it.
        /// </summary>
        private static void ExecuteEraseTarget(Pawn pawn, Thing target)
        {
            if (!IsValidEraseTarget(pawn, target))
            {
                return;
            }

            if (target is Pawn targetPawn)
            {
                if (!targetPawn.Dead)
                {
                    targetPawn.Kill(null, null);
                }
                else if (targetPawn.Corpse != null && !targetPawn.Corpse.Destroyed)
                {
                    targetPawn.Corpse.Destroy(DestroyMode.Vanish);
                }

                return;
            }

            if (target is Corpse corpse && !corpse.Destroyed)
            {
                corpse.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// Both lists are built before anything changes, so corpses created by the kills below are
        /// neither erased nor counted.
        /// </summary>
        private static void EraseAll(Pawn pawn)
        {
            if (pawn?.MapHeld == null)
            {
                return;
            }

            var map = pawn.MapHeld;
            var corpses = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).OfType<Corpse>().Where(delegate(Corpse corpse)
            {
                return corpse != null && !corpse.Destroyed;
            }).ToList();

            var livingPawns = map.mapPawns.AllPawnsSpawned.Where(delegate(Pawn targetPawn)
            {
                // The caster is excluded; downed pawns count as living and are killed.
                return targetPawn != null && targetPawn != pawn && !targetPawn.Dead;
            }).ToList();

            for (var i = 0; i < corpses.Count; i++)
            {
                // Skips a corpse that was already destroyed by the time its turn comes.
                if (!corpses[i].Destroyed)
                {
                    corpses[i].Destroy(DestroyMode.Vanish);
                }
            }

            for (var i = 0; i < livingPawns.Count; i++)
            {
                livingPawns[i].Kill(null, null);
            }

            // The counts are list sizes, e.g. 5 pawns and 3 corpses gives "5 living pawns and 3
            // corpses", even when a Kill call is blocked.
            Messages.Message($"Alien X erased {livingPawns.Count} living pawns and {corpses.Count} corpses on {map.Parent.Label}.", pawn, MessageTypeDefOf.PositiveEvent, false);
        }

        /// <summary>
        /// Locations are allowed so that clicking a cell resolves a corpse lying on it.
        /// </summary>
        private static void BeginReviveTarget(Pawn pawn)
        {
            if (pawn?.MapHeld == null)
            {
                return;
            }

            Find.Targeter.BeginTargeting(new TargetingParameters
            {
                canTargetPawns = true,
                canTargetItems = true,
                canTargetBuildings = false,
                canTargetLocations = true,
                canTargetSelf = false,
                validator = target => GetResurrectionCorpse(pawn, target) != null,
            }, delegate(LocalTargetInfo target)
            {
                // ResurrectCorpse returns false on a null corpse, because GetResurrectionCorpse
                // turns null into null.
                ResurrectCorpse(GetResurrectionCorpse(pawn, target));
            }, null, null, null, true);
        }

        /// <summary>
        /// Filters to resurrectable corpses first and counts only calls where TryResurrect
        /// succeeded; zero successes give the neutral message.
        /// </summary>
        private static void ReviveAll(Pawn pawn)
        {
            if (pawn?.MapHeld == null)
            {
                return;
            }

            var corpses = pawn.MapHeld.listerThings.ThingsInGroup(ThingRequestGroup.Corpse)
                .OfType<Corpse>()
                .Where(delegate(Corpse corpse)
                {
                    return GetResurrectionCorpse(corpse) != null;
                })
                .ToList();

            var resurrected = 0;
            for (var i = 0; i < corpses.Count; i++)
            {
                if (ResurrectCorpse(corpses[i]))
                {
                    resurrected++;
                }
            }

            Messages.Message(
                resurrected > 0
                    ? $"Alien X resurrected {resurrected} corpses on {pawn.MapHeld.Parent.Label}."
                    : "Alien X found no corpses that could be resurrected.",
                pawn,
                resurrected > 0 ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.NeutralEvent,
                false);
        }

        /// <summary>
        /// Does nothing if the flag already matches. Otherwise RefreshTimeStopForMap recomputes the
        /// map's entry from all spawned pawns, so the map stays frozen while another Alien X still
        /// holds time stop.
        /// </summary>
        private static void SetTimeStopActive(Pawn pawn, Hediff_TransformationState transformation, bool active, bool suppressMessage = false)
        {
            if (pawn?.MapHeld == null || transformation?.ActiveForm?.IsAlienXForm != true || transformation.TimeStopActive == active)
            {
                return;
            }

            EnsureRuntimeState();
            transformation.TimeStopActive = active;
            RefreshTimeStopForMap(pawn.MapHeld);

            if (!suppressMessage)
            {
                Messages.Message(
                    active ? "Alien X stopped time on the current map." : "Alien X released time on the current map.",
                    pawn,
                    active ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.NeutralEvent,
                    false);
            }
        }

        /// <summary>
        /// Unlike time stop, this needs no map, so a pawn off any map can still turn create mode on
        /// or off.
        /// </summary>
        private static void SetCreateModeActive(Pawn pawn, Hediff_TransformationState transformation, bool active, bool suppressMessage = false)
        {
            if (pawn == null || transformation?.ActiveForm?.IsAlienXForm != true || transformation.CreateModeActive == active)
            {
                return;
            }

            EnsureRuntimeState();
            transformation.CreateModeActive = active;

            if (active)
            {
                RegisterCreateModeUser(pawn);
            }
            else
            {
                UnregisterCreateModeUser(pawn);
            }

            if (!suppressMessage)
            {
                Messages.Message(
                    active ? "Alien X create mode is active. Open Architect to place anything instantly." : "Alien X create mode is off. Architect has returned to normal.",
                    pawn,
                    active ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.NeutralEvent,
                    false);
            }
        }

        /// <summary>
        /// Targets must share the caster's map. Any pawn other than the caster qualifies, dead or
        /// alive; among items, only corpses with an inner pawn pass.
        /// </summary>
        private static bool IsValidEraseTarget(Pawn pawn, Thing thing)
        {
            if (pawn?.MapHeld == null || thing == null || thing.MapHeld != pawn.MapHeld)
            {
                return false;
            }

            if (thing is Pawn targetPawn)
            {
                return targetPawn != pawn;
            }

            return thing is Corpse corpse && corpse.InnerPawn != null;
        }

        /// <summary>
        /// A dead pawn is redirected to its corpse; a corpse qualifies only if it is not destroyed
        /// and its inner pawn is dead and not discarded.
        /// </summary>
        private static Corpse GetResurrectionCorpse(Thing thing)
        {
            if (thing is Pawn pawn && pawn.Dead && pawn.Corpse != null)
            {
                return GetResurrectionCorpse(pawn.Corpse);
            }

            if (thing is not Corpse corpse || corpse.Destroyed)
            {
                return null;
            }

            var innerPawn = corpse.InnerPawn;
            if (innerPawn == null || !innerPawn.Dead || innerPawn.Discarded)
            {
                return null;
            }

            return corpse;
        }

        /// <summary>
        /// Tries the clicked thing first, then returns the first qualifying thing in the cell's
        /// thing list order, or null if none qualifies.
        /// </summary>
        private static Corpse GetResurrectionCorpse(Pawn pawn, LocalTargetInfo target)
        {
            if (pawn?.MapHeld == null || !target.IsValid)
            {
                return null;
            }

            var directCorpse = GetResurrectionCorpse(target.Thing);
            if (directCorpse != null)
            {
                return directCorpse;
            }

            if (!target.Cell.IsValid || !target.Cell.InBounds(pawn.MapHeld))
            {
                return null;
            }

            var things = target.Cell.GetThingList(pawn.MapHeld);
            for (var i = 0; i < things.Count; i++)
            {
                var candidate = GetResurrectionCorpse(things[i]);
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Same resolution as the LocalTargetInfo overload, for a TargetInfo.
        /// </summary>
        private static Corpse GetResurrectionCorpse(Pawn pawn, TargetInfo target)
        {
            if (pawn?.MapHeld == null || !target.IsValid)
            {
                return null;
            }

            var directCorpse = GetResurrectionCorpse(target.Thing);
            if (directCorpse != null)
            {
                return directCorpse;
            }

            if (!target.Cell.IsValid || !target.Cell.InBounds(pawn.MapHeld))
            {
                return null;
            }

            var things = target.Cell.GetThingList(pawn.MapHeld);
            for (var i = 0; i < things.Count; i++)
            {
                var candidate = GetResurrectionCorpse(things[i]);
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Re-resolves the corpse so a state change since selection is caught before TryResurrect,
        /// whose result is returned.
        /// </summary>
        private static bool ResurrectCorpse(Corpse corpse)
        {
            var resolvedCorpse = GetResurrectionCorpse(corpse);
            var innerPawn = resolvedCorpse?.InnerPawn;
            if (innerPawn == null)
            {
                return false;
            }

            return ResurrectionUtility.TryResurrect(innerPawn, new ResurrectionParams());
        }

        /// <summary>
        /// Runs once per dirty cycle and scans living pawns on maps, in the world and in temporary
        /// holders, so caches match saved transformation flags after a load.
        /// </summary>
        private static void EnsureRuntimeState()
        {
            if (runtimeStateInitialized)
            {
                return;
            }

            // The flag is set before the game check, so with no game loaded the caches stay empty
            // until the next MarkRuntimeStateDirty.
            runtimeStateInitialized = true;
            TimeStoppedMapIds.Clear();
            CreateModeUsers.Clear();
            previousGodModeState = null;

            if (Current.Game == null)
            {
                return;
            }

            foreach (var pawn in PawnsFinder.AllMapsWorldAndTemporary_Alive)
            {
                var transformation = TransformationUtility.GetActiveTransformation(pawn);
                if (transformation?.ActiveForm?.IsAlienXForm != true)
                {
                    continue;
                }

                if (transformation.TimeStopActive && pawn.MapHeld != null)
                {
                    TimeStoppedMapIds.Add(pawn.MapHeld.uniqueID);
                }

                if (transformation.CreateModeActive)
                {
                    // Registering here saves whatever god mode value is current at rebuild time as
                    // the one to restore.
                    RegisterCreateModeUser(pawn);
                }
            }
        }

        private static void RefreshTimeStopForMap(Map map)
        {
            if (map == null)
            {
                return;
            }

            // Removing first and re-adding on the first match means one remaining time stopper
            // keeps the map frozen, and none unfreezes it.
            TimeStoppedMapIds.Remove(map.uniqueID);
            foreach (var pawn in map.mapPawns.AllPawnsSpawned)
            {
                var transformation = TransformationUtility.GetActiveTransformation(pawn);
                if (transformation?.ActiveForm?.IsAlienXForm != true || !transformation.TimeStopActive)
                {
                    continue;
                }

                TimeStoppedMapIds.Add(map.uniqueID);
                break;
            }
        }

        private static bool IsCreateModeActive(Map map)
        {
            if (map == null)
            {
                return false;
            }

            EnsureRuntimeState();
            foreach (var pawn in map.mapPawns.AllPawnsSpawned)
            {
                var transformation = TransformationUtility.GetActiveTransformation(pawn);
                if (transformation?.ActiveForm?.IsAlienXForm == true && transformation.CreateModeActive)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first registration saves the prior god mode value; adding the same pawn again does
        /// not change the set.
        /// </summary>
        private static void RegisterCreateModeUser(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            if (CreateModeUsers.Count == 0)
            {
                previousGodModeState = DebugSettings.godMode;
            }

            CreateModeUsers.Add(pawn.thingIDNumber);
            DebugSettings.godMode = true;
        }

        /// <summary>
        /// e.g. godMode false, A registers and saves false, B registers, A leaves and godMode stays
        /// true, B leaves and godMode goes back to false.
        /// </summary>
        private static void UnregisterCreateModeUser(Pawn pawn)
        {
            if (pawn != null)
            {
                CreateModeUsers.Remove(pawn.thingIDNumber);
            }

            if (CreateModeUsers.Count > 0)
            {
                DebugSettings.godMode = true;
                return;
            }

            if (previousGodModeState.HasValue)
            {
                DebugSettings.godMode = previousGodModeState.Value;
                previousGodModeState = null;
            }
        }
    }

    /// <summary>
    /// Thing.DoTick is looked up by name and left unpatched if it is not found.
    /// </summary>
    internal static class AlienXTimeStopPatcher
    {
        public static void Patch(Harmony harmony)
        {
            var doTickMethod = AccessTools.Method(typeof(Thing), "DoTick");
            if (doTickMethod != null)
            {
                harmony.Patch(doTickMethod, prefix: new HarmonyMethod(typeof(AlienXTimeStopPatcher), nameof(SkipFrozenThingTick)));
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original DoTick for the frozen thing.
        /// </summary>
        public static bool SkipFrozenThingTick(Thing __instance)
        {
            return !AlienXUtility.ShouldSkipTick(__instance);
        }
    }

    /// <summary>
    /// For an active Alien X pawn, the original method is skipped and an empty DamageResult is
    /// returned, so no damage is applied.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.TakeDamage))]
    public static class Patch_Thing_TakeDamage_AlienX
    {
        [HarmonyPrefix]
        public static bool Prefix(Thing __instance, ref DamageWorker.DamageResult __result)
        {
            if (__instance is Pawn pawn && AlienXUtility.IsAlienXActive(pawn))
            {
                __result = new DamageWorker.DamageResult();
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Only ever turns false into true, for player-buildable defs while any pawn on the current map
    /// has create mode on.
    /// </summary>
    [HarmonyPatch(typeof(BuildableDef), nameof(BuildableDef.IsResearchFinished), MethodType.Getter)]
    public static class Patch_BuildableDef_IsResearchFinished_AlienXCreate
    {
        [HarmonyPostfix]
        public static void Postfix(BuildableDef __instance, ref bool __result)
        {
            if (!__result && __instance?.BuildableByPlayer == true && AlienXUtility.IsCreateModeActiveOnCurrentMap())
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Same rule as the research postfix, applied to whether a build designator is visible.
    /// </summary>
    [HarmonyPatch(typeof(Designator_Build), nameof(Designator_Build.Visible), MethodType.Getter)]
    public static class Patch_Designator_Build_Visible_AlienXCreate
    {
        [HarmonyPostfix]
        public static void Postfix(Designator_Build __instance, ref bool __result)
        {
            if (!__result && __instance?.PlacingDef?.BuildableByPlayer == true && AlienXUtility.IsCreateModeActiveOnCurrentMap())
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch]
    public static class Patch_Thing_Kill_AlienX
    {
        /// <summary>
        /// Gathers every instance method named Kill on Thing and Pawn, public or not, so overrides
        /// are patched too; Distinct drops methods that both types report.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            var targetTypes = new[] { typeof(Thing), typeof(Pawn) };
            return targetTypes
                .SelectMany(delegate(Type type)
                {
                    return type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                })
                .Where(delegate(MethodInfo method)
                {
                    return method.Name == nameof(Thing.Kill);
                })
                .Distinct();
        }

        [HarmonyPrefix]
        public static bool Prefix(Thing __instance)
        {
            // Returning false skips the original Kill for an active Alien X pawn, so it cannot be
            // killed.
            return !(__instance is Pawn pawn && AlienXUtility.IsAlienXActive(pawn));
        }
    }
}
