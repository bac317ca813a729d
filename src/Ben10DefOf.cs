/*
 * Binds the add-on's hediff, thing, ability, fleck, form, sound and damage definitions to static
 * fields, which the game fills in after defs load because the class carries the DefOf attribute.
 * Other code, such as the visual helpers, reads these fields directly instead of looking defs up
 * by name.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Belritec.Ben10
{
    [DefOf]
    public static class Ben10DefOf
    {
        /// <summary>
        /// Each field name doubles as a defName, so renaming a field without renaming the matching
        /// def breaks its binding.
        /// </summary>
        public static HediffDef Belritec_Ben10_OmnitrixBond;
        public static HediffDef Belritec_Ben10_TransformState;
        public static HediffDef Belritec_Ben10_TransformCooldown;
        public static HediffDef Belritec_Ben10_GhostPhase;
        public static HediffDef Belritec_Ben10_HijackedMech;
        public static ThingDef Belritec_Ben10_Omnitrix;
        public static ThingDef Belritec_Ben10_TitanLeapFlyer;
        public static ThingDef Belritec_Ben10_CrystalWall;
        public static ThingDef Belritec_Ben10_CrystalShardProjectile;
        public static ThingDef Belritec_Ben10_FireboltProjectile;
        public static ThingDef Belritec_Ben10_GoopSpitProjectile;
        public static AbilityDef Belritec_Ability_CrystalWall;
        public static FleckDef Belritec_Ben10_TransformFlash;
        public static FleckDef Belritec_Ben10_GroundShockwave;
        public static FleckDef Belritec_Ben10_FireTrail;
        public static FleckDef Belritec_Ben10_GoopBurst;
        public static FleckDef Belritec_Ben10_SpeedTrail;
        public static FleckDef Belritec_Ben10_GhostGaze;
        public static FleckDef Belritec_Ben10_EMPBurst;
        public static FormDef Belritec_Form_FourArms;
        public static FormDef Belritec_Form_Heatblast;
        public static FormDef Belritec_Form_Diamondhead;
        public static FormDef Belritec_Form_XLR8;
        public static FormDef Belritec_Form_GreyMatter;
        public static FormDef Belritec_Form_Upgrade;
        public static FormDef Belritec_Form_Wildmutt;
        public static FormDef Belritec_Form_Stinkfly;
        public static FormDef Belritec_Form_Ripjaws;
        public static FormDef Belritec_Form_Ghostfreak;
        public static FormDef Belritec_Form_AlienX;
        public static SoundDef Belritec_Ben10_Change;
        public static SoundDef Belritec_Ben10_Transform;
        public static SoundDef Belritec_Ben10_OutOfTime;
        /// <summary>
        /// Unlike the other fields, this name carries no add-on prefix, so it binds whatever def is
        /// named EMP.
        /// </summary>
        public static DamageDef EMP;

        static Ben10DefOf()
        {
            // This call lets the game flag any read of these fields that happens before they have
            // been bound.
            DefOfHelper.EnsureInitializedInCtor(typeof(Ben10DefOf));
        }
    }
}
