/*
 * Lets a colonist in the Upgrade form merge into an allied turret, workstation or research bench,
 * or into a mechanoid, and keeps that merge alive from tick to tick. StartMerge checks the
 * request, may hijack a hostile mech, despawns the controller into storedControllers and records
 * an UpgradeMergeState. Every tick, TickActiveMerges ends any merge whose controller,
 * transformation, timer or target is no longer valid, and RespawnController puts the pawn back
 * near the target. Every 60 ticks, idle hijacked mechs are driven to fight or to follow their
 * controller, and a sound plays when an Omnitrix cooldown ends. The stored pawns, the merges and
 * the hijack list are saved; the cooldown map is not.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace Belritec.Ben10
{
    /// <summary>
    /// RimWorld creates the component through the Game constructor. Because it implements
    /// IThingHolder, the despawned controller pawns it holds stay part of the game's holder tree.
    /// </summary>
    public sealed class Ben10GameComponent : GameComponent, IThingHolder
    {
        /// <summary>
        /// Ticks between merge pulse effects. A sound plays on every second pulse, when the tick is
        /// a multiple of 48.
        /// </summary>
        private const int MergePulseIntervalTicks = 24;

        /// <summary>
        /// Looked up by reflection because UpdateOverlays is not public. If the method is not found
        /// this is null, and the null-conditional call in NotifyMergePowerStateChanged then does
        /// nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdatePowerOverlaysMethod =
            AccessTools.Method(typeof(CompPowerTrader), "UpdateOverlays");

        /// <summary>
        /// Controller pawns that are despawned while merged. Each pawn enters in StoreController
        /// and leaves in RespawnController.
        /// </summary>
        private ThingOwner<Thing> storedControllers;
        /// <summary>
        /// One entry per merge. StartMerge rejects a controller or target that is already in a
        /// merge, so a pawn or thing appears in at most one entry through that path.
        /// </summary>
        private List<UpgradeMergeState> activeMerges = new List<UpgradeMergeState>();
        /// <summary>
        /// Mechs carrying the hijack hediff. Saved by reference and pruned by CleanupHijackedMechs
        /// before counting or ticking.
        /// </summary>
        private List<Pawn> hijackedMechs = new List<Pawn>();
        /// <summary>
        /// Last cooldown state seen for each pawn's thingIDNumber. It is not saved, so after a load
        /// the first check only records states and plays no sound.
        /// </summary>
        private Dictionary<int, bool> omnitrixCooldownStates = new Dictionary<int, bool>();

        public Ben10GameComponent(Game game)
        {
            // Runs here and again before each use, because loading can leave any of these fields
            // null.
            EnsureContainers();
            // A new or loaded game drops the Alien X statics left by the previous one.
            AlienXUtility.MarkRuntimeStateDirty();
        }

        /// <summary>
        /// Null marks this component as the top of its holder tree.
        /// </summary>
        public IThingHolder ParentHolder => null;

        public ThingOwner GetDirectlyHeldThings()
        {
            return storedControllers;
        }

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, storedControllers);
        }

        public static bool TryGetCurrent(out Ben10GameComponent manager)
        {
            // Current.Game is null before a game exists, for example on the main menu, so this
            // returns false there.
            manager = Current.Game?.GetComponent<Ben10GameComponent>();
            return manager != null;
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();
            EnsureContainers();
            TickActiveMerges();

            // Merges are checked every tick. Cooldown sounds and hijacked mech orders run once
            // every 60 ticks to keep their searches cheap.
            if (Find.TickManager.TicksGame % 60 == 0)
            {
                TickOmnitrixCooldownNotifications();
                TickHijackedMechs();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            EnsureContainers();

            // `this` is passed so that a ThingOwner rebuilt on load is owned by this component
            // again.
            Scribe_Deep.Look(ref storedControllers, "storedControllers", this);
            Scribe_Collections.Look(ref activeMerges, "activeMerges", LookMode.Deep);
            Scribe_Collections.Look(ref hijackedMechs, "hijackedMechs", LookMode.Reference);

            // A save without these lists, or with list entries that failed to resolve, leaves
            // nulls or dead references. They are repaired once all references are resolved.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                EnsureContainers();
                if (activeMerges == null)
                {
                    activeMerges = new List<UpgradeMergeState>();
                }
                if (hijackedMechs == null)
                {
                    hijackedMechs = new List<Pawn>();
                }
                if (omnitrixCooldownStates == null)
                {
                    omnitrixCooldownStates = new Dictionary<int, bool>();
                }
                CleanupHijackedMechs();
            }
        }

        /// <summary>
        /// The checks run in order: the pawn and target are alive, the pawn is in the Upgrade form,
        /// the pawn is not already merged, and the target is free. Then come the per-type rules.
        /// The pawn is stored and the merge recorded only if every check passes. On failure it
        /// returns false with a message for the player.
        /// </summary>
        public bool StartMerge(Pawn controller, Thing target, out string failureReason)
        {
            failureReason = null;
            if (controller == null || target == null || controller.Dead || target.Destroyed)
            {
                failureReason = "Invalid merge target.";
                return false;
            }

            Hediff_TransformationState state = TransformationUtility.GetActiveTransformation(controller);
            if (state?.ActiveForm == null || !state.ActiveForm.IsUpgradeForm)
            {
                failureReason = "Only Upgrade can merge with technology.";
                return false;
            }

            if (IsMergeController(controller))
            {
                failureReason = "Upgrade is already merged into a target.";
                return false;
            }

            if (TryGetActiveMergeForTarget(target, out _))
            {
                failureReason = $"{target.LabelCap} is already being merged with.";
                return false;
            }

            bool createdHijack = false;
            // Case order matters. The guarded cases reject hostile targets first, so the bare type
            // cases further down only see allowed ones. A turret needs the player's faction, so an
            // unowned turret is rejected. A workstation or research bench may also have no
            // faction.
            switch (target)
            {
                case Building_TurretGun turret when turret.Faction != Faction.OfPlayer:
                    failureReason = "Upgrade can only overclock allied turrets.";
                    return false;
                case Building_WorkTable workTable when workTable.Faction != null && workTable.Faction != Faction.OfPlayer:
                    failureReason = "Upgrade can only overclock allied workstations.";
                    return false;
                case Building_ResearchBench researchBench when researchBench.Faction != null && researchBench.Faction != Faction.OfPlayer:
                    failureReason = "Upgrade can only overclock allied workstations.";
                    return false;
                case Pawn mech when !mech.RaceProps.IsMechanoid:
                    failureReason = "Upgrade can only hijack mechanoids.";
                    return false;
                case Pawn mech:
                {
                    Hediff_HijackedMech hijack = GetHijackState(mech);
                    // Only a non-player mech with no hijack hediff is newly hijacked. A
                    // player-owned mech merges without a hijack, and so does a mech already
                    // hijacked by this controller or by no one.
                    if (mech.Faction != Faction.OfPlayer && hijack == null)
                    {
                        // The cap counts existing hijacks. With a cap of 3 and two mechs bound, 2
                        // >= 3 is false and the hijack goes ahead. A third bound mech then blocks
                        // the next one.
                        if (WouldExceedHijackCap(controller))
                        {
                            failureReason = $"Hijack cap reached for {controller.LabelShortCap}.";
                            return false;
                        }

                        EnsureHijackedMech(controller, mech);
                        createdHijack = true;
                    }
                    else if (hijack != null && hijack.Controller != null && hijack.Controller != controller)
                    {
                        failureReason = $"{mech.LabelShortCap} is already bound to another Upgrade user.";
                        return false;
                    }
                    break;
                }
                case Building_TurretGun _:
                case Building_WorkTable _:
                case Building_ResearchBench _:
                    break;
                default:
                    failureReason = "Upgrade can only merge with turrets, workstations, or mechanoids.";
                    return false;
            }

            // The controller is despawned before the merge is recorded, and the notifications come
            // after the list changes. This way the redraw and the power overlays see the new
            // merge.
            StoreController(controller);
            activeMerges.Add(new UpgradeMergeState(controller, target, createdHijack));
            NotifyVisualStateChanged(target);
            NotifyMergePowerStateChanged(target);
            NotifyColonistBarDirty();
            return true;
        }

        /// <summary>
        /// Removes the merge and can respawn the pawn. The target is redrawn, and an optional
        /// message is shown. A hijacked mech stays bound, because only ReleaseHijackedMech removes
        /// the hediff. Returns false if the pawn had no merge.
        /// </summary>
        public bool EndActiveMerge(Pawn controller, bool respawnController, string message = null)
        {
            UpgradeMergeState state = activeMerges.FirstOrDefault(entry => entry.Controller == controller);
            if (state == null)
            {
                return false;
            }

            activeMerges.Remove(state);
            if (respawnController)
            {
                RespawnController(state);
            }

            NotifyVisualStateChanged(state.Target);
            NotifyMergePowerStateChanged(state.Target);
            NotifyColonistBarDirty();

            if (!message.NullOrEmpty())
            {
                Messages.Message(message, MessageTypeDefOf.NeutralEvent, false);
            }

            return true;
        }

        /// <summary>
        /// Ends the merge from the target's side, always respawning the controller and showing the
        /// reason as the message.
        /// </summary>
        public void RequestMergeBreak(Thing target, string reason)
        {
            if (!TryGetActiveMergeForTarget(target, out UpgradeMergeState state))
            {
                return;
            }

            EndActiveMerge(state.Controller, respawnController: true, reason);
        }

        public bool IsMergeController(Pawn pawn)
        {
            return pawn != null && activeMerges.Any(entry => entry.Controller == pawn);
        }

        public bool IsActiveMergedTarget(Thing thing)
        {
            return thing != null && activeMerges.Any(entry => entry.Target == thing);
        }

        public bool TryGetActiveMergeForController(Pawn controller, out UpgradeMergeState state)
        {
            state = activeMerges.FirstOrDefault(entry => entry.Controller == controller);
            return state != null;
        }

        public bool TryGetActiveMergeForTarget(Thing target, out UpgradeMergeState state)
        {
            state = activeMerges.FirstOrDefault(entry => entry.Target == target);
            return state != null;
        }

        public Pawn GetControllerForTarget(Thing target)
        {
            return activeMerges.FirstOrDefault(entry => entry.Target == target)?.Controller;
        }

        public Thing GetMergeTargetForController(Pawn controller)
        {
            return activeMerges.FirstOrDefault(entry => entry.Controller == controller)?.Target;
        }

        /// <summary>
        /// Lazily yields only controllers that are still living player colonists, not held by
        /// another faction, and whose target still exists, alive, on some map. Controllers that are
        /// despawned while stored still qualify.
        /// </summary>
        public IEnumerable<Pawn> GetActiveMergeControllers()
        {
            EnsureContainers();
            foreach (UpgradeMergeState state in activeMerges)
            {
                if (!HasEligibleActiveMergeController(state?.Controller))
                {
                    continue;
                }

                if (!HasValidActiveMergeState(state))
                {
                    continue;
                }

                yield return state.Controller;
            }
        }

        public IEnumerable<Pawn> GetActiveMergeControllersOnMap(Map map)
        {
            EnsureContainers();
            if (map == null)
            {
                yield break;
            }

            foreach (UpgradeMergeState state in activeMerges)
            {
                if (!HasEligibleActiveMergeController(state?.Controller))
                {
                    continue;
                }

                if (!HasValidActiveMergeState(state))
                {
                    continue;
                }

                // MapHeld is used because the target may be held inside another thing rather than
                // spawned itself.
                if (state.Target.MapHeld != map)
                {
                    continue;
                }

                yield return state.Controller;
            }
        }

        public bool ThingHasActiveMergeOverlay(Thing thing)
        {
            return thing != null && IsActiveMergedTarget(thing);
        }

        public bool ThingHasHijackTint(Thing thing)
        {
            // A mech that is the target of a merge reports the merge overlay instead of the hijack
            // tint.
            return thing is Pawn mech && !IsActiveMergedTarget(mech) && GetHijackState(mech) != null;
        }

        public bool ThingHasActiveMergePowerOverride(Thing thing)
        {
            return thing is Building building
                && building.TryGetComp<CompPowerTrader>() != null
                && TryGetActiveMergeForTarget(thing, out _);
        }

        public string GetStatusLabel(Thing thing)
        {
            if (thing == null)
            {
                return null;
            }

            if (TryGetActiveMergeForTarget(thing, out UpgradeMergeState state))
            {
                // Mech targets are labelled as under the controller's control. Building targets
                // are labelled as being channelled.
                return state.Target is Pawn
                    ? $"Merged with Upgrade ({state.Controller.LabelShortCap} in control)"
                    : $"Merged with Upgrade ({state.Controller.LabelShortCap} channeling)";
            }

            if (thing is Pawn mech)
            {
                Hediff_HijackedMech hijack = GetHijackState(mech);
                if (hijack != null)
                {
                    return $"Hijacked mech bound to {hijack.Controller?.LabelShortCap ?? "unknown controller"}";
                }
            }

            return null;
        }

        public int GetHijackedCount(Pawn controller)
        {
            // Cleanup runs first so that dead, destroyed or released mechs do not count toward the
            // cap.
            CleanupHijackedMechs();
            return hijackedMechs.Count(mech =>
            {
                Hediff_HijackedMech hijack = GetHijackState(mech);
                return hijack != null && hijack.Controller == controller;
            });
        }

        public bool WouldExceedHijackCap(Pawn controller)
        {
            // Falls back to a default settings instance when the mod settings are not loaded yet.
            Ben10Settings settings = Ben10Mod.Settings ?? new Ben10Settings();
            return GetHijackedCount(controller) >= settings.EffectiveHijackCap;
        }

        /// <summary>
        /// The merge on the mech is ended first, which respawns its controller. The hediff is then
        /// removed and the faction set back. Mechs without the hijack hediff are ignored.
        /// </summary>
        public void ReleaseHijackedMech(Pawn mech, bool showMessage = true)
        {
            if (mech == null)
            {
                return;
            }

            Hediff_HijackedMech hijack = GetHijackState(mech);
            if (hijack == null)
            {
                return;
            }

            if (TryGetActiveMergeForTarget(mech, out UpgradeMergeState state))
            {
                EndActiveMerge(state.Controller, respawnController: true);
            }

            hijackedMechs.Remove(mech);
            Faction storedFaction = hijack.OriginalFaction;
            mech.health.RemoveHediff(hijack);
            // The faction recorded at hijack time is restored unless it was missing or was the
            // player. In that case the mech goes to the mechanoid faction. If no mechanoid faction
            // exists, the mech stays with the player.
            if (storedFaction != null && storedFaction != Faction.OfPlayer)
            {
                mech.SetFaction(storedFaction);
            }
            else
            {
                Faction mechanoidFaction = Find.FactionManager?.FirstFactionOfDef(FactionDefOf.Mechanoid);
                if (mechanoidFaction != null)
                {
                    mech.SetFaction(mechanoidFaction);
                }
            }

            NotifyVisualStateChanged(mech);

            if (showMessage)
            {
                Messages.Message($"{mech.LabelShortCap} is no longer hijacked.", mech, MessageTypeDefOf.NeutralEvent, historical: true);
            }
        }

        public static Hediff_HijackedMech GetHijackState(Pawn mech)
        {
            return mech?.health?.hediffSet?.GetFirstHediffOfDef(Ben10DefOf.Belritec_Ben10_HijackedMech) as Hediff_HijackedMech;
        }

        public static bool IsControlledMech(Pawn mech)
        {
            return GetHijackState(mech) != null;
        }

        public static void BeginMoveCommand(Pawn mech)
        {
            if (mech?.Map == null)
            {
                return;
            }

            // The callback closes over the mech. It gives an ordered Goto only for a valid cell
            // inside the mech's current map.
            Find.Targeter.BeginTargeting(
                new TargetingParameters
                {
                    canTargetLocations = true,
                    canTargetSelf = false,
                    canTargetPawns = false,
                    canTargetBuildings = false,
                    canTargetItems = false
                },
                target =>
                {
                    if (!target.Cell.IsValid || !GenGrid.InBounds(target.Cell, mech.Map))
                    {
                        return;
                    }

                    mech.jobs?.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.Goto, target.Cell), JobTag.NoTag);
                });
        }

        public static void BeginAttackCommand(Pawn mech)
        {
            if (mech?.Map == null)
            {
                return;
            }

            Find.Targeter.BeginTargeting(
                new TargetingParameters
                {
                    canTargetLocations = false,
                    canTargetPawns = true,
                    canTargetBuildings = true,
                    canTargetItems = false,
                    canTargetSelf = false
                },
                target =>
                {
                    Thing thing = target.Thing;
                    if (thing == null)
                    {
                        return;
                    }

                    // If TryStartAttack cannot start an attack, an ordered job is queued instead.
                    // It is a melee attack when the chosen verb is melee, otherwise a standing
                    // ranged attack.
                    if (!mech.TryStartAttack(thing))
                    {
                        Verb verb = mech.TryGetAttackVerb(thing);
                        JobDef jobDef = verb != null && verb.IsMeleeAttack ? JobDefOf.AttackMelee : JobDefOf.AttackStatic;
                        mech.jobs?.TryTakeOrderedJob(JobMaker.MakeJob(jobDef, thing), JobTag.NoTag);
                    }
                });
        }

        private void EnsureContainers()
        {
            if (storedControllers == null)
            {
                storedControllers = new ThingOwner<Thing>(this);
            }
            if (activeMerges == null)
            {
                activeMerges = new List<UpgradeMergeState>();
            }
            if (hijackedMechs == null)
            {
                hijackedMechs = new List<Pawn>();
            }
            if (omnitrixCooldownStates == null)
            {
                omnitrixCooldownStates = new Dictionary<int, bool>();
            }
        }

        private void TickOmnitrixCooldownNotifications()
        {
            // Runs every 60 ticks. A pawn whose cooldown flips from true to false between two
            // checks makes the sound play. For example, a pawn on cooldown at one check and off it
            // at the next triggers the sound, up to 60 ticks after the cooldown really ended.
            List<Pawn> playerPawns = PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists;
            if (playerPawns == null)
            {
                omnitrixCooldownStates.Clear();
                return;
            }

            HashSet<int> seenPawns = new HashSet<int>();
            Pawn readyPawn = null;

            for (int i = 0; i < playerPawns.Count; i++)
            {
                Pawn pawn = playerPawns[i];
                if (pawn == null || pawn.Dead || !TransformationUtility.HasOmnitrixBond(pawn))
                {
                    continue;
                }

                int pawnId = pawn.thingIDNumber;
                bool isOnCooldown = TransformationUtility.IsOnCooldown(pawn);
                seenPawns.Add(pawnId);

                // A pawn seen for the first time only has its state recorded, so a pawn whose
                // cooldown is already over gives no sound.
                if (omnitrixCooldownStates.TryGetValue(pawnId, out bool wasOnCooldown))
                {
                    // Only the first ready pawn in list order is kept, so at most one sound plays
                    // per check even when several cooldowns end together.
                    if (wasOnCooldown && !isOnCooldown && readyPawn == null)
                    {
                        readyPawn = pawn;
                    }

                    omnitrixCooldownStates[pawnId] = isOnCooldown;
                }
                else
                {
                    omnitrixCooldownStates.Add(pawnId, isOnCooldown);
                }
            }

            if (readyPawn != null && (Ben10Mod.Settings?.playCooldownReadySound ?? true))
            {
                Ben10SoundUtility.PlayChange(readyPawn);
            }

            // Each pawn in seenPawns has an entry, so if the map is no larger there is nothing
            // stale to remove. Pawns that died, left or lost the bond are dropped here.
            if (omnitrixCooldownStates.Count <= seenPawns.Count)
            {
                return;
            }

            // Keys are collected first because a Dictionary cannot be changed while its keys are
            // being enumerated.
            List<int> stalePawnIds = new List<int>();
            foreach (int pawnId in omnitrixCooldownStates.Keys)
            {
                if (!seenPawns.Contains(pawnId))
                {
                    stalePawnIds.Add(pawnId);
                }
            }

            for (int i = 0; i < stalePawnIds.Count; i++)
            {
                omnitrixCooldownStates.Remove(stalePawnIds[i]);
            }
        }

        private void TickActiveMerges()
        {
            // The loop runs backwards so that RemoveAt does not shift later entries past the
            // index.
            for (int i = activeMerges.Count - 1; i >= 0; i--)
            {
                UpgradeMergeState state = activeMerges[i];
                // Runs before the exit checks below. Each of those checks can end the merge and
                // respawn the controller from this state.
                state.RefreshSnapshot();

                // A dead or destroyed controller is dropped without a respawn or a revert.
                if (state.Controller == null || state.Controller.Destroyed || state.Controller.Dead)
                {
                    activeMerges.RemoveAt(i);
                    NotifyVisualStateChanged(state.Target);
                    NotifyMergePowerStateChanged(state.Target);
                    NotifyColonistBarDirty();
                    continue;
                }

                Hediff_TransformationState transformation = TransformationUtility.GetActiveTransformation(state.Controller);
                // If the pawn left the Upgrade form some other way, the merge ends and the pawn
                // respawns with no extra revert.
                if (transformation?.ActiveForm == null || !transformation.ActiveForm.IsUpgradeForm)
                {
                    activeMerges.RemoveAt(i);
                    RespawnController(state);
                    NotifyVisualStateChanged(state.Target);
                    NotifyMergePowerStateChanged(state.Target);
                    NotifyColonistBarDirty();
                    continue;
                }

                // When the transformation timer runs out, the pawn is respawned first and then
                // reverted with the out-of-time sound. When the pawn is downed, the next branch does
                // the same with the plain revert sound.
                if (transformation.TicksRemaining <= 0)
                {
                    activeMerges.RemoveAt(i);
                    RespawnController(state);
                    TransformationUtility.Revert(state.Controller, timedOut: true);
                    NotifyVisualStateChanged(state.Target);
                    NotifyMergePowerStateChanged(state.Target);
                    NotifyColonistBarDirty();
                    continue;
                }

                if (state.Controller.Downed)
                {
                    activeMerges.RemoveAt(i);
                    RespawnController(state);
                    TransformationUtility.Revert(state.Controller);
                    NotifyVisualStateChanged(state.Target);
                    NotifyMergePowerStateChanged(state.Target);
                    NotifyColonistBarDirty();
                    continue;
                }

                // If the target is gone, dead or off every map, the pawn is respawned and the target
                // is not redrawn. NotifyMergePowerStateChanged ignores a null target.
                if (!HasValidActiveMergeState(state))
                {
                    activeMerges.RemoveAt(i);
                    RespawnController(state);
                    NotifyMergePowerStateChanged(state.Target);
                    NotifyColonistBarDirty();
                    continue;
                }

                if (Find.TickManager.TicksGame % MergePulseIntervalTicks == 0)
                {
                    // Mech targets get a smaller pulse. Sparks fly only when the tick is also a
                    // multiple of 48, so pulses at tick 48 and 96 throw sparks and the pulse at
                    // tick 72 does not.
                    Ben10AbilityVisualUtility.SpawnMergePulse(
                        state.Target.MapHeld,
                        state.Target.DrawPos,
                        state.Target is Pawn ? 0.8f : 1f,
                        throwSparks: Find.TickManager.TicksGame % 48 == 0);
                }
            }
        }

        private void TickHijackedMechs()
        {
            CleanupHijackedMechs();

            for (int i = 0; i < hijackedMechs.Count; i++)
            {
                Pawn mech = hijackedMechs[i];
                if (mech == null || mech.Dead || !mech.Spawned)
                {
                    continue;
                }

                // Mechs that are the target of a merge are left alone, as are mechs running a
                // player-forced job. TryTakeOrderedJob marks its jobs as player-forced, so the
                // orders given below also hold the mech until that job ends.
                if (IsActiveMergedTarget(mech))
                {
                    continue;
                }

                Hediff_HijackedMech hijack = GetHijackState(mech);
                if (hijack == null)
                {
                    continue;
                }

                if (mech.jobs?.curJob != null && mech.jobs.curJob.playerForced)
                {
                    continue;
                }

                // Looks for the nearest reachable pawn within 30 cells that is hostile to the mech
                // and not downed. Fighting takes priority over following the controller.
                Thing closestThreat = GenClosest.ClosestThingReachable(
                    mech.Position,
                    mech.Map,
                    ThingRequest.ForGroup(ThingRequestGroup.Pawn),
                    PathEndMode.Touch,
                    TraverseParms.For(mech),
                    30f,
                    thing => thing != null && thing != mech && !(thing is Pawn targetPawn && targetPawn.Downed) && thing.HostileTo(mech));

                if (closestThreat != null)
                {
                    if (!mech.TryStartAttack(closestThreat))
                    {
                        Verb verb = mech.TryGetAttackVerb(closestThreat);
                        JobDef jobDef = verb != null && verb.IsMeleeAttack ? JobDefOf.AttackMelee : JobDefOf.AttackStatic;
                        mech.jobs?.TryTakeOrderedJob(JobMaker.MakeJob(jobDef, closestThreat), JobTag.NoTag);
                    }
                    continue;
                }

                Pawn controller = hijack.Controller;
                // Compares squared distance. 36 is six cells, so a mech seven cells away (49 > 36)
                // walks to a standable cell within two cells of its controller.
                if (controller != null && controller.Spawned && controller.Map == mech.Map && mech.Position.DistanceToSquared(controller.Position) > 36f)
                {
                    if (CellFinder.TryFindRandomCellNear(
                        controller.Position,
                        mech.Map,
                        2,
                        candidate => candidate.Standable(mech.Map),
                        out IntVec3 destination))
                    {
                        mech.jobs?.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.Goto, destination), JobTag.NoTag);
                    }
                }
            }
        }

        private void CleanupHijackedMechs()
        {
            // Also drops mechs whose hijack hediff was removed outside this component.
            hijackedMechs.RemoveAll(mech => mech == null || mech.Destroyed || mech.Dead || GetHijackState(mech) == null);
        }

        private void EnsureHijackedMech(Pawn controller, Pawn mech)
        {
            Hediff_HijackedMech hijack = GetHijackState(mech);
            if (hijack == null)
            {
                hijack = HediffMaker.MakeHediff(Ben10DefOf.Belritec_Ben10_HijackedMech, mech) as Hediff_HijackedMech;
                // The mech's current faction is stored as the original before SetFaction below
                // switches it to the player. Reversing the order would record the player faction.
                hijack?.Assign(controller, mech.Faction);
                if (hijack != null)
                {
                    mech.health.AddHediff(hijack);
                }
            }

            mech.SetFaction(Faction.OfPlayer);
            // Clears any job the mech began under its old faction.
            mech.jobs?.StopAll();
            if (!hijackedMechs.Contains(mech))
            {
                hijackedMechs.Add(mech);
            }
        }

        private void StoreController(Pawn controller)
        {
            if (controller == null)
            {
                return;
            }

            // The draft state is saved before the pawn despawns. ReapplyStoredDraftState puts it
            // back after RespawnController spawns the pawn.
            TransformationUtility.SyncStoredDraftState(controller);
            Find.Selector?.Deselect(controller);
            controller.pather?.StopDead();
            controller.jobs?.StopAll();
            if (controller.Spawned)
            {
                // A spawned thing cannot be added to a ThingOwner, so the pawn is despawned with
                // Vanish before TryAdd.
                controller.DeSpawn(DestroyMode.Vanish);
            }
            if (!storedControllers.Contains(controller))
            {
                storedControllers.TryAdd(controller);
            }
        }

        private void RespawnController(UpgradeMergeState state)
        {
            if (state?.Controller == null)
            {
                return;
            }

            if (storedControllers.Contains(state.Controller))
            {
                storedControllers.Remove(state.Controller);
            }

            // An already spawned pawn is not spawned again. It is only taken out of storage.
            if (state.Controller.Spawned)
            {
                return;
            }

            // The map is chosen in this order: the target's map, then the map last recorded in the
            // state, then any player home map. The anchor follows the same order and may be
            // invalid, which TryFindRespawnCell checks.
            Map map = state.Target?.MapHeld ?? state.LastKnownMap ?? Find.AnyPlayerHomeMap;
            if (map == null)
            {
                return;
            }

            IntVec3 anchor = state.Target?.PositionHeld ?? state.LastKnownCell;
            if (!TryFindRespawnCell(map, anchor, out IntVec3 cell))
            {
                // If both searches fail, the pawn spawns on a random walkable cell within four
                // cells of the map centre.
                cell = CellFinder.RandomClosewalkCellNear(map.Center, map, 4);
            }

            GenSpawn.Spawn(state.Controller, cell, map, state.Controller.Rotation);
            TransformationUtility.RefreshGraphics(state.Controller);
            TransformationUtility.ReapplyStoredDraftState(state.Controller);
        }

        private static bool TryFindRespawnCell(Map map, IntVec3 anchor, out IntVec3 cell)
        {
            // Looks for a standable cell within two cells of the anchor, then within four cells of
            // the map centre.
            if (anchor.IsValid && CellFinder.TryFindRandomCellNear(
                anchor,
                map,
                2,
                candidate => candidate.Standable(map),
                out cell))
            {
                return true;
            }

            return CellFinder.TryFindRandomCellNear(
                map.Center,
                map,
                4,
                candidate => candidate.Standable(map),
                out cell);
        }

        private static void NotifyVisualStateChanged(Thing thing)
        {
            if (thing == null)
            {
                return;
            }

            if (thing is Pawn pawn)
            {
                pawn.Drawer?.renderer?.SetAllGraphicsDirty();
                PortraitsCache.SetDirty(pawn);
            }

            if (thing.MapHeld != null && thing.Spawned)
            {
                // ulong.MaxValue sets every mesh flag bit, so all map mesh layers at that cell are
                // rebuilt.
                thing.MapHeld.mapDrawer.MapMeshDirty(thing.PositionHeld, ulong.MaxValue);
            }
        }

        /// <summary>
        /// Acts only on things with a CompPowerTrader. Callers invoke it after activeMerges has
        /// changed, so ThingHasActiveMergePowerOverride already gives the new answer when the
        /// overlays refresh.
        /// </summary>
        private static void NotifyMergePowerStateChanged(Thing thing)
        {
            if (!(thing is ThingWithComps thingWithComps) || thingWithComps.TryGetComp<CompPowerTrader>() == null)
            {
                return;
            }

            UpdatePowerOverlaysMethod?.Invoke(thingWithComps.TryGetComp<CompPowerTrader>(), null);
            NotifyVisualStateChanged(thing);
        }

        private static bool HasEligibleActiveMergeController(Pawn controller)
        {
            // Requires a living player colonist who is not held by another faction, as a prisoner
            // or guest would be.
            return controller != null
                && !controller.Destroyed
                && !controller.Dead
                && controller.IsColonist
                && controller.HostFaction == null
                && controller.Faction == Faction.OfPlayer;
        }

        private static bool HasValidActiveMergeState(UpgradeMergeState state)
        {
            return state?.Target != null && !state.Target.Destroyed && state.Target.MapHeld != null && !(state.Target is Pawn targetPawn && targetPawn.Dead);
        }

        private static void NotifyColonistBarDirty()
        {
            Find.ColonistBar?.MarkColonistsDirty();
        }
    }
}
