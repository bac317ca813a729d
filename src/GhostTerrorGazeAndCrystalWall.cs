/*
 * Adds an ability verb that stuns a targeted pawn, sends non-mechanoid targets into panic flight
 * and draws gaze effects, then hands the result to the shared ability finalizer. It also adds a
 * wall building that destroys itself once a stored game tick is reached. The wall's lifetime is
 * either set by whoever spawns it or defaulted during spawn setup, and both fields are saved so
 * the expiry survives save and load.
 */
using HarmonyLib;
using RimWorld;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace Belritec.Ben10
{
    public class Verb_GhostTerrorGaze : Verb_CastAbility
    {
        /// <summary>
        /// Fails with no effects when the caster has no map, the target is not a pawn, or the
        /// caster targets itself; on success the return value comes from FinalizeAbilityCast.
        /// </summary>
        protected override bool TryCastShot()
        {
            var caster = CasterPawn;
            var target = currentTarget.Thing as Pawn;
            if (caster?.Map == null || target == null || target == caster)
            {
                return false;
            }

            // The base of 120 ticks goes through the tuning scale, and a result of zero or less
            // skips the stun entirely.
            var stunTicks = Ben10TuningUtility.ScaleStunTicks(120);
            if (stunTicks > 0)
            {
                target.stances?.stunner?.StunFor(stunTicks, caster, false, true, false);
            }

            // Mechanoids are stunned but never put into the panic state.
            if (!target.RaceProps.IsMechanoid && target.mindState?.mentalStateHandler != null)
            {
                target.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.PanicFlee, "Overwhelmed by Ghostfreak.", false, false, false, null, false, false, false);
            }

            Ben10AbilityVisualUtility.SpawnLinearFleckTrail(caster.Map, caster.DrawPos, target.DrawPos, Ben10DefOf.Belritec_Ben10_GhostGaze, 3, 0.55f);
            Ben10AbilityVisualUtility.SpawnGhostBurst(target.Map, target.DrawPos, 1f);
            FleckMaker.Static(target.Position, target.Map, FleckDefOf.PsycastAreaEffect, 1.2f);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Building_TemporaryCrystalWall : Building
    {
        /// <summary>
        /// A value of -1 while infiniteLifetime is false means no lifetime has been set yet;
        /// SpawnSetup relies on that pair to apply the default.
        /// </summary>
        private int expireTick = -1;
        private bool infiniteLifetime;

        /// <summary>
        /// A negative value makes the wall permanent; otherwise it expires at least one tick ahead,
        /// e.g. ticks 0 at game tick 1000 gives expireTick 1001.
        /// </summary>
        public void SetLifetime(int ticks)
        {
            infiniteLifetime = ticks < 0;
            expireTick = infiniteLifetime ? -1 : Find.TickManager.TicksGame + Mathf.Max(1, ticks);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // The default applies only if nothing was set before spawning; on reload the saved
            // fields already hold a value, so the expiry is not reset.
            if (expireTick < 0 && !infiniteLifetime)
            {
                SetLifetime(Ben10TuningUtility.GetCrystalWallLifetimeTicks(900));
            }
        }

        protected override void Tick()
        {
            base.Tick();
            if (!infiniteLifetime && expireTick >= 0 && Find.TickManager.TicksGame >= expireTick)
            {
                Destroy(DestroyMode.Vanish);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // These defaults match the unset state, so a save without the fields falls back to the
            // default lifetime on spawn.
            Scribe_Values.Look(ref expireTick, "expireTick", -1);
            Scribe_Values.Look(ref infiniteLifetime, "infiniteLifetime", false);
        }
    }
}
