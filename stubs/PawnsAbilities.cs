// Stand-in for RimWorld: verbs (shots, melee hits, ability casts with bursts), abilities with warm-up and cooldown, item use and resurrection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public partial class VerbProperties
    {
        public Type verbClass = typeof(Verb);
        public ThingDef defaultProjectile;
        public float range = 1.42f;
        public float warmupTime;
        public float defaultCooldownTime = 1f;
        public int burstShotCount = 1;
        public int ticksBetweenBurstShots = 10;
        public int meleeDamageBaseAmount = 8;
        public TargetingParameters targetParams = new TargetingParameters();

        public bool IsMeleeAttack => defaultProjectile == null && range <= 1.5f;
    }

    /// <summary>
    /// One way to act on a target: a burst of one or more shots, each done by TryCastShot.
    /// </summary>
    public abstract partial class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public LocalTargetInfo currentTarget;
        public int burstShotsLeft;
        private int ticksToNextBurstShot;

        public Thing Caster => caster;
        public Pawn CasterPawn => caster as Pawn;
        public bool Bursting => burstShotsLeft > 0;
        public bool IsMeleeAttack => verbProps.IsMeleeAttack;

        public virtual int ShotsPerBurst
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => verbProps.burstShotCount;
        }

        /// <summary>
        /// The stub checks distance only, with a floor of 1.5 cells. It does no line-of-sight or
        /// cover test, while RimWorld's verbs check line of sight before a shot.
        /// </summary>
        public virtual bool CanHitTarget(LocalTargetInfo targ)
        {
            return targ.IsValid && caster.Spawned && targ.Cell.DistanceTo(caster.Position) <= Mathf.Max(verbProps.range, 1.5f);
        }

        public bool TryStartCastOn(LocalTargetInfo castTarg)
        {
            if (Bursting || !castTarg.IsValid)
            {
                return false;
            }
            currentTarget = castTarg;
            burstShotsLeft = ShotsPerBurst;
            TryCastNextBurstShot();
            return true;
        }

        private void TryCastNextBurstShot()
        {
            bool cast = caster.Spawned && TryCastShot();
            burstShotsLeft = cast ? burstShotsLeft - 1 : 0;
            ticksToNextBurstShot = verbProps.ticksBetweenBurstShots;
        }

        public void VerbTick()
        {
            if (Bursting && --ticksToNextBurstShot <= 0)
            {
                if (currentTarget.HasThing && (currentTarget.Thing.Destroyed || !currentTarget.Thing.Spawned))
                {
                    burstShotsLeft = 0;
                    return;
                }
                TryCastNextBurstShot();
            }
        }

        protected abstract bool TryCastShot();
    }

    /// <summary>
    /// Fires the verb's projectile at the target.
    /// </summary>
    public partial class Verb_Shoot : Verb
    {
        protected override bool TryCastShot()
        {
            var projectile = (Projectile)GenSpawn.Spawn(ThingMaker.MakeThing(verbProps.defaultProjectile), caster.Position, caster.Map);
            projectile.Launch(caster, currentTarget, currentTarget, ProjectileHitFlags.IntendedTarget);
            return true;
        }
    }

    /// <summary>
    /// A blunt hit on an adjacent target, scaled by the attacker's melee damage factor.
    /// </summary>
    public partial class Verb_MeleeAttack : Verb
    {
        /// <summary>
        /// In this stub the hit always lands when the target is adjacent. It does blunt damage
        /// equal to meleeDamageBaseAmount times MeleeDamageFactor, so 8 × 1.5 gives 12. RimWorld's
        /// melee verb rolls hit and dodge chances and takes its damage from the weapon's or body's
        /// tools instead.
        /// </summary>
        protected override bool TryCastShot()
        {
            Thing target = currentTarget.Thing;
            if (target == null || !target.Position.AdjacentTo8Way(caster.Position))
            {
                return false;
            }
            float amount = verbProps.meleeDamageBaseAmount * caster.GetStatValue(StatDefOf.MeleeDamageFactor);
            target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, amount, 0f, -1f, caster));
            return true;
        }
    }

    public partial class ThingWithComps
    {
        private List<Verb> verbs;

        /// <summary>
        /// The verbs the thing's def lists, made once (a weapon's shot, a turret gun's burst).
        /// </summary>
        public List<Verb> GetVerbs()
        {
            if (verbs == null)
            {
                verbs = new List<Verb>();
                foreach (VerbProperties props in def.verbs ?? new List<VerbProperties>())
                {
                    var verb = (Verb)Activator.CreateInstance(props.verbClass);
                    verb.verbProps = props;
                    verb.caster = this;
                    verbs.Add(verb);
                }
            }
            return verbs;
        }

        public Verb PrimaryVerb => GetVerbs().FirstOrDefault();
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>
    /// An ability's verb: TryCastShot starts the ability's cooldown.
    /// </summary>
    public partial class Verb_CastAbility : Verb
    {
        public Ability ability;

        protected override bool TryCastShot()
        {
            ability?.StartCooldown(ability.def.cooldownTicksRange.RandomInRange);
            return true;
        }
    }

    /// <summary>
    /// A castable ability: aimed with the targeter, warms up, casts its verb, then cools down.
    /// </summary>
    public partial class Ability : IExposable
    {
        public Pawn pawn;
        public AbilityDef def;
        public Verb verb;
        private int cooldownTicks;
        private int warmupTicksLeft = -1;
        private LocalTargetInfo pendingTarget = LocalTargetInfo.Invalid;

        public Ability()
        {
        }

        public Ability(Pawn pawn, AbilityDef def)
        {
            this.pawn = pawn;
            this.def = def;
            MakeVerb();
        }

        public int CooldownTicksRemaining => cooldownTicks;
        public bool OnCooldown => cooldownTicks > 0;

        private void MakeVerb()
        {
            verb = (Verb)Activator.CreateInstance(def.verbProperties.verbClass);
            verb.verbProps = def.verbProperties;
            verb.caster = pawn;
            if (verb is Verb_CastAbility castAbility)
            {
                castAbility.ability = this;
            }
        }

        public void StartCooldown(int ticks)
        {
            cooldownTicks = ticks;
        }

        public AcceptanceReport CanCast
        {
            get
            {
                if (pawn.Downed || pawn.Dead)
                {
                    return pawn.LabelShortCap + " is incapacitated.";
                }
                if (pawn.stances.stunner.Stunned)
                {
                    return pawn.LabelShortCap + " is stunned.";
                }
                if (OnCooldown)
                {
                    return "On cooldown (" + cooldownTicks.ToStringTicksToPeriod() + ").";
                }
                return true;
            }
        }

        /// <summary>
        /// Starts the warm-up toward a target in range; the verb is cast when it ends.
        /// </summary>
        public AcceptanceReport QueueCast(LocalTargetInfo target)
        {
            AcceptanceReport canCast = CanCast;
            if (!canCast.Accepted)
            {
                return canCast;
            }
            if (target.Cell.DistanceTo(pawn.Position) > verb.verbProps.range)
            {
                return "Out of range.";
            }
            // The stub stops the pawn's jobs and runs the warm-up itself on the ability's own
            // tick. RimWorld instead gives the pawn a casting job that does the warm-up.
            pawn.pather.StopDead();
            pawn.jobs.StopAll();
            pendingTarget = target;
            warmupTicksLeft = Mathf.RoundToInt(verb.verbProps.warmupTime * 60f);
            StandInHost.Print(pawn.LabelShortCap + " begins " + def.label + " on " + target + ".");
            if (warmupTicksLeft == 0)
            {
                Cast();
            }
            return true;
        }

        private void Cast()
        {
            warmupTicksLeft = -1;
            LocalTargetInfo target = pendingTarget;
            pendingTarget = LocalTargetInfo.Invalid;
            if (pawn.Spawned && !pawn.Downed && !pawn.stances.stunner.Stunned)
            {
                verb.TryStartCastOn(target);
            }
        }

        public void AbilityTick()
        {
            if (cooldownTicks > 0)
            {
                cooldownTicks--;
            }
            if (warmupTicksLeft > 0 && --warmupTicksLeft == 0)
            {
                Cast();
            }
            verb.VerbTick();
        }

        public Gizmo GetGizmo()
        {
            var command = new Command_Ability { ability = this, defaultLabel = def.LabelCap, defaultDesc = def.description, icon = def.uiIcon };
            AcceptanceReport canCast = CanCast;
            if (!canCast.Accepted)
            {
                command.Disable(canCast.Reason);
            }
            return command;
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref cooldownTicks, "cooldownTicks");
        }

        public void Notify_Loaded(Pawn owner)
        {
            pawn = owner;
            MakeVerb();
        }
    }

    /// <summary>
    /// The button of an ability: a self-only ability casts at once, others wait for a target.
    /// </summary>
    public partial class Command_Ability : Command
    {
        public Ability ability;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            TargetingParameters targetParams = ability.verb.verbProps.targetParams;
            if (targetParams.canTargetSelf && !targetParams.canTargetPawns && !targetParams.canTargetLocations)
            {
                Report(ability.QueueCast(ability.pawn));
                return;
            }
            Find.Targeter.BeginTargeting(targetParams, target => Report(ability.QueueCast(target)), ability.pawn);
        }

        private static void Report(AcceptanceReport report)
        {
            if (!report.Accepted)
            {
                Messages.Message(report.Reason, MessageTypeDefOf.RejectInput, false);
            }
        }
    }

    public partial class Pawn_AbilityTracker : IExposable
    {
        public Pawn pawn;
        public List<Ability> abilities = new List<Ability>();

        public Pawn_AbilityTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public List<Ability> AllAbilitiesForReading => abilities;

        public void GainAbility(AbilityDef def)
        {
            if (GetAbility(def) == null)
            {
                abilities.Add(new Ability(pawn, def));
            }
        }

        public void RemoveAbility(AbilityDef def)
        {
            abilities.RemoveAll(a => a.def == def);
        }

        public Ability GetAbility(AbilityDef def) => abilities.FirstOrDefault(a => a.def == def);

        public void AbilitiesTick()
        {
            foreach (Ability ability in abilities.ToList())
            {
                ability.AbilityTick();
            }
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            return abilities.Select(a => a.GetGizmo()).ToList();
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref abilities, "abilities", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                abilities ??= new List<Ability>();
                foreach (Ability ability in abilities)
                {
                    ability.Notify_Loaded(pawn);
                }
            }
        }
    }

    public partial class CompProperties_Usable : CompProperties
    {
        public JobDef useJob;
        public string useLabel;

        public CompProperties_Usable()
        {
            compClass = typeof(CompUsable);
        }
    }

    /// <summary>
    /// An item a pawn can use; using it runs every use effect on the item.
    /// </summary>
    public partial class CompUsable : ThingComp
    {
        public CompProperties_Usable Props => (CompProperties_Usable)props;

        public AcceptanceReport CanBeUsedBy(Pawn p)
        {
            foreach (CompUseEffect effect in parent.AllComps.OfType<CompUseEffect>())
            {
                AcceptanceReport report = effect.CanBeUsedBy(p);
                if (!report.Accepted)
                {
                    return report;
                }
            }
            return true;
        }

        public void UsedBy(Pawn p)
        {
            if (!CanBeUsedBy(p).Accepted)
            {
                return;
            }
            StandInHost.Print(p.LabelShortCap + " uses " + parent.LabelShort + ".");
            foreach (CompUseEffect effect in parent.AllComps.OfType<CompUseEffect>().ToList())
            {
                effect.DoEffect(p);
            }
        }
    }

    public partial class CompProperties_UseEffect : CompProperties
    {
    }

    public partial class CompUseEffect : ThingComp
    {
        public virtual void DoEffect(Pawn usedBy)
        {
        }

        public virtual AcceptanceReport CanBeUsedBy(Pawn p)
        {
            return true;
        }
    }

    public partial class ResurrectionParams
    {
    }

    public static partial class ResurrectionUtility
    {
        /// <summary>
        /// Brings a dead pawn back: its corpse is replaced by the living pawn, injuries healed.
        /// </summary>
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            // This stub never reads parms, while RimWorld's TryResurrect reads its options.
            if (!pawn.Dead)
            {
                return false;
            }
            Corpse corpse = pawn.Corpse;
            Map map = corpse?.MapHeld;
            IntVec3 cell = corpse?.PositionHeld ?? IntVec3.Invalid;
            corpse?.GetDirectlyHeldThings().Remove(pawn);
            corpse?.Destroy(DestroyMode.Vanish);
            pawn.health.Notify_Resurrected();
            if (map != null)
            {
                GenSpawn.Spawn(pawn, cell, map);
            }
            StandInHost.Print(pawn.LabelShortCap + " is resurrected.");
            return true;
        }
    }
}
