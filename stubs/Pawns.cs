// Stand-in for RimWorld: pawns, their generation, equipment, drafting, stuns, mental states, jobs and item use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public abstract partial class Name : IExposable
    {
        /// <summary>
        /// Imitates RimWorld's pawns. PostMake or loading builds a pawn's trackers, and each Tick
        /// runs health first and the other trackers only while the pawn lives and is spawned. The
        /// job tracker turns the current job into pathing, attacks or item use. Drafting and mental
        /// states stop the current job, while a stun only pauses it. Kill despawns the pawn and,
        /// when it was on a map, spawns a corpse holding it. The generator names pawns with a
        /// shared counter and dresses humanlikes in a shirt.
        /// </summary>
        public abstract string ToStringShort { get; }

        public abstract void ExposeData();
    }

    public partial class NameSingle : Name
    {
        private string name;

        public NameSingle()
        {
        }

        public NameSingle(string name)
        {
            this.name = name;
        }

        public override string ToStringShort => name;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref name, "name");
        }
    }

    /// <summary>
    /// A living creature on the map: its trackers tick with it, and it dies into a corpse.
    /// </summary>
    public partial class Pawn : ThingWithComps, IThingHolder
    {
        public PawnKindDef kindDef;
        public Name Name;
        public Pawn_HealthTracker health;
        public Pawn_GeneTracker genes;
        public Pawn_AbilityTracker abilities;
        public Pawn_DraftController drafter;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_StanceTracker stances;
        public Pawn_MindState mindState;
        public Pawn_NeedsTracker needs;
        public Verb_MeleeAttack meleeVerb;

        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool Drafted => drafter != null && drafter.Drafted;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike;
        public bool IsFreeColonist => IsColonist && !Dead;
        public bool IsColonistPlayerControlled => Spawned && IsColonist && !Dead && MentalStateDef == null;
        public MentalStateDef MentalStateDef => mindState?.mentalStateHandler.CurStateDef;
        public bool InMentalState => MentalStateDef != null;
        public bool InAggroMentalState => MentalStateDef != null && MentalStateDef.IsAggro;
        public Corpse Corpse => ParentHolder as Corpse;

        /// <summary>
        /// Guests and prisoners are not simulated, so no pawn is hosted by another faction.
        /// </summary>
        public Faction HostFaction => null;
        public float TicksPerMoveCardinal => 60f / Mathf.Max(0.1f, this.GetStatValue(StatDefOf.MoveSpeed));
        public float TicksPerMoveDiagonal => TicksPerMoveCardinal * 1.41421f;

        public override string Label => Name?.ToStringShort ?? base.Label;
        public override string LabelShort => Label;

        public override void PostMake()
        {
            base.PostMake();
            InitTrackers();
        }

        private void InitTrackers()
        {
            health = new Pawn_HealthTracker(this);
            stances = new Pawn_StanceTracker(this);
            mindState = new Pawn_MindState(this);
            pather = new Pawn_PathFollower(this);
            jobs = new Pawn_JobTracker(this);
            needs = new Pawn_NeedsTracker();
            // One fixed melee verb (range 1.42, 8 base damage) stands in for the melee verbs
            // RimWorld builds from the race's and weapon's tools.
            meleeVerb = new Verb_MeleeAttack { caster = this, verbProps = new VerbProperties { range = 1.42f, meleeDamageBaseAmount = 8 } };
            equipment ??= new Pawn_EquipmentTracker(this);
            inventory ??= new Pawn_InventoryTracker(this);
            if (RaceProps.ToolUser)
            {
                abilities ??= new Pawn_AbilityTracker(this);
            }
            if (RaceProps.Humanlike)
            {
                genes ??= new Pawn_GeneTracker(this);
                drafter ??= new Pawn_DraftController(this);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            map.mapPawns.RegisterPawn(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            pather.StopDead();
            Map.mapPawns.DeRegisterPawn(this);
            base.DeSpawn(mode);
        }

        protected override void Tick()
        {
            base.Tick();
            health.HealthTick();
            if (Dead || !Spawned)
            {
                return;
            }
            stances.StanceTrackerTick();
            mindState.MindStateTick();
            abilities?.AbilitiesTick();
            meleeVerb.VerbTick();
            equipment.Primary?.PrimaryVerb?.VerbTick();
            pather.PatherTick();
            jobs.JobTrackerTick();
        }

        /// <summary>
        /// Dies: the pawn leaves the map and a corpse holding it takes its place.
        /// </summary>
        public override void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            if (Dead)
            {
                return;
            }
            health.SetDead();
            IntVec3 cell = PositionHeld;
            Map map = MapHeld;
            jobs.StopAll();
            if (Spawned)
            {
                DeSpawn(DestroyMode.KillFinalize);
            }
            holdingOwner?.Remove(this);
            StandInHost.Print(LabelShortCap + " died" + (dinfo.HasValue ? " (" + dinfo.Value.Def.label + ")" : "") + ".");
            if (map != null)
            {
                var corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse);
                corpse.InnerPawn = this;
                GenSpawn.Spawn(corpse, cell, map);
            }
        }

        public bool TryStartAttack(LocalTargetInfo targ)
        {
            Verb verb = TryGetAttackVerb(targ.Thing);
            if (verb == null || Downed || stances.stunner.Stunned || !verb.CanHitTarget(targ))
            {
                return false;
            }
            return verb.TryStartCastOn(targ);
        }

        /// <summary>
        /// allowManualCastWeapons and allowTurrets are not read, unlike in RimWorld. The weapon's
        /// verb is chosen unless the target stands within 1.5 cells: a target 2 cells away gives
        /// the ranged verb, and one 1 cell away gives the melee verb.
        /// </summary>
        public Verb TryGetAttackVerb(Thing target, bool allowManualCastWeapons = false, bool allowTurrets = false)
        {
            Verb ranged = equipment?.PrimaryEq?.PrimaryVerb;
            if (ranged != null && (target == null || target.Position.DistanceTo(Position) > 1.5f))
            {
                return ranged;
            }
            return meleeVerb;
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }
            if (Faction != Faction.OfPlayer || !Spawned)
            {
                yield break;
            }
            if (drafter != null)
            {
                foreach (Gizmo gizmo in drafter.GetGizmos())
                {
                    yield return gizmo;
                }
            }
            if (abilities != null)
            {
                foreach (Gizmo gizmo in abilities.GetGizmos())
                {
                    yield return gizmo;
                }
            }
            foreach (Gizmo gizmo in health.GetGizmos())
            {
                yield return gizmo;
            }
        }

        public override string GetInspectString()
        {
            string text = base.GetInspectString();
            string state = Dead ? "Dead" : Downed ? "Downed" : stances.stunner.Stunned ? "Stunned" : InMentalState ? MentalStateDef.LabelCap.ToString() : jobs.curJob?.def.reportString;
            return text.NullOrEmpty() || state == null ? text + state : text + "\n" + state;
        }

        public ThingOwner GetDirectlyHeldThings() => inventory.innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
            outChildren.Add(equipment);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Deep.Look(ref Name, "name");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitTrackers();
            }
            Scribe_Deep.Look(ref equipment, "equipment", this);
            Scribe_Deep.Look(ref inventory, "inventory", this);
            Scribe_Deep.Look(ref abilities, "abilities", this);
            Scribe_Deep.Look(ref genes, "genes", this);
            Scribe_Deep.Look(ref drafter, "drafter", this);
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref stances, "stances", this);
            List<Apparel> worn = apparel.WornApparel.ToList();
            Scribe_Collections.Look(ref worn, "apparel", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                worn?.ForEach(apparel.Wear);
            }
        }
    }

    public partial class MentalStateDef
    {
        public int minTicksBeforeRecovery = 600;
    }

    public static partial class Gen
    {
        public static bool IsHashIntervalTick(this Thing t, int interval)
        {
            // RimWorld adds the ID's HashOffset() rather than the raw thingIDNumber, so this
            // stub's interval ticks fall on different ticks.
            return (Find.TickManager.TicksGame + t.thingIDNumber) % interval == 0;
        }
    }

    public partial class PawnKindDef
    {
        public Type thingClassOverride;
    }
}

namespace RimWorld
{
    using Verse;

    public static partial class ThingDefOf
    {
        public static ThingDef Corpse;
        public static ThingDef Apparel_Shirt;
    }

    /// <summary>
    /// Makes a pawn of a kind for a faction, with the kind's xenotype and, for humanlikes, plain clothes.
    /// </summary>
    public static partial class PawnGenerator
    {
        private static int nameCounter;

        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.SetFaction(faction);
            // Names are the capitalised kind label plus a counter shared by all kinds, so a third
            // pawn of kind "colonist" becomes "Colonist 3". RimWorld instead draws names from its
            // name makers.
            pawn.Name = new NameSingle(kindDef.label.CapitalizeFirst() + " " + ++nameCounter);
            pawn.genes?.SetXenotype(kindDef.xenotype ?? XenotypeDefOf.Baseliner);
            if (pawn.RaceProps.Humanlike && ThingDefOf.Apparel_Shirt != null)
            {
                pawn.apparel.Wear((Apparel)ThingMaker.MakeThing(ThingDefOf.Apparel_Shirt));
            }
            return pawn;
        }
    }

    /// <summary>
    /// The pawn's weapon.
    /// </summary>
    public partial class Pawn_EquipmentTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        private ThingOwner<ThingWithComps> equipment;

        public Pawn_EquipmentTracker(Pawn newPawn)
        {
            pawn = newPawn;
            equipment = new ThingOwner<ThingWithComps>(this);
        }

        public ThingWithComps Primary => equipment.InnerListForReading.FirstOrDefault();
        public ThingWithComps PrimaryEq => Primary;
        public IThingHolder ParentHolder => pawn;

        public ThingOwner GetDirectlyHeldThings() => equipment;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
        }

        public void AddEquipment(ThingWithComps newEq)
        {
            if (Primary != null)
            {
                Log.Error(pawn.LabelShort + " already has " + Primary.LabelShort + " equipped.");
                return;
            }
            if (newEq.Spawned)
            {
                newEq.DeSpawn(DestroyMode.Vanish);
            }
            equipment.TryAdd(newEq);
            foreach (Verb verb in newEq.GetVerbs())
            {
                verb.caster = pawn;
            }
        }

        public void Remove(ThingWithComps eq)
        {
            equipment.Remove(eq);
        }

        public void MakeRoomFor(ThingWithComps eq)
        {
            if (Primary != null && eq.def.equipmentType == EquipmentType.Primary)
            {
                TryDropEquipment(Primary, out _, pawn.PositionHeld);
            }
        }

        /// <summary>
        /// forbid is not read, and the thing spawns exactly at pos, whereas RimWorld drops it near
        /// pos and sets it forbidden as asked.
        /// </summary>
        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true)
        {
            resultingEq = null;
            Map map = pawn.MapHeld;
            if (!equipment.Remove(eq) || map == null)
            {
                return false;
            }
            resultingEq = (ThingWithComps)GenSpawn.Spawn(eq, pos, map);
            return true;
        }

        public bool TryTransferEquipmentToContainer(ThingWithComps eq, ThingOwner container)
        {
            return equipment.Remove(eq) && container.TryAdd(eq);
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref equipment, "equipment", this);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Verb verb in equipment.InnerListForReading.SelectMany(e => e.GetVerbs()))
                {
                    verb.caster = pawn;
                }
            }
        }
    }

    /// <summary>
    /// What the pawn carries.
    /// </summary>
    public partial class Pawn_InventoryTracker : IThingHolder, IExposable
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;

        public Pawn_InventoryTracker(Pawn newPawn)
        {
            pawn = newPawn;
            innerContainer = new ThingOwner<Thing>(this);
        }

        public IThingHolder ParentHolder => pawn;

        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        }
    }

    /// <summary>
    /// Needs are not simulated by the stand-in; the tracker only answers the calls made on it.
    /// </summary>
    public partial class Pawn_NeedsTracker
    {
        public void AddOrRemoveNeedsAsAppropriate()
        {
        }
    }

    /// <summary>
    /// Drafting: a drafted colonist drops its job and waits for orders.
    /// </summary>
    public partial class Pawn_DraftController : IExposable
    {
        private Pawn pawn;
        private bool draftedInt;
        private bool fireAtWillInt = true;

        public Pawn_DraftController(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Drafted
        {
            get => draftedInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value == draftedInt)
                {
                    return;
                }
                draftedInt = value;
                pawn.jobs?.StopAll();
                StandInHost.Print(pawn.LabelShortCap + (value ? " is drafted." : " is undrafted."));
            }
        }

        public bool FireAtWill
        {
            get => fireAtWillInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => fireAtWillInt = value;
        }

        public IEnumerable<Gizmo> GetGizmos()
        {
            yield return new Command_Toggle
            {
                defaultLabel = "Draft",
                defaultDesc = "Draft or undraft this colonist.",
                isActive = () => Drafted,
                toggleAction = () => Drafted = !Drafted
            };
            if (Drafted)
            {
                yield return new Command_Toggle
                {
                    defaultLabel = "Fire at will",
                    defaultDesc = "Shoot at enemies in range without orders.",
                    isActive = () => FireAtWill,
                    toggleAction = () => FireAtWill = !FireAtWill
                };
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref draftedInt, "drafted");
            Scribe_Values.Look(ref fireAtWillInt, "fireAtWill", true);
        }
    }

    /// <summary>
    /// Stuns: a stunned pawn does nothing until the stun wears off.
    /// </summary>
    public partial class StunHandler : IExposable
    {
        public Thing parent;
        private int stunTicksLeft;

        public StunHandler(Thing parent)
        {
            this.parent = parent;
        }

        public bool Stunned => stunTicksLeft > 0;

        public void StunFor(int ticks, Thing instigator, bool addBattleLog = true, bool showMote = true, bool disableRotation = false)
        {
            stunTicksLeft = Mathf.Max(stunTicksLeft, ticks);
            (parent as Pawn)?.pather.StopDead();
            StandInHost.Print(parent.LabelShortCap + " is stunned for " + ticks + " ticks" + (instigator != null ? " by " + instigator.LabelShort : "") + ".");
        }

        public void StunHandlerTick()
        {
            if (stunTicksLeft > 0)
            {
                stunTicksLeft--;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref stunTicksLeft, "stunTicksLeft");
        }
    }

    public partial class Pawn_StanceTracker : IExposable
    {
        public Pawn pawn;
        public StunHandler stunner;

        public Pawn_StanceTracker(Pawn newPawn)
        {
            pawn = newPawn;
            stunner = new StunHandler(newPawn);
        }

        public void StanceTrackerTick()
        {
            stunner.StunHandlerTick();
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref stunner, "stunner", pawn);
        }
    }


    /// <summary>
    /// A pawn's current mental state; a panicked pawn runs away from hostiles until it recovers.
    /// </summary>
    public partial class MentalStateHandler
    {
        private readonly Pawn pawn;
        private MentalStateDef curStateDef;
        private int ticksLeft;

        public MentalStateHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public MentalStateDef CurStateDef => curStateDef;

        /// <summary>
        /// Only a dead, downed or already broken pawn is refused. forced and the other flags are
        /// not read, and no mental state object is made: only the def is kept.
        /// </summary>
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false, bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false, bool causedByDamage = false, bool causedByPsycast = false)
        {
            if (pawn.Dead || pawn.Downed || curStateDef != null)
            {
                return false;
            }
            curStateDef = stateDef;
            ticksLeft = stateDef.minTicksBeforeRecovery;
            pawn.jobs.StopAll();
            StandInHost.Print(pawn.LabelShortCap + ": " + stateDef.label + (reason.NullOrEmpty() ? "" : " (" + reason + ")"));
            if (stateDef == MentalStateDefOf.PanicFlee && pawn.Spawned)
            {
                Flee();
            }
            return true;
        }

        private void Flee()
        {
            Pawn threat = pawn.Map.mapPawns.AllPawnsSpawned.Where(p => p.HostileTo(pawn)).OrderBy(p => p.Position.DistanceToSquared(pawn.Position)).FirstOrDefault();
            IntVec3 away = threat == null ? pawn.Position : pawn.Position + (pawn.Position - threat.Position);
            IntVec3 target = CellFinder.RandomClosewalkCellNear(new IntVec3(Mathf.Clamp(away.x, 0, pawn.Map.Size.x - 1), 0, Mathf.Clamp(away.z, 0, pawn.Map.Size.z - 1)), pawn.Map, 3);
            pawn.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, target));
        }

        public void MentalStateTick()
        {
            // Recovery comes exactly minTicksBeforeRecovery ticks after the start (600 by default
            // in this stub, so on the 600th tick). RimWorld only allows recovery from that point
            // on and then rolls for it.
            if (curStateDef != null && --ticksLeft <= 0)
            {
                StandInHost.Print(pawn.LabelShortCap + " is no longer " + curStateDef.label + ".");
                curStateDef = null;
            }
        }
    }

    public partial class Pawn_MindState
    {
        public Pawn pawn;
        public MentalStateHandler mentalStateHandler;

        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            mentalStateHandler = new MentalStateHandler(pawn);
        }

        public void MindStateTick()
        {
            mentalStateHandler.MentalStateTick();
        }
    }
}

namespace Verse.AI
{
    public enum JobTag { NoTag, Misc, DraftedOrder }

    public partial class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public bool started;
        public bool playerForced;

        public override string ToString() => def.defName + " " + targetA;
    }

    public static partial class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
        {
            return new Job { def = def, targetA = targetA };
        }
    }

    /// <summary>
    /// Runs one job at a time: go to a cell, attack in melee or at range, or use an item.
    /// </summary>
    public partial class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        private int attackCooldown;

        public Pawn_JobTracker(Pawn newPawn)
        {
            pawn = newPawn;
        }

        /// <summary>
        /// tag and requestQueueing are not read, so the job always replaces the current one at
        /// once, where RimWorld can queue it.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc, bool requestQueueing = false)
        {
            if (pawn.Downed || pawn.Dead)
            {
                return false;
            }
            job.playerForced = true;
            StartJob(job);
            return true;
        }

        public void StartJob(Job job)
        {
            EndCurrentJob();
            curJob = job;
        }

        public void EndCurrentJob()
        {
            if (curJob != null)
            {
                pawn.pather.StopDead();
                curJob = null;
            }
        }

        public void StopAll(bool ifLayingKeepLaying = false, bool canReturnToPool = true)
        {
            EndCurrentJob();
        }

        /// <summary>
        /// RimWorld runs jobs through job drivers and their toils, but here the job's def alone
        /// picks the behaviour. Goto paths once and ends when the pather stops. UseItem ends within
        /// 1.5 cells and calls UsedBy. Other jobs walk into reach and attack, with a cooldown of
        /// max(1, defaultCooldownTime) × 60 ticks, so 1.5 seconds gives 90.
        /// </summary>
        public void JobTrackerTick()
        {
            if (curJob == null || pawn.Downed || pawn.stances.stunner.Stunned)
            {
                return;
            }
            LocalTargetInfo target = curJob.targetA;
            if (attackCooldown > 0)
            {
                attackCooldown--;
            }
            if (curJob.def == JobDefOf.Goto)
            {
                if (!curJob.started)
                {
                    curJob.started = true;
                    if (!pawn.pather.StartPath(target, PathEndMode.OnCell))
                    {
                        curJob = null;
                    }
                }
                else if (!pawn.pather.Moving)
                {
                    curJob = null;
                }
                return;
            }
            if (target.HasThing && (target.Thing.Destroyed || !target.Thing.Spawned || (target.Thing is Pawn p && (p.Dead || p.Downed))))
            {
                curJob = null;
                return;
            }
            Verb verb = curJob.def == JobDefOf.AttackMelee ? pawn.meleeVerb : pawn.TryGetAttackVerb(target.Thing);
            float reach = curJob.def == JobDefOf.UseItem ? 0f : verb.verbProps.range;
            if (target.Cell.DistanceTo(pawn.Position) > Mathf.Max(reach, 1.5f))
            {
                if (!pawn.pather.Moving && !pawn.pather.StartPath(target, PathEndMode.Touch))
                {
                    curJob = null;
                }
                return;
            }
            pawn.pather.StopDead();
            if (curJob.def == JobDefOf.UseItem)
            {
                Job done = curJob;
                curJob = null;
                done.targetA.Thing.TryGetComp<CompUsable>()?.UsedBy(pawn);
                return;
            }
            if (attackCooldown <= 0 && !verb.Bursting)
            {
                verb.TryStartCastOn(target);
                attackCooldown = Mathf.RoundToInt(Mathf.Max(1f, verb.verbProps.defaultCooldownTime) * 60f);
            }
        }
    }
}
