/*
 * Crystal shard projectile that leaves sparks along its flight. On impact it deals its scaled
 * damage once to the resolved target, shows a shockwave and sparks, makes noise and vanishes.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Belritec.Ben10
{
    public class Projectile_DiamondheadCrystalShard : Projectile_Ben10Tracked
    {
        /// <summary>
        /// Starts far in the past, so the first tick already emits sparks.
        /// </summary>
        private int lastTrailTick = -999;

        protected override void Tick()
        {
            base.Tick();

            // Emits sparks at most once every 3 ticks.
            if (Map != null && Find.TickManager.TicksGame - lastTrailTick >= 3)
            {
                lastTrailTick = Find.TickManager.TicksGame;
                FleckMaker.ThrowMicroSparks(ExactPosition, Map);
            }
        }

        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Thing thing = ResolveHitThing(hitThing);
            if (thing != null && !thing.Destroyed)
            {
                // The def's base damage for this launcher goes through the mod's damage scaling.
                // The angle of -1 gives the hit no direction.
                int damage = Ben10TuningUtility.ScaleDamage(def.projectile.GetDamageAmount(Launcher));
                float armorPenetration = def.projectile.GetArmorPenetration(Launcher);
                thing.TakeDamage(new DamageInfo(def.projectile.damageDef, damage, armorPenetration, -1f, Launcher, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null, true, true));
            }

            if (Map != null)
            {
                // Effects sit on the target's draw position, or on the shard's own position when
                // nothing was hit.
                Ben10AbilityVisualUtility.SpawnStaticFleck(Map, thing?.DrawPos ?? ExactPosition, Ben10DefOf.Belritec_Ben10_GroundShockwave, 0.42f);
                FleckMaker.ThrowMicroSparks(thing?.DrawPos ?? ExactPosition, Map);
            }

            GenClamor.DoClamor(this, 2.1f, ClamorDefOf.Impact);
            // Vanish leaves nothing behind.
            Destroy(DestroyMode.Vanish);
        }
    }
}
