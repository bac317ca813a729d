/*
 * Holds the saved state behind linking a controller pawn to a mechanoid, and supplies the player
 * buttons for that link. UpgradeMergeState pairs a controller with a target and records the
 * target's last map and cell. Hediff_HijackedMech sits on a taken-over mech and stores its
 * controller and prior faction. Its comp checks the Ben10GameComponent manager and passes each
 * button press back to it.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Belritec.Ben10
{
    public sealed class UpgradeMergeState : IExposable
    {
        public Pawn Controller;
        public Thing Target;
        public Map LastKnownMap;
        /// <summary>
        /// IntVec3.Invalid means no cell has been recorded yet; the save default matches it, so a
        /// state saved without a snapshot loads back as Invalid.
        /// </summary>
        public IntVec3 LastKnownCell = IntVec3.Invalid;
        public bool HijackedThisTarget;

        /// <summary>
        /// Save loading uses this constructor; the fields are then filled by ExposeData.
        /// </summary>
        public UpgradeMergeState()
        {
        }

        public UpgradeMergeState(Pawn controller, Thing target, bool hijackedThisTarget)
        {
            Controller = controller;
            Target = target;
            HijackedThisTarget = hijackedThisTarget;
            RefreshSnapshot();
        }

        public void RefreshSnapshot()
        {
            // While the target is off every map (MapHeld is null), the earlier snapshot is kept
            // rather than cleared, so the last map and cell stay usable.
            if (Target?.MapHeld != null)
            {
                LastKnownMap = Target.MapHeld;
                LastKnownCell = Target.PositionHeld;
            }
        }

        public void ExposeData()
        {
            // References are linked after loading, so these fields stay null until that pass; the
            // key strings must not change or existing saves lose the values.
            Scribe_References.Look(ref Controller, "controller");
            Scribe_References.Look(ref Target, "target");
            Scribe_References.Look(ref LastKnownMap, "lastKnownMap");
            Scribe_Values.Look(ref LastKnownCell, "lastKnownCell", IntVec3.Invalid);
            Scribe_Values.Look(ref HijackedThisTarget, "hijackedThisTarget");
        }
    }

    public sealed class Hediff_HijackedMech : HediffWithComps
    {
        private Pawn controller;
        private Faction originalFaction;

        public Pawn Controller => controller;
        public Faction OriginalFaction => originalFaction;

        /// <summary>
        /// Overwrites both fields with exactly what is passed, null included.
        /// </summary>
        public void Assign(Pawn newController, Faction previousFaction)
        {
            controller = newController;
            originalFaction = previousFaction;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref controller, "controller");
            Scribe_References.Look(ref originalFaction, "originalFaction");
        }
    }

    public sealed class HediffCompProperties_HijackedMech : HediffCompProperties
    {
        public HediffCompProperties_HijackedMech()
        {
            // Binds these properties to HediffComp_HijackedMech, so a hediff def that lists them
            // gets that comp.
            compClass = typeof(HediffComp_HijackedMech);
        }
    }

    public sealed class HediffComp_HijackedMech : HediffComp
    {
        private Hediff_HijackedMech Hijack => parent as Hediff_HijackedMech;

        public override IEnumerable<Gizmo> CompGetGizmos()
        {
            // No buttons unless the mech is player-owned and a manager exists; every action below
            // uses the manager obtained here.
            if (Pawn?.Faction != Faction.OfPlayer || !Ben10GameComponent.TryGetCurrent(out var manager))
            {
                yield break;
            }

            // Detach, Move, Attack and Stop show only while this mech is the active merge target;
            // Release shows for any player-owned hijacked mech.
            if (manager.IsActiveMergedTarget(Pawn))
            {
                yield return new Command_Action
                {
                    defaultLabel = "Detach Upgrade",
                    defaultDesc = "End Upgrade's direct merge and return the controller to the map.",
                    icon = TexCommand.ClearPrioritizedWork,
                    action = () => manager.EndActiveMerge(manager.GetControllerForTarget(Pawn), true)
                };
                yield return new Command_Action
                {
                    defaultLabel = "Move",
                    defaultDesc = "Direct the merged mech to move to a target cell.",
                    icon = TexCommand.ForbidOff,
                    action = () => Ben10GameComponent.BeginMoveCommand(Pawn)
                };
                yield return new Command_Action
                {
                    defaultLabel = "Attack",
                    defaultDesc = "Direct the merged mech to attack a target.",
                    icon = TexCommand.Attack,
                    action = () => Ben10GameComponent.BeginAttackCommand(Pawn)
                };
                // Acts on the mech's own job tracker and does nothing when it has none.
                yield return new Command_Action
                {
                    defaultLabel = "Stop",
                    defaultDesc = "Cancel the mech's current orders.",
                    icon = TexCommand.ClearPrioritizedWork,
                    action = () => Pawn.jobs?.StopAll()
                };
            }

            yield return new Command_Action
            {
                defaultLabel = "Release Hijack",
                defaultDesc = "Release this permanent hijack and free one Upgrade hijack slot.",
                icon = TexCommand.RemoveRoutePlannerWaypoint,
                action = () => manager.ReleaseHijackedMech(Pawn, true)
            };
        }

        public override string CompLabelInBracketsExtra => "hijacked";
    }
}
