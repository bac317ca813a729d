// Stand-in for RimWorld: thing holders, buildings (turret, trap, benches, power), corpses, projectiles, flyers and skyfallers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public partial interface IThingHolder
    {
        IThingHolder ParentHolder { get; }

        ThingOwner GetDirectlyHeldThings();

        void GetChildHolders(List<IThingHolder> outChildren);
    }

    /// <summary>
    /// A list of things held by an owner, off the map.
    /// </summary>
    public abstract partial class ThingOwner : IExposable
    {
        public IThingHolder Owner { get; protected set; }

        public abstract int Count { get; }

        public abstract bool TryAdd(Thing item, bool canMergeWithExistingStacks = true);

        public abstract bool Remove(Thing item);

        public abstract bool Contains(Thing item);

        public abstract IEnumerable<Thing> AllThings { get; }

        public abstract void ExposeData();
    }

    public partial class ThingOwner<T> : ThingOwner where T : Thing
    {
        private List<T> innerList = new List<T>();

        public ThingOwner()
        {
        }

        public ThingOwner(IThingHolder owner)
        {
            Owner = owner;
        }

        public override int Count => innerList.Count;
        public override IEnumerable<Thing> AllThings => innerList;
        public List<T> InnerListForReading => innerList;

        /// <summary>
        /// This stub ignores canMergeWithExistingStacks and never merges stacks. It also moves a
        /// thing held elsewhere out of its old owner without a word. RimWorld merges stacks, and it
        /// refuses with a warning a thing that is already in another container.
        /// </summary>
        public override bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (!(item is T t) || item.Spawned || innerList.Contains(t))
            {
                return false;
            }
            item.holdingOwner?.Remove(item);
            innerList.Add(t);
            item.holdingOwner = this;
            return true;
        }

        public override bool Remove(Thing item)
        {
            if (item is T t && innerList.Remove(t))
            {
                item.holdingOwner = null;
                return true;
            }
            return false;
        }

        public override bool Contains(Thing item) => item is T t && innerList.Contains(t);

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                innerList ??= new List<T>();
                foreach (T t in innerList)
                {
                    t.holdingOwner = this;
                }
            }
        }
    }

    public static partial class ThingOwnerUtility
    {
        public static void AppendThingHoldersFromThings(List<IThingHolder> outThingsHolders, ThingOwner container)
        {
            if (container != null)
            {
                outThingsHolders.AddRange(container.AllThings.OfType<IThingHolder>());
            }
        }
    }

    public partial class Building : ThingWithComps
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> GetGizmos()
        {
            return base.GetGizmos();
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            if (def.useHitPoints && HitPoints < 0)
            {
                HitPoints = MaxHitPoints;
            }
            base.SpawnSetup(map, respawningAfterLoad);
        }
    }

    /// <summary>
    /// A dead pawn lying on the map.
    /// </summary>
    public partial class Corpse : ThingWithComps, IThingHolder
    {
        private ThingOwner<Pawn> innerContainer;

        public Corpse()
        {
            innerContainer = new ThingOwner<Pawn>(this);
        }

        public Pawn InnerPawn
        {
            get => innerContainer.InnerListForReading.FirstOrDefault();
            set
            {
                innerContainer.TryAdd(value);
            }
        }

        public override string Label => InnerPawn != null ? InnerPawn.LabelShort + " (corpse)" : base.Label;

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
        }

        /// <summary>
        /// A destroyed corpse takes its dead pawn out of the game with it.
        /// </summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            Pawn pawn = InnerPawn;
            base.Destroy(mode);
            pawn?.Destroy(DestroyMode.Vanish);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    public enum ProjectileHitFlags { None = 0, IntendedTarget = 1, NonTargetPawns = 2, All = 3 }

    /// <summary>
    /// Flies in a straight line from its launcher to its target at its def's speed, then impacts.
    /// </summary>
    public partial class Projectile : ThingWithComps
    {
        protected Vector3 origin;
        protected Vector3 destination;
        protected LocalTargetInfo usedTarget;
        protected LocalTargetInfo intendedTarget;
        protected Thing launcher;
        protected int ticksToImpact;
        private int startingTicksToImpact;

        public Thing Launcher => launcher;
        public LocalTargetInfo IntendedTarget => intendedTarget;

        public Vector3 ExactPosition
        {
            get
            {
                float t = startingTicksToImpact <= 0 ? 1f : 1f - (float)ticksToImpact / startingTicksToImpact;
                return Vector3.Lerp(origin, destination, t);
            }
        }

        public override Vector3 DrawPos => ExactPosition;

        public void Launch(Thing launcher, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            Launch(launcher, Position.ToVector3Shifted(), usedTarget, intendedTarget, hitFlags, preventFriendlyFire, equipment, targetCoverDef);
        }

        /// <summary>
        /// This stub ignores hitFlags, preventFriendlyFire, equipment and targetCoverDef. The shot
        /// always flies straight to the used target's cell and never misses or strikes anything on
        /// the way, unlike RimWorld, where a projectile can miss and hitFlags limit what else it
        /// may hit.
        /// </summary>
        public void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            this.launcher = launcher;
            this.origin = origin;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
            destination = usedTarget.Cell.ToVector3Shifted();
            float distance = (destination - origin).magnitude;
            startingTicksToImpact = ticksToImpact = Mathf.Max(1, Mathf.CeilToInt(distance / (def.projectile.speed / 100f)));
        }

        protected override void Tick()
        {
            base.Tick();
            if (ticksToImpact <= 0)
            {
                return;
            }
            ticksToImpact--;
            IntVec3 cell = ExactPosition.ToIntVec3();
            if (cell != Position && cell.InBounds(Map))
            {
                Position = cell;
            }
            if (ticksToImpact <= 0)
            {
                Position = usedTarget.Cell;
                Thing hit = usedTarget.HasThing && usedTarget.Thing.Spawned && usedTarget.Thing.Position == usedTarget.Cell
                    ? usedTarget.Thing
                    : Position.GetThingList(Map).FirstOrDefault(t => t is Pawn || t is Building);
                Impact(hit);
            }
        }

        protected virtual void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Destroy(DestroyMode.Vanish);
        }

        /// <summary>
        /// This stub does not save intendedTarget; on load it is made equal to usedTarget. RimWorld
        /// saves both targets.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref origin, "origin");
            Scribe_Values.Look(ref destination, "destination");
            Scribe_Values.Look(ref ticksToImpact, "ticksToImpact");
            Scribe_Values.Look(ref startingTicksToImpact, "startingTicksToImpact");
            Scribe_References.Look(ref launcher, "launcher");
            IntVec3 usedCell = usedTarget.Cell;
            Thing usedThing = usedTarget.Thing;
            Scribe_Values.Look(ref usedCell, "usedCell");
            Scribe_References.Look(ref usedThing, "usedThing");
            if (Scribe.mode != LoadSaveMode.Saving)
            {
                usedTarget = usedThing != null ? new LocalTargetInfo(usedThing) : new LocalTargetInfo(usedCell);
                intendedTarget = usedTarget;
            }
        }
    }

    /// <summary>
    /// A projectile that deals its def's damage to what it hits.
    /// </summary>
    public partial class Bullet : Projectile
    {
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Map map = Map;
            base.Impact(hitThing, blockedByShield);
            if (hitThing != null && map != null)
            {
                hitThing.TakeDamage(new DamageInfo(def.projectile.damageDef, def.projectile.GetDamageAmount(launcher), def.projectile.GetArmorPenetration(launcher), -1f, launcher));
            }
        }
    }

    /// <summary>
    /// Carries a pawn off the map from its cell to a destination cell, then puts it back there.
    /// </summary>
    public partial class PawnFlyer : Thing, IThingHolder
    {
        protected ThingOwner<Thing> innerContainer;
        protected Vector3 startVec;
        protected IntVec3 destCell;
        private int ticksFlightTime = 1;
        private int ticksFlying;

        public PawnFlyer()
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        public Pawn FlyingPawn => innerContainer.AllThings.OfType<Pawn>().FirstOrDefault();
        public override Vector3 DrawPos => Vector3.Lerp(startVec, destCell.ToVector3Shifted(), (float)ticksFlying / ticksFlightTime);

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, innerContainer);
        }

        public static PawnFlyer MakeFlyer(ThingDef flyingDef, Pawn pawn, IntVec3 destCell, EffecterDef flightEffecterDef, SoundDef landingSound, bool flyWithCarriedThing = false, Vector3? overrideStartVec = null, Ability triggeringAbility = null, LocalTargetInfo target = default)
        {
            var flyer = (PawnFlyer)ThingMaker.MakeThing(flyingDef);
            flyer.startVec = overrideStartVec ?? pawn.DrawPos;
            flyer.destCell = destCell;
            float distance = (destCell.ToVector3Shifted() - flyer.startVec).magnitude;
            float speed = flyingDef.pawnFlyer?.flightSpeed ?? 12f;
            float minSeconds = flyingDef.pawnFlyer?.flightDurationMin ?? 0.5f;
            flyer.ticksFlightTime = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(minSeconds, distance / speed) * 60f));
            if (pawn.Spawned)
            {
                pawn.DeSpawn(DestroyMode.Vanish);
            }
            if (!flyer.innerContainer.TryAdd(pawn))
            {
                return null;
            }
            return flyer;
        }

        protected override void Tick()
        {
            ticksFlying++;
            if (ticksFlying >= ticksFlightTime)
            {
                RespawnPawn();
                Destroy(DestroyMode.Vanish);
            }
        }

        protected virtual void RespawnPawn()
        {
            Pawn pawn = FlyingPawn;
            if (pawn == null)
            {
                return;
            }
            innerContainer.Remove(pawn);
            GenSpawn.Spawn(pawn, destCell, Map, pawn.Rotation);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref startVec, "startVec");
            Scribe_Values.Look(ref destCell, "destCell");
            Scribe_Values.Look(ref ticksFlightTime, "ticksFlightTime", 1);
            Scribe_Values.Look(ref ticksFlying, "ticksFlying");
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    /// <summary>
    /// Falls onto a cell for a while, then leaves what it carries there.
    /// </summary>
    public partial class Skyfaller : Thing, IThingHolder
    {
        public ThingOwner<Thing> innerContainer;
        public int ticksToImpact;

        public Skyfaller()
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (!respawningAfterLoad)
            {
                ticksToImpact = def.skyfaller?.ticksToImpactRange.RandomInRange ?? 120;
            }
        }

        protected override void Tick()
        {
            ticksToImpact--;
            if (ticksToImpact > 0)
            {
                return;
            }
            Map map = Map;
            IntVec3 cell = Position;
            StandInHost.Print(LabelCap + " lands at " + cell + ".");
            foreach (Thing thing in innerContainer.AllThings.ToList())
            {
                innerContainer.Remove(thing);
                GenSpawn.Spawn(thing, cell, map);
            }
            Destroy(DestroyMode.Vanish);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref ticksToImpact, "ticksToImpact");
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    public static partial class SkyfallerMaker
    {
        public static Skyfaller SpawnSkyfaller(ThingDef skyfaller, Thing innerThing, IntVec3 pos, Map map)
        {
            var faller = (Skyfaller)ThingMaker.MakeThing(skyfaller);
            faller.innerContainer.TryAdd(innerThing);
            return (Skyfaller)GenSpawn.Spawn(faller, pos, map);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public partial class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
    }

    /// <summary>
    /// A building's power use. The stand-in has no power network, so a consumer is unpowered unless
    /// something gives it power.
    /// </summary>
    public partial class CompPowerTrader : ThingComp
    {
        private bool powerOnInt;

        public bool PowerOn
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => powerOnInt;
        }

        private void UpdateOverlays()
        {
            StandInHost.Print(parent.LabelCap + " power overlay: " + (PowerOn ? "powered" : "no power"));
        }

        public override string CompInspectStringExtra()
        {
            return "Power: " + (PowerOn ? "on" : "off");
        }
    }

    public static partial class FlickUtility
    {
        /// <summary>
        /// Nothing in the stand-in switches a building off, so every building wants to be on.
        /// </summary>
        public static bool WantsToBeOn(Thing t)
        {
            return !t.Destroyed;
        }
    }

    public partial class Building_WorkTable : Building
    {
    }

    public partial class Building_ResearchBench : Building
    {
    }

    /// <summary>
    /// A trap that springs on a pawn stepping into its cell.
    /// </summary>
    public partial class Building_Trap : Building
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spring(Pawn p)
        {
            StandInHost.Print(LabelCap + " springs on " + p.LabelShort + ".");
            SpringSub(p);
        }

        protected virtual void SpringSub(Pawn p)
        {
        }
    }

    public partial class Building_TrapDamager : Building_Trap
    {
        /// <summary>
        /// This stub deals one fixed 20-point Cut with no armor penetration, while RimWorld works
        /// out trap damage from the trap's stats.
        /// </summary>
        protected override void SpringSub(Pawn p)
        {
            p?.TakeDamage(new DamageInfo(DamageDefOf.Cut, 20f, 0f, -1f, this));
        }
    }

    /// <summary>
    /// A powered turret: picks the nearest hostile pawn in range, warms up, fires a burst, cools down.
    /// </summary>
    public partial class Building_TurretGun : Building
    {
        public Thing gun;
        protected int burstWarmupTicksLeft;
        protected int burstCooldownTicksLeft;
        protected LocalTargetInfo currentTargetInt = LocalTargetInfo.Invalid;

        public Verb AttackVerb => (gun as ThingWithComps)?.GetVerbs().FirstOrDefault();
        public LocalTargetInfo CurrentTarget => currentTargetInt;

        private bool Active => this.TryGetComp<CompPowerTrader>()?.PowerOn ?? true;

        public override void PostMake()
        {
            base.PostMake();
            MakeGun();
        }

        private void MakeGun()
        {
            gun = ThingMaker.MakeThing(def.building.turretGunDef);
            foreach (Verb verb in ((ThingWithComps)gun).GetVerbs())
            {
                verb.caster = this;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float BurstCooldownTime()
        {
            return def.building.turretBurstCooldownTime >= 0f ? def.building.turretBurstCooldownTime : AttackVerb.verbProps.defaultCooldownTime;
        }

        protected override void Tick()
        {
            base.Tick();
            Verb verb = AttackVerb;
            verb.VerbTick();
            if (!Active || verb.Bursting)
            {
                return;
            }
            if (burstCooldownTicksLeft > 0)
            {
                burstCooldownTicksLeft--;
                return;
            }
            if (currentTargetInt.IsValid)
            {
                if (!IsValidTarget(currentTargetInt.Thing))
                {
                    currentTargetInt = LocalTargetInfo.Invalid;
                    burstWarmupTicksLeft = 0;
                    return;
                }
                if (--burstWarmupTicksLeft <= 0)
                {
                    verb.TryStartCastOn(currentTargetInt);
                    burstCooldownTicksLeft = Mathf.RoundToInt(BurstCooldownTime() * 60f);
                    currentTargetInt = LocalTargetInfo.Invalid;
                }
                return;
            }
            Thing target = Map.mapPawns.AllPawnsSpawned.Where(IsValidTarget).OrderBy(p => p.Position.DistanceToSquared(Position)).FirstOrDefault();
            if (target != null)
            {
                currentTargetInt = target;
                BeginBurst();
            }
        }

        private bool IsValidTarget(Thing t)
        {
            return t is Pawn p && p.Spawned && !p.Downed && p.HostileTo(this) && p.Position.DistanceTo(Position) <= AttackVerb.verbProps.range;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void BeginBurst()
        {
            burstWarmupTicksLeft = Mathf.Max(1, Mathf.RoundToInt(def.building.turretBurstWarmupTime * 60f));
        }

        public override string GetInspectString()
        {
            string text = base.GetInspectString();
            if (burstCooldownTicksLeft > 0)
            {
                text += (text.NullOrEmpty() ? "" : "\n") + "Cooldown: " + burstCooldownTicksLeft + " ticks";
            }
            return text;
        }

        /// <summary>
        /// This stub saves neither the gun nor the current target, and it remakes the gun from the
        /// def on load, while RimWorld saves the gun with the turret.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref burstWarmupTicksLeft, "burstWarmupTicksLeft");
            Scribe_Values.Look(ref burstCooldownTicksLeft, "burstCooldownTicksLeft");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                MakeGun();
            }
        }
    }
}
