/*
 * Implements the casting logic behind the transformed forms' abilities. Most verbs' TryCastShot
 * checks the caster and target, then applies damage, stuns, repairs or movement, spawns effects
 * through the visual utility, and on success returns through FinalizeAbilityCast, which reapplies
 * the stored draft state and starts the ability's cooldown. Projectile verbs make a tracked projectile, record the clicked thing as
 * its guaranteed target, spawn it at the caster and launch it. On impact the projectile falls back
 * to that target when nothing was hit. Dash-style abilities share DashToCell, which moves the pawn
 * by despawning and respawning it between a draft-state sync and a reapply. Most damage amounts,
 * radii and stun or effect durations are passed through tuning scaling before use.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Belritec.Ben10
{
    /// <summary>
    /// Base for projectiles that should still land on the clicked target when the flight reports no
    /// hit; subclasses call ResolveHitThing at the start of Impact.
    /// </summary>
    public abstract class Projectile_Ben10Tracked : Projectile
    {
        /// <summary>
        /// Saved by reference in ExposeData, so the fallback target survives a save and reload
        /// mid-flight.
        /// </summary>
        protected Thing guaranteedTarget;

        public void SetGuaranteedTarget(Thing target)
        {
            guaranteedTarget = target;
        }

        /// <summary>
        /// A real hit always wins; the stored target is used only when hitThing is null, and then
        /// wherever it now stands, as long as it is still spawned on this projectile's map. A
        /// target that died, despawned or changed maps yields null, and the caller then treats the
        /// impact as a miss.
        /// </summary>
        protected Thing ResolveHitThing(Thing hitThing)
        {
            if (hitThing != null)
            {
                return hitThing;
            }

            if (guaranteedTarget != null && !guaranteedTarget.Destroyed && guaranteedTarget.Spawned && guaranteedTarget.Map == Map)
            {
                return guaranteedTarget;
            }

            return null;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // References must be scribed after base data so the projectile's own fields load
            // first; a null target saves and loads as null.
            Scribe_References.Look(ref guaranteedTarget, "guaranteedTarget");
        }
    }

    public class Projectile_HeatblastFirebolt : Projectile_Ben10Tracked
    {
        /// <summary>
        /// Starts far in the past so the first tick's difference is at least 2 and a trail fleck
        /// appears immediately.
        /// </summary>
        private int lastTrailTick = -999;

        protected override void Tick()
        {
            base.Tick();
            // Throttles the trail to one fleck every 2 game ticks; for example, ticks 100, 102 and
            // 104 spawn flecks and 101 and 103 do not.
            if (Map != null && Find.TickManager.TicksGame - lastTrailTick >= 2)
            {
                lastTrailTick = Find.TickManager.TicksGame;
                Ben10AbilityVisualUtility.SpawnStaticFleck(Map, ExactPosition, Ben10DefOf.Belritec_Ben10_FireTrail, 0.42f);
            }
        }

        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Thing target = ResolveHitThing(hitThing);
            // Fire and effects centre on the target's cell when there is one, otherwise on the
            // cell where the projectile stopped.
            IntVec3 splashCell = target?.Position ?? Position;
            if (target != null && !target.Destroyed)
            {
                // Damage comes from the projectile def for this launcher and is then scaled; it is
                // applied directly instead of through the base impact, so this method must also
                // destroy the projectile itself.
                int damage = Ben10TuningUtility.ScaleDamage(def.projectile.GetDamageAmount(Launcher));
                float ap = def.projectile.GetArmorPenetration(Launcher);
                target.TakeDamage(new DamageInfo(def.projectile.damageDef, damage, ap, -1f, Launcher));
            }

            if (Map != null)
            {
                // Fire is attempted even on a miss, so a bolt aimed at an empty cell still tries
                // to ignite it.
                FireUtility.TryStartFireIn(splashCell, Map, 0.65f, Launcher);
                Ben10AbilityVisualUtility.SpawnFireBurst(Map, target != null ? target.DrawPos : ExactPosition, 0.95f);
                FleckMaker.ThrowMicroSparks(target != null ? target.DrawPos : ExactPosition, Map);
            }

            GenClamor.DoClamor(this, 2.6f, ClamorDefOf.Impact);
            // Vanish removes the projectile without leaving remains; skipping this would leave it
            // spawned after impact.
            Destroy(DestroyMode.Vanish);
        }
    }

    public class Projectile_StinkflyGoopSpit : Projectile_Ben10Tracked
    {
        /// <summary>
        /// Same throttling scheme as the firebolt trail, but at one fleck every 3 ticks.
        /// </summary>
        private int lastTrailTick = -999;

        protected override void Tick()
        {
            base.Tick();
            if (Map != null && Find.TickManager.TicksGame - lastTrailTick >= 3)
            {
                lastTrailTick = Find.TickManager.TicksGame;
                Ben10AbilityVisualUtility.SpawnStaticFleck(Map, ExactPosition, Ben10DefOf.Belritec_Ben10_GoopBurst, 0.3f);
            }
        }

        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Thing target = ResolveHitThing(hitThing);
            if (target != null && !target.Destroyed)
            {
                int damage = Ben10TuningUtility.ScaleDamage(def.projectile.GetDamageAmount(Launcher));
                float ap = def.projectile.GetArmorPenetration(Launcher);
                target.TakeDamage(new DamageInfo(def.projectile.damageDef, damage, ap, -1f, Launcher));
                if (target is Pawn pawn)
                {
                    // Only pawns are stunned; the scaled base of 45 ticks is checked because a
                    // result of zero or less skips the stun entirely.
                    int stunTicks = Ben10TuningUtility.ScaleStunTicks(45);
                    if (stunTicks > 0)
                    {
                        pawn.stances?.stunner?.StunFor(stunTicks, Launcher, addBattleLog: false, showMote: true);
                    }
                }
            }

            if (Map != null)
            {
                Ben10AbilityVisualUtility.SpawnGoopBurst(Map, target != null ? target.DrawPos : ExactPosition, 0.9f);
            }

            GenClamor.DoClamor(this, 2.1f, ClamorDefOf.Impact);
            Destroy(DestroyMode.Vanish);
        }
    }

    internal static class Ben10AbilityUtility
    {
        /// <summary>
        /// Compared against the active form's defName to decide whether the speed form is the one
        /// currently active.
        /// </summary>
        private const string Xlr8FormDefName = "Belritec_Form_XLR8";

        /// <summary>
        /// Returns false without side effects when the pawn has no map or the destination is
        /// invalid, out of bounds or not standable; otherwise the pawn is teleported, not walked,
        /// the cast ability's cooldown starts and true is returned.
        /// </summary>
        public static bool DashToCell(Pawn pawn, IntVec3 destination, float dustSize, Color dustColor)
        {
            if (pawn?.Map == null || !destination.IsValid || !destination.InBounds(pawn.Map) || !destination.Standable(pawn.Map))
            {
                return false;
            }

            Map map = pawn.Map;
            Vector3 origin = pawn.DrawPos;
            Vector3 end = destination.ToVector3Shifted();

            // Draft state is synced before the pawn leaves the map and reapplied after it is back,
            // so drafted status carries across the despawn and respawn; stopping the pather and
            // jobs first keeps old orders from continuing at the new cell.
            TransformationUtility.SyncStoredDraftState(pawn);
            pawn.pather?.StopDead();
            pawn.jobs?.StopAll();
            Ben10AbilityVisualUtility.SpawnDashTrail(map, origin, end, dustSize, dustColor);
            // The trail is spawned before the despawn because it is drawn from the pawn's old draw
            // position to the destination.
            pawn.DeSpawn(DestroyMode.Vanish);
            GenSpawn.Spawn(pawn, destination, map, pawn.Rotation, WipeMode.Vanish);
            // The arrival fleck size is clamped to 0.7 to 1.4: a dust size of 1.8 gives 1.4, while
            // 1.2 stays 1.2.
            Ben10AbilityVisualUtility.SpawnStaticFleck(map, pawn.DrawPos, Ben10DefOf.Belritec_Ben10_SpeedTrail, Mathf.Clamp(dustSize, 0.7f, 1.4f));
            TransformationUtility.ReapplyStoredDraftState(pawn);
            StartCastCooldown(pawn);
            return true;
        }

        /// <summary>
        /// Success path shared by most verbs: it reapplies the stored draft state, starts the
        /// cast ability's cooldown and always reports the cast as succeeded.
        /// </summary>
        public static bool FinalizeAbilityCast(Pawn pawn)
        {
            TransformationUtility.ReapplyStoredDraftState(pawn);
            StartCastCooldown(pawn);
            return true;
        }

        /// <summary>
        /// The verbs override TryCastShot without the base call that starts the cooldown, so the
        /// ability whose verb is casting starts its tuned cooldown here.
        /// </summary>
        private static void StartCastCooldown(Pawn pawn)
        {
            var ability = pawn?.abilities?.AllAbilitiesForReading.FirstOrDefault(a => a.verb != null && a.verb.Bursting);
            ability?.StartCooldown(ability.def.cooldownTicksRange.RandomInRange);
        }

        public static bool IsXlr8Active(Pawn pawn)
        {
            return TransformationUtility.GetActiveTransformation(pawn)?.ActiveForm?.defName == Xlr8FormDefName;
        }

        /// <summary>
        /// Produces a flat unit vector from the caster toward a thing's draw position or a cell's
        /// centre; a target that is neither a thing nor an in-bounds cell fails.
        /// </summary>
        public static bool TryGetDirectionToTarget(Pawn caster, LocalTargetInfo target, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (caster?.Map == null || !target.IsValid)
            {
                return false;
            }

            Vector3 targetPos;
            if (target.HasThing && target.Thing != null)
            {
                targetPos = target.Thing.DrawPos;
            }
            else if (target.Cell.IsValid && target.Cell.InBounds(caster.Map))
            {
                targetPos = target.Cell.ToVector3Shifted();
            }
            else
            {
                return false;
            }

            Vector3 delta = targetPos - caster.DrawPos;
            // Height is zeroed so the direction lies on the ground plane only.
            delta.y = 0f;
            // A squared length under 0.01 means the target is within 0.1 cells, too close to
            // normalize reliably, so the caller gets false instead of a zero vector.
            if (delta.sqrMagnitude < 0.01f)
            {
                return false;
            }

            direction = delta.normalized;
            return true;
        }

        /// <summary>
        /// Returns null when the caster has no map or no match is found within the radius.
        /// </summary>
        public static Pawn GetClosestHostilePawn(Pawn caster, float radius)
        {
            if (caster?.Map == null)
            {
                return null;
            }

            // Only pawns the caster can reach at deadly danger count, and the filter also drops
            // the caster, non-hostiles and downed pawns.
            return GenClosest.ClosestThingReachable(caster.Position, caster.Map,
                ThingRequest.ForGroup(ThingRequestGroup.Pawn), PathEndMode.ClosestTouch,
                TraverseParms.For(caster, Danger.Deadly), radius,
                thing => thing is Pawn other && other != caster && other.HostileTo(caster) && !other.Downed) as Pawn;
        }
    }

    public class Verb_HeatblastFirebolt : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null || !currentTarget.IsValid)
            {
                return false;
            }

            // A thing target also yields its cell here, so both thing and ground targets pass this
            // bounds check.
            IntVec3 targetCell = currentTarget.Cell;
            if (!targetCell.IsValid || !targetCell.InBounds(caster.Map))
            {
                return false;
            }

            Projectile_HeatblastFirebolt projectile = ThingMaker.MakeThing(Ben10DefOf.Belritec_Ben10_FireboltProjectile) as Projectile_HeatblastFirebolt;
            if (projectile == null)
            {
                return false;
            }

            // May be null for a ground target, in which case the projectile has no fallback target
            // and can simply miss.
            projectile.SetGuaranteedTarget(currentTarget.Thing);
            Ben10AbilityVisualUtility.SpawnFireBurst(caster.Map, caster.DrawPos, 0.55f);
            GenSpawn.Spawn(projectile, caster.PositionHeld, caster.MapHeld);
            // The guaranteed target must be set before launch so that it is in place by the time
            // any impact occurs.
            projectile.Launch(caster, currentTarget, currentTarget, ProjectileHitFlags.IntendedTarget, false);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_HeatblastFlameCone : Verb_CastAbility
    {
        /// <summary>
        /// The angle is the full cone width, split evenly on either side of the aim direction.
        /// </summary>
        private const float ConeRadius = 4.5f;
        private const float ConeAngle = 80f;

        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null)
            {
                return false;
            }

            if (!Ben10AbilityUtility.TryGetDirectionToTarget(caster, currentTarget, out Vector3 direction))
            {
                return false;
            }

            // The flat direction is projected onto the x/z ground plane so that angles are
            // measured in 2D.
            Vector2 dir2D = new Vector2(direction.x, direction.z);
            float radius = Ben10TuningUtility.ScaleArea(ConeRadius);
            float damage = Ben10TuningUtility.ScaleDamage(12f);
            foreach (Thing thing in GenRadial.RadialDistinctThingsAround(caster.Position, caster.Map, radius, useCenter: true))
            {
                if (!(thing is Pawn target) || target == caster || !target.HostileTo(caster))
                {
                    continue;
                }

                // Angles use cell positions, not draw positions; a hostile on the caster's own
                // cell gives a zero vector, which Unity's Vector2.Angle reports as 0, so that pawn
                // counts as inside the cone.
                Vector3 delta = (target.Position - caster.Position).ToVector3();
                // With an 80-degree cone the limit is 40 degrees: a hostile 30 degrees off the aim
                // line is burned, while one 50 degrees off is skipped.
                float angle = Vector2.Angle(dir2D, new Vector2(delta.x, delta.z));
                if (angle > ConeAngle * 0.5f)
                {
                    continue;
                }

                target.TakeDamage(new DamageInfo(DamageDefOf.Flame, damage, 0f, -1f, caster));
                FireUtility.TryStartFireIn(target.Position, caster.Map, 0.5f, caster);
            }

            // Places three bursts along the aim line, at 1.5, 2.2 and 2.9 cells out, with sizes
            // 0.70, 0.85 and 1.00.
            for (int i = 1; i <= 3; i++)
            {
                Vector3 origin = caster.DrawPos + new Vector3(dir2D.x, 0f, dir2D.y) * (0.8f + i * 0.7f);
                Ben10AbilityVisualUtility.SpawnFireBurst(caster.Map, origin, 0.55f + i * 0.15f);
            }

            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_CrystalShard : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null || !currentTarget.IsValid)
            {
                return false;
            }

            Thing target = currentTarget.Thing;
            Projectile_DiamondheadCrystalShard projectile = ThingMaker.MakeThing(Ben10DefOf.Belritec_Ben10_CrystalShardProjectile) as Projectile_DiamondheadCrystalShard;
            // Unlike the firebolt and goop spit, this ability needs a thing target; a ground click
            // fails here.
            if (target == null || projectile == null)
            {
                return false;
            }

            projectile.SetGuaranteedTarget(target);
            Ben10AbilityVisualUtility.SpawnStaticFleck(caster.Map, caster.DrawPos, Ben10DefOf.Belritec_Ben10_GroundShockwave, 0.35f);
            GenSpawn.Spawn(projectile, caster.PositionHeld, caster.MapHeld);
            projectile.Launch(caster, currentTarget, currentTarget, ProjectileHitFlags.IntendedTarget, false);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_CrystalWall : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            // Always fails, because this verb only tells the player that the ability is placed
            // through a separate command.
            Messages.Message("Crystal Wall now uses Diamondhead's two-click line placement command.", MessageTypeDefOf.RejectInput, historical: false);
            return false;
        }
    }

    public class Verb_XLR8Dash : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            // Succeeds or fails purely on DashToCell, which reapplies the draft state itself.
            return Ben10AbilityUtility.DashToCell(CasterPawn, currentTarget.Cell, 1.4f, Color.cyan);
        }
    }

    public class Verb_XLR8BlitzStrike : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Pawn target = currentTarget.Thing as Pawn;
            if (caster?.Map == null || target == null || target.Downed)
            {
                return false;
            }

            // Lands the caster on a random standable cell within one cell of the target; if none
            // is found it aims at the target's own cell and leaves validity to DashToCell.
            if (!CellFinder.TryFindRandomCellNear(target.Position, caster.Map, 1, cell => cell.Standable(caster.Map), out IntVec3 dest))
            {
                dest = target.Position;
            }

            // If the dash fails, no damage or stun is applied.
            if (!Ben10AbilityUtility.DashToCell(caster, dest, 1.6f, Color.cyan))
            {
                return false;
            }

            target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, Ben10TuningUtility.ScaleDamage(14f), 0.2f, -1f, caster));
            // A scaled result of zero or less skips the stun.
            int stunTicks = Ben10TuningUtility.ScaleStunTicks(45);
            if (stunTicks > 0)
            {
                target.stances?.stunner?.StunFor(stunTicks, caster, addBattleLog: false, showMote: true);
            }
            Ben10AbilityVisualUtility.SpawnShockwave(caster.Map, target.Position, 0.65f, Color.cyan, 0.8f, 4);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_GreyMatterInstantFix : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Thing target = currentTarget.Thing;
            if (caster == null || target == null)
            {
                return false;
            }

            // Mechanoids are handled here and never reach the hit-point branch, even when they
            // have no injury to heal.
            if (target is Pawn mech && mech.RaceProps.IsMechanoid)
            {
                // Only the single most severe injury is healed; ties keep the first in list order.
                Hediff_Injury injury = mech.health.hediffSet.hediffs.OfType<Hediff_Injury>().OrderByDescending(entry => entry.Severity).FirstOrDefault();
                if (injury != null)
                {
                    injury.Heal(Ben10TuningUtility.ScaleRepair(18f));
                }
                // The cast succeeds even if the mechanoid had no injury.
                Ben10AbilityVisualUtility.SpawnEmpBurst(caster.Map, mech.DrawPos, 0.7f);
                return Ben10AbilityUtility.FinalizeAbilityCast(caster);
            }

            if (target.def.useHitPoints)
            {
                // Adds the rounded scaled repair, capped at max hit points: at 150/200 a repair of
                // 80 yields 200, not 230.
                target.HitPoints = Mathf.Min(target.MaxHitPoints, target.HitPoints + Mathf.RoundToInt(Ben10TuningUtility.ScaleRepair(80f)));
                Ben10AbilityVisualUtility.SpawnEmpBurst(caster.Map, target.DrawPos, 0.8f);
                return Ben10AbilityUtility.FinalizeAbilityCast(caster);
            }

            // Targets that are neither mechanoids nor things with hit points cannot be repaired.
            return false;
        }
    }

    public class Verb_GreyMatterOverride : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Thing target = currentTarget.Thing;
            if (caster == null || target == null)
            {
                return false;
            }

            // Only turret guns and mechanoid pawns qualify; they receive a single EMP damage
            // instance of amount 1, and all other targets fail the cast.
            if (target is Building_TurretGun || (target is Pawn mech && mech.RaceProps.IsMechanoid))
            {
                target.TakeDamage(new DamageInfo(Ben10DefOf.EMP, 1f, 0f, -1f, caster));
                Ben10AbilityVisualUtility.SpawnEmpBurst(caster.Map, target.DrawPos, 0.95f);
                return Ben10AbilityUtility.FinalizeAbilityCast(caster);
            }

            return false;
        }
    }

    public class Verb_MergeTechnology : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Thing target = currentTarget.Thing;
            if (caster == null || target == null)
            {
                return false;
            }

            // Without the game component there is nothing to record the merge in, so the cast
            // fails with a message.
            if (!Ben10GameComponent.TryGetCurrent(out Ben10GameComponent component))
            {
                Messages.Message("Ben 10 manager component was not available.", MessageTypeDefOf.RejectInput, historical: false);
                return false;
            }

            // The map is read first, because a started merge takes the caster off it.
            Map map = caster.Map;
            // The component decides whether the merge is allowed; an empty failure reason fails
            // the cast without any message.
            if (!component.StartMerge(caster, target, out string failureReason))
            {
                if (!failureReason.NullOrEmpty())
                {
                    Messages.Message(failureReason, MessageTypeDefOf.RejectInput, historical: false);
                }
                return false;
            }

            Ben10AbilityVisualUtility.SpawnEmpBurst(map, caster.DrawPos, 0.8f);
            Ben10AbilityVisualUtility.SpawnEmpBurst(map, target.DrawPos, 1.05f);
            Messages.Message("Upgrade merged with " + target.LabelShortCap + ".", target, MessageTypeDefOf.PositiveEvent);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_WildmuttPounce : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Pawn target = currentTarget.Thing as Pawn;
            if (caster?.Map == null || target == null || target.Downed)
            {
                return false;
            }

            // Uses the same landing-cell search and fallback as the blitz strike, with a different
            // damage type, amount and stun length.
            if (!CellFinder.TryFindRandomCellNear(target.Position, caster.Map, 1, cell => cell.Standable(caster.Map), out IntVec3 dest))
            {
                dest = target.Position;
            }

            // A failed dash leaves the target untouched.
            if (!Ben10AbilityUtility.DashToCell(caster, dest, 1.8f, new Color(0.95f, 0.62f, 0.18f)))
            {
                return false;
            }

            target.TakeDamage(new DamageInfo(DamageDefOf.Cut, Ben10TuningUtility.ScaleDamage(18f), 0.2f, -1f, caster));
            int stunTicks = Ben10TuningUtility.ScaleStunTicks(60);
            if (stunTicks > 0)
            {
                target.stances?.stunner?.StunFor(stunTicks, caster, addBattleLog: false, showMote: true);
            }
            Ben10AbilityVisualUtility.SpawnShockwave(caster.Map, target.Position, 0.7f, new Color(0.95f, 0.62f, 0.18f), 0.9f, 4);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_WildmuttFeralRoar : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null)
            {
                return false;
            }

            // The radius and stun length are scaled once, before the loop, so every affected pawn
            // gets the same values.
            float radius = Ben10TuningUtility.ScaleArea(5.5f);
            int stunTicks = Ben10TuningUtility.ScaleStunTicks(90);
            foreach (Thing thing in GenRadial.RadialDistinctThingsAround(caster.Position, caster.Map, radius, useCenter: true))
            {
                if (!(thing is Pawn target) || target == caster || !target.HostileTo(caster))
                {
                    continue;
                }

                if (stunTicks > 0)
                {
                    target.stances?.stunner?.StunFor(stunTicks, caster, addBattleLog: false, showMote: true);
                }

                // Mechanoids are only stunned; other hostiles with a mental state handler are also
                // asked to start panic flight, which the handler may refuse.
                if (!target.RaceProps.IsMechanoid && target.mindState?.mentalStateHandler != null)
                {
                    target.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.PanicFlee, "Terrified by Wildmutt.");
                }
            }

            Ben10AbilityVisualUtility.SpawnShockwave(caster.Map, caster.Position, 1.15f, new Color(0.95f, 0.62f, 0.18f), 1.1f, 6);
            FleckMaker.Static(caster.Position, caster.Map, FleckDefOf.PsycastAreaEffect, 1.8f);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_StinkflyGoopSpit : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null || !currentTarget.IsValid)
            {
                return false;
            }

            IntVec3 targetCell = currentTarget.Cell;
            if (!targetCell.IsValid || !targetCell.InBounds(caster.Map))
            {
                return false;
            }

            Projectile_StinkflyGoopSpit projectile = ThingMaker.MakeThing(Ben10DefOf.Belritec_Ben10_GoopSpitProjectile) as Projectile_StinkflyGoopSpit;
            if (projectile == null)
            {
                return false;
            }

            // As with the firebolt, a ground target leaves this null and the spit can miss.
            projectile.SetGuaranteedTarget(currentTarget.Thing);
            Ben10AbilityVisualUtility.SpawnGoopBurst(caster.Map, caster.DrawPos, 0.5f);
            GenSpawn.Spawn(projectile, caster.PositionHeld, caster.MapHeld);
            projectile.Launch(caster, currentTarget, currentTarget, ProjectileHitFlags.IntendedTarget, false);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_StinkflyWingDash : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            // A plain dash whose only differences from the other dashes are the trail size and
            // colour.
            return Ben10AbilityUtility.DashToCell(CasterPawn, currentTarget.Cell, 1.2f, new Color(0.62f, 0.95f, 0.24f));
        }
    }

    public class Verb_RipjawsRendBite : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            Thing target = currentTarget.Thing;
            if (caster == null || target == null)
            {
                return false;
            }

            // Any thing can be bitten, but only pawns are stunned afterwards.
            target.TakeDamage(new DamageInfo(DamageDefOf.Cut, Ben10TuningUtility.ScaleDamage(24f), 0.3f, -1f, caster));
            if (target is Pawn pawn)
            {
                int stunTicks = Ben10TuningUtility.ScaleStunTicks(45);
                if (stunTicks > 0)
                {
                    pawn.stances?.stunner?.StunFor(stunTicks, caster, addBattleLog: false, showMote: true);
                }
            }

            // The flash uses the caster's map, since a target destroyed by the bite may no longer
            // have one.
            FleckMaker.Static(target.Position, caster.Map, FleckDefOf.ExplosionFlash, 0.95f);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }

    public class Verb_RipjawsWaterRush : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            // A plain dash; its success depends entirely on DashToCell's checks.
            return Ben10AbilityUtility.DashToCell(CasterPawn, currentTarget.Cell, 1.6f, new Color(0.18f, 0.72f, 0.98f));
        }
    }

    public class Verb_GhostPhase : Verb_CastAbility
    {
        protected override bool TryCastShot()
        {
            Pawn caster = CasterPawn;
            if (caster?.Map == null)
            {
                return false;
            }

            // The base of 300 ticks, five seconds at 60 ticks per second, is scaled before the
            // phase effect is applied to the caster.
            GhostPhaseUtility.ApplyGhostPhase(caster, Ben10TuningUtility.ScaleEffectDurationTicks(300));
            Ben10AbilityVisualUtility.SpawnGhostBurst(caster.Map, caster.DrawPos, 0.95f);
            FleckMaker.Static(caster.Position, caster.Map, FleckDefOf.PsycastAreaEffect, 1.5f);
            return Ben10AbilityUtility.FinalizeAbilityCast(caster);
        }
    }
}
