// Stand-in for RimWorld: things, the grid map, cells and targets, factions, damage, finders and stats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }
    public enum WipeMode { Vanish, FullRefund }
    public enum ThingRequestGroup { Everything, Pawn, Corpse, BuildingArtificial }

    public partial struct Rot4
    {
    }

    public partial class Thing : IExposable, ILoadReferenceable
    {
        private static int nextThingId = 1;

        public ThingDef def;
        public int thingIDNumber = -1;
        public int HitPoints = -1;
        public ThingOwner holdingOwner;
        /// <summary>
        /// Rot4 carries no direction in this stub, unlike RimWorld, where it holds one of four
        /// facings, so this field has the same empty value for every thing.
        /// </summary>
        public Rot4 Rotation;

        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (Spawned && value != positionInt)
                {
                    mapInt.thingGrid.Deregister(this);
                    positionInt = value;
                    mapInt.thingGrid.Register(this);
                }
                else
                {
                    positionInt = value;
                }
            }
        }

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public bool Discarded => destroyed && !Spawned;
        public Faction Faction => factionInt;
        public IThingHolder ParentHolder => holdingOwner?.Owner;
        public int MaxHitPoints => Mathf.RoundToInt(this.GetStatValue(StatDefOf.MaxHitPoints));
        public string ThingID => def.defName + thingIDNumber;

        /// <summary>
        /// The map the thing is on, or the map of whatever holds it (a pawn's inventory, a flyer, a corpse).
        /// </summary>
        public Map MapHeld => Spawned ? mapInt : HeldBy()?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? positionInt : HeldBy()?.PositionHeld ?? IntVec3.Invalid;

        public virtual string Label => def.label ?? def.defName;
        public virtual string LabelShort => Label;
        public string LabelCap => Label.CapitalizeFirst();
        public string LabelShortCap => LabelShort.CapitalizeFirst();
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();

        public virtual Color DrawColor
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => def.graphicData?.color ?? Color.white;
        }

        public virtual Color DrawColorTwo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => def.graphicData?.colorTwo ?? Color.white;
        }

        private bool ChangesPathCosts => def.passability == Traversability.Impassable || def.category == ThingCategory.Building;

        private Thing HeldBy()
        {
            IThingHolder holder = ParentHolder;
            while (holder != null)
            {
                if (holder is Thing thing)
                {
                    return thing;
                }
                if (holder is ThingComp comp)
                {
                    return comp.parent;
                }
                holder = holder.ParentHolder;
            }
            return null;
        }

        public virtual void PostMake()
        {
            thingIDNumber = nextThingId++;
            if (def.useHitPoints)
            {
                HitPoints = MaxHitPoints;
            }
        }

        public virtual void SetFaction(Faction newFaction, Pawn recruiter = null)
        {
            if (Spawned && this is Pawn)
            {
                mapInt.mapPawns.DeRegisterPawn((Pawn)this);
                factionInt = newFaction;
                mapInt.mapPawns.RegisterPawn((Pawn)this);
                return;
            }
            factionInt = newFaction;
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
            map.listerThings.Add(this);
            if (ChangesPathCosts)
            {
                map.pathing.RecalculatePerceivedPathCostAt(positionInt);
            }
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map map = mapInt;
            map.thingGrid.Deregister(this);
            map.listerThings.Remove(this);
            mapInt = null;
            if (ChangesPathCosts)
            {
                map.pathing.RecalculatePerceivedPathCostAt(positionInt);
            }
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second destroy returns silently here, unlike RimWorld, which logs an error before
            // returning.
            if (destroyed)
            {
                return;
            }
            if (Spawned)
            {
                DeSpawn(mode);
            }
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            Destroy(DestroyMode.KillFinalize);
        }

        /// <summary>
        /// One tick of a spawned thing; the map's tick loop goes through here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoTick()
        {
            Tick();
        }

        protected virtual void Tick()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            if (destroyed)
            {
                return new DamageWorker.DamageResult();
            }
            PreApplyDamage(ref dinfo, out bool absorbed);
            if (absorbed)
            {
                return new DamageWorker.DamageResult();
            }
            DamageWorker.DamageResult result = dinfo.Def.Worker.Apply(dinfo, this);
            PostApplyDamage(dinfo, result.totalDamageDealt);
            return result;
        }

        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            absorbed = false;
        }

        public virtual void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool BlocksPawn(Pawn p)
        {
            return def.passability == Traversability.Impassable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetInspectString()
        {
            return "";
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        /// <summary>
        /// Rotation is neither saved nor loaded here, unlike RimWorld, so a thing spawned again by
        /// Map.FinalizeInit gets the default rotation.
        /// </summary>
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref HitPoints, "health", -1);
            Scribe_References.Look(ref factionInt, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                nextThingId = Math.Max(nextThingId, thingIDNumber + 1);
            }
        }

        public string GetUniqueLoadID()
        {
            return "Thing_" + ThingID;
        }

        public override string ToString()
        {
            return LabelShort;
        }
    }

    public partial class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp
        {
            return comps.OfType<T>().FirstOrDefault();
        }

        public override void PostMake()
        {
            InitializeComps();
            base.PostMake();
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps.ToList())
            {
                comp.PostSpawnSetup(respawningAfterLoad);
            }
        }

        protected override void Tick()
        {
            foreach (ThingComp comp in comps.ToList())
            {
                comp.CompTick();
            }
        }

        public override string GetInspectString()
        {
            return string.Join("\n", new[] { base.GetInspectString() }.Concat(comps.Select(c => c.CompInspectStringExtra())).Where(s => !s.NullOrEmpty()));
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }
            foreach (ThingComp comp in comps.ToList())
            {
                foreach (Gizmo gizmo in comp.CompGetGizmosExtra())
                {
                    yield return gizmo;
                }
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }
            foreach (ThingComp comp in comps)
            {
                comp.PostExposeData();
            }
        }
    }

    public partial class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public partial class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual void CompTick()
        {
        }

        public virtual string CompInspectStringExtra()
        {
            return null;
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }

        public virtual void PostExposeData()
        {
        }
    }

    public static partial class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
        {
            return (thing as ThingWithComps)?.GetComp<T>();
        }
    }

    public static partial class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored, unlike RimWorld, which sets the made thing's stuff, so
        /// nothing made here is made of stuff.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static partial class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            return Spawn(ThingMaker.MakeThing(def), loc, map, wipeMode);
        }

        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            return Spawn(newThing, loc, map, newThing.Rotation, wipeMode);
        }

        /// <summary>
        /// wipeMode is ignored and the cell is not bounds-checked. RimWorld clears or displaces
        /// things at the cell and refuses an out-of-bounds cell. Here a thing outside the map still
        /// counts as spawned and is listed, but ThingGrid keeps it in no cell.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish, bool respawningAfterLoad = false)
        {
            newThing.holdingOwner?.Remove(newThing);
            newThing.Position = loc;
            newThing.Rotation = rot;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public partial struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);

        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public float LengthHorizontal => Mathf.Sqrt(LengthHorizontalSquared);

        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public float DistanceTo(IntVec3 other) => (this - other).LengthHorizontal;
        public int DistanceToSquared(IntVec3 other) => (this - other).LengthHorizontalSquared;

        public bool AdjacentToDiagonal(IntVec3 other) => Math.Abs(x - other.x) == 1 && Math.Abs(z - other.z) == 1;
        public bool AdjacentTo8Way(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1 && this != other;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);

        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    /// <summary>
    /// Cell helpers: bounds, the things in a cell, standability.
    /// </summary>
    public static partial class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);

        public static Building GetEdifice(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Building>().FirstOrDefault(b => b.def.passability != Traversability.Standable || b.def.fillPercent > 0f);

        /// <summary>
        /// Terrain plays no part here, unlike RimWorld, where a cell with impassable terrain is
        /// also not standable.
        /// </summary>
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && !c.GetThingList(map).Any(t => t.def.passability != Traversability.Standable);

        /// <summary>
        /// Always false here, unlike RimWorld, which reads the map's roof grid.
        /// </summary>
        public static bool Roofed(this IntVec3 c, Map map) => false;

        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
    }

    public partial struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);

        public Thing Thing => thingInt;
        public Pawn Pawn => thingInt as Pawn;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);

        public override string ToString() => thingInt != null ? thingInt.LabelShort : cellInt.ToString();
    }

    public partial struct TargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        private Map mapInt;

        public TargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
            mapInt = null;
        }

        public TargetInfo(IntVec3 cell, Map map)
        {
            thingInt = null;
            cellInt = cell;
            mapInt = map;
        }

        public static TargetInfo Invalid => new TargetInfo(IntVec3.Invalid, null);

        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;
        public Map Map => thingInt != null ? thingInt.MapHeld : mapInt;

        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);

        public override string ToString() => thingInt != null ? thingInt.LabelShort : cellInt.ToString();
    }

    /// <summary>
    /// The things on a map by cell.
    /// </summary>
    public partial class ThingGrid
    {
        private readonly Map map;
        private readonly List<Thing>[] grid;

        public ThingGrid(Map map)
        {
            this.map = map;
            grid = new List<Thing>[map.Size.x * map.Size.z];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = new List<Thing>();
            }
        }

        public List<Thing> ThingsListAt(IntVec3 c) => c.InBounds(map) ? grid[map.cellIndices.CellToIndex(c)] : new List<Thing>();

        public void Register(Thing t)
        {
            if (t.Position.InBounds(map))
            {
                grid[map.cellIndices.CellToIndex(t.Position)].Add(t);
            }
        }

        public void Deregister(Thing t)
        {
            if (t.Position.InBounds(map))
            {
                grid[map.cellIndices.CellToIndex(t.Position)].Remove(t);
            }
        }
    }

    public partial class CellIndices
    {
        private readonly int sizeX;

        public CellIndices(Map map)
        {
            sizeX = map.Size.x;
        }

        public int CellToIndex(IntVec3 c) => c.z * sizeX + c.x;

        public IntVec3 IndexToCell(int index) => new IntVec3(index % sizeX, 0, index / sizeX);
    }

    public partial class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public void Add(Thing t) => AllThings.Add(t);

        public void Remove(Thing t) => AllThings.Remove(t);

        public List<Thing> ThingsInGroup(ThingRequestGroup group) => AllThings.Where(t => ThingRequest.ForGroup(group).Accepts(t)).ToList();
    }

    public partial struct ThingRequest
    {
        public ThingRequestGroup group;

        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };

        public bool Accepts(Thing t)
        {
            switch (group)
            {
                case ThingRequestGroup.Pawn:
                    return t is Pawn;
                case ThingRequestGroup.Corpse:
                    return t is Corpse;
                case ThingRequestGroup.BuildingArtificial:
                    return t is Building;
                default:
                    return true;
            }
        }
    }

    /// <summary>
    /// A square map of cells holding things; ticks every spawned thing.
    /// </summary>
    public partial class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID = -1;
        public CellIndices cellIndices;
        public ThingGrid thingGrid;
        public ListerThings listerThings;
        public MapPawns mapPawns;
        public PathingContexts pathing;
        public PathFinder pathFinder;
        public Reachability reachability;

        private IntVec3 size;
        private List<Thing> savedThings;

        public Map()
        {
        }

        public Map(int size)
        {
            uniqueID = Find.Maps.Count > 0 ? Find.Maps.Max(m => m.uniqueID) + 1 : 0;
            this.size = new IntVec3(size, 1, size);
            ConstructComponents();
        }

        public IntVec3 Size => size;
        public IntVec3 Center => new IntVec3(size.x / 2, 0, size.z / 2);
        /// <summary>
        /// Always true here, unlike RimWorld, where only maps whose parent is a player home count.
        /// </summary>
        public bool IsPlayerHome => true;
        public int Index => Find.Maps.IndexOf(this);
        public IEnumerable<IntVec3> AllCells => Enumerable.Range(0, size.x * size.z).Select(i => cellIndices.IndexToCell(i));

        private void ConstructComponents()
        {
            cellIndices = new CellIndices(this);
            thingGrid = new ThingGrid(this);
            listerThings = new ListerThings();
            mapPawns = new MapPawns(this);
            pathing = new PathingContexts(this);
            pathFinder = new PathFinder(this);
            reachability = new Reachability(this);
        }

        /// <summary>
        /// Called once the map is made or loaded: loaded things are spawned again and path costs computed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeInit()
        {
            if (savedThings != null)
            {
                foreach (Thing thing in savedThings)
                {
                    GenSpawn.Spawn(thing, thing.Position, this, thing.Rotation, WipeMode.Vanish, true);
                }
                savedThings = null;
            }
            pathing.RecalculateAllPerceivedPathCosts();
        }

        /// <summary>
        /// Every spawned thing on the map ticks on each call. In RimWorld, MapPostTick ticks no
        /// things; the tick manager ticks them by their def's ticker type, some only rarely.
        /// </summary>
        public void MapPostTick()
        {
            foreach (Thing thing in listerThings.AllThings.ToList())
            {
                if (thing.Spawned && thing.Map == this)
                {
                    thing.DoTick();
                }
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID", -1);
            Scribe_Values.Look(ref size, "size");
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                savedThings = listerThings.AllThings.ToList();
            }
            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                savedThings = null;
            }
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                ConstructComponents();
            }
        }

        /// <summary>
        /// A new MapParent is made on each call, so two calls never give the same object, unlike
        /// RimWorld, where a map's parent is one world object.
        /// </summary>
        public MapParent Parent => new MapParent { Label = "map " + uniqueID };

        public string GetUniqueLoadID()
        {
            return "Map_" + uniqueID;
        }
    }

    /// <summary>
    /// The pawns spawned on one map.
    /// </summary>
    public partial class MapPawns
    {
        private Map map;
        private readonly List<Pawn> pawnsSpawned = new List<Pawn>();

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> AllPawnsSpawned => pawnsSpawned;
        public List<Pawn> FreeColonistsSpawned => pawnsSpawned.Where(p => p.IsFreeColonist).ToList();
        public List<Pawn> FreeColonists => AllPawns.Where(p => p.IsFreeColonist).ToList();

        /// <summary>
        /// The spawned pawns and those held by things on the map (a flyer, a corpse).
        /// </summary>
        public List<Pawn> AllPawns => pawnsSpawned.Concat(map.listerThings.AllThings.OfType<IThingHolder>().Where(h => !(h is Pawn)).SelectMany(h => h.GetDirectlyHeldThings().AllThings).OfType<Pawn>()).ToList();

        public void RegisterPawn(Pawn p)
        {
            if (!pawnsSpawned.Contains(p))
            {
                pawnsSpawned.Add(p);
            }
        }

        public void DeRegisterPawn(Pawn p) => pawnsSpawned.Remove(p);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Pawn> FreeHumanlikesOfFaction(Faction faction)
        {
            return pawnsSpawned.Where(p => p.Faction == faction && p.RaceProps.Humanlike && !p.Dead).ToList();
        }

        /// <summary>
        /// Only spawned free colonists are counted here, unlike RimWorld, which also counts
        /// colonists in the player's ejectable pods.
        /// </summary>
        public int FreeColonistsSpawnedOrInPlayerEjectablePodsCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => FreeColonistsSpawned.Count;
        }
    }

    public partial class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID = -1;

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;

        public bool IsPlayer => def.isPlayer;
        public string Name => def.LabelCap;

        /// <summary>
        /// The player is hostile to permanent enemies and they to it; other factions get along.
        /// </summary>
        public bool HostileTo(Faction other)
        {
            if (other == null || other == this)
            {
                return false;
            }
            return (IsPlayer && other.def.permanentEnemy) || (def.permanentEnemy && other.IsPlayer);
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID", -1);
        }

        public string GetUniqueLoadID()
        {
            return "Faction_" + loadID;
        }

        public override string ToString() => Name;
    }

    public static partial class GenHostility
    {
        /// <summary>
        /// Things are hostile when their factions are; a pawn in an aggressive mental state is hostile to all.
        /// </summary>
        public static bool HostileTo(this Thing a, Thing b)
        {
            if (a == null || b == null || a == b)
            {
                return false;
            }
            if ((a is Pawn pa && pa.InAggroMentalState) || (b is Pawn pb && pb.InAggroMentalState))
            {
                return true;
            }
            return a.Faction != null && a.Faction.HostileTo(b.Faction);
        }
    }

    public partial struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private DamageDef defInt;
        private float amountInt;
        private Thing instigatorInt;

        /// <summary>
        /// Only the def, amount and instigator are kept. Armor penetration, angle, hit part,
        /// weapon, category, intended target and the two flags are dropped, unlike RimWorld, which
        /// stores them for the damage workers.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true)
        {
            defInt = def;
            amountInt = amount;
            instigatorInt = instigator;
        }

        public DamageDef Def => defInt;
        public float Amount => amountInt;
        public Thing Instigator => instigatorInt;

        public override string ToString() => defInt.defName + " " + amountInt;
    }

    public partial class BodyPartRecord
    {
    }

    public partial class DamageDef
    {
        public float stunTicksPerDamage = 30f;
        private DamageWorker worker;

        public DamageWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (DamageWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    /// <summary>
    /// Applies damage: a building loses hit points and is destroyed at zero; a pawn gets an injury.
    /// </summary>
    public partial class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
            public bool stunned;
        }

        public DamageDef def;

        public virtual DamageResult Apply(DamageInfo dinfo, Thing victim)
        {
            var result = new DamageResult();
            if (victim is Pawn pawn)
            {
                result.totalDamageDealt = pawn.health.AddInjury(dinfo);
                return result;
            }
            if (!victim.def.useHitPoints || !def.harmsHealth)
            {
                return result;
            }
            float amount = Math.Min(victim.HitPoints, dinfo.Amount * def.buildingDamageFactor);
            victim.HitPoints -= Mathf.RoundToInt(amount);
            result.totalDamageDealt = amount;
            if (victim.HitPoints <= 0)
            {
                victim.HitPoints = 0;
                victim.Kill(dinfo);
            }
            return result;
        }
    }

    public partial class DamageWorker_AddInjury : DamageWorker
    {
    }

    /// <summary>
    /// Stuns a pawn for a tick count from the damage amount (the def's ticks per point); harms nothing.
    /// </summary>
    public partial class DamageWorker_Stun : DamageWorker
    {
        public override DamageResult Apply(DamageInfo dinfo, Thing victim)
        {
            var result = new DamageResult();
            if (victim is Pawn pawn && pawn.stances != null)
            {
                pawn.stances.stunner.StunFor(Mathf.RoundToInt(dinfo.Amount * def.stunTicksPerDamage), dinfo.Instigator);
                result.stunned = true;
            }
            return result;
        }
    }

    public static partial class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            var cells = new List<IntVec3>();
            for (int dx = -r; dx <= r; dx++)
            {
                for (int dz = -r; dz <= r; dz++)
                {
                    if ((dx != 0 || dz != 0 || useCenter) && dx * dx + dz * dz <= radius * radius)
                    {
                        cells.Add(new IntVec3(center.x + dx, 0, center.z + dz));
                    }
                }
            }
            return cells.OrderBy(c => c.DistanceToSquared(center));
        }

        public static IEnumerable<Thing> RadialDistinctThingsAround(IntVec3 center, Map map, float radius, bool useCenter)
        {
            return RadialCellsAround(center, radius, useCenter).Where(c => c.InBounds(map)).SelectMany(c => c.GetThingList(map)).Distinct().ToList();
        }
    }

    public static partial class GenSight
    {
        /// <summary>
        /// The cells on a straight line from start to end, both included.
        /// </summary>
        public static IEnumerable<IntVec3> PointsOnLineOfSight(IntVec3 start, IntVec3 end)
        {
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.z - start.z));
            for (int i = 0; i <= steps; i++)
            {
                float t = steps == 0 ? 0f : (float)i / steps;
                yield return new IntVec3(Mathf.RoundToInt(Mathf.Lerp(start.x, end.x, t)), 0, Mathf.RoundToInt(Mathf.Lerp(start.z, end.z, t)));
            }
        }
    }

    public static partial class CellFinder
    {
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result, int maxTries = -1)
        {
            List<IntVec3> cells = new List<IntVec3>();
            for (int dx = -squareRadius; dx <= squareRadius; dx++)
            {
                for (int dz = -squareRadius; dz <= squareRadius; dz++)
                {
                    var c = new IntVec3(root.x + dx, 0, root.z + dz);
                    if (c.InBounds(map) && (validator == null || validator(c)))
                    {
                        cells.Add(c);
                    }
                }
            }
            if (cells.Count == 0)
            {
                result = IntVec3.Invalid;
                return false;
            }
            result = cells.RandomElement();
            return true;
        }

        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            for (int r = radius; r <= map.Size.x; r += radius)
            {
                if (TryFindRandomCellNear(root, map, r, c => c.Standable(map) && (extraValidator == null || extraValidator(c)), out IntVec3 cell))
                {
                    return cell;
                }
            }
            return root;
        }
    }

    public static partial class GenClosest
    {
        /// <summary>
        /// customGlobalSearchSet, the region limits and forceAllowGlobalSearch are ignored, unlike
        /// RimWorld, which searches by regions and uses a given custom set in place of the map's
        /// list. Here every listed thing on the map is sorted by distance, and the first reachable
        /// one is returned.
        /// </summary>
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode, TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null, IEnumerable<Thing> customGlobalSearchSet = null, int searchRegionsMin = 0, int searchRegionsMax = -1, bool forceAllowGlobalSearch = false)
        {
            return map.listerThings.AllThings
                .Where(t => thingReq.Accepts(t) && t.Position.DistanceTo(root) <= maxDistance && (validator == null || validator(t)))
                .OrderBy(t => t.Position.DistanceToSquared(root))
                .FirstOrDefault(t => map.reachability.CanReach(root, t, peMode, traverseParams));
        }
    }

    public partial class Mote : Thing
    {
    }

    public static partial class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f)
        {
            Static(cell.ToVector3Shifted(), map, fleckDef, scale);
        }

        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f)
        {
            Print(fleckDef.defName, loc, scale);
        }

        public static void ThrowMicroSparks(Vector3 loc, Map map)
        {
            Print("MicroSparks", loc, 1f);
        }

        public static void ThrowDustPuffThick(Vector3 loc, Map map, float scale, Color color)
        {
            Print("DustPuffThick", loc, scale);
        }

        /// <summary>
        /// Flecks are only printed here, unlike RimWorld, which spawns them on the map; the map and
        /// color arguments are ignored.
        /// </summary>
        private static void Print(string fleck, Vector3 loc, float scale)
        {
            StandInHost.Print("fleck " + fleck + " at " + loc.ToIntVec3() + " scale " + scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static partial class GenClamor
    {
        /// <summary>
        /// Only a message is printed, unlike RimWorld, which alerts the pawns within the radius.
        /// </summary>
        public static void DoClamor(Thing source, float radius, ClamorDef type)
        {
            StandInHost.Print("clamor " + type.defName + " from " + source.LabelShort + " radius " + radius.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace RimWorld
{
    using Verse;

    public partial class FactionManager : IExposable
    {
        private List<Faction> allFactions = new List<Faction>();

        public IEnumerable<Faction> AllFactions => allFactions;
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);

        public void Add(Faction faction)
        {
            faction.loadID = allFactions.Count;
            allFactions.Add(faction);
        }

        public Faction FirstFactionOfDef(FactionDef def) => allFactions.FirstOrDefault(f => f.def == def);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
        }
    }

    public static partial class FactionGenerator
    {
        public static Faction NewFaction(FactionDef def)
        {
            return new Faction { def = def };
        }
    }

    public static partial class FireUtility
    {
        /// <summary>
        /// Sets a cell alight: the pawns and flammable buildings in it take a little flame damage.
        /// </summary>
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize, Thing instigator = null)
        {
            if (!c.InBounds(map))
            {
                return false;
            }
            // No Fire thing is spawned, unlike RimWorld, where a fire burns and spreads over time.
            // Here the damage is dealt once, at once, and any in-bounds cell reports success.
            StandInHost.Print("fire at " + c + " size " + fireSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            foreach (Thing thing in c.GetThingList(map).ToList())
            {
                if (thing is Pawn || thing is Building)
                {
                    thing.TakeDamage(new DamageInfo(DamageDefOf.Flame, Mathf.Max(1f, fireSize * 5f), 0f, -1f, instigator));
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Everyone spawned on every map, and the player's free colonists among them.
    /// </summary>
    public static partial class PawnsFinder
    {
        public static List<Pawn> AllMaps_Spawned => Find.Maps.SelectMany(m => m.mapPawns.AllPawnsSpawned).ToList();

        public static List<Pawn> AllMaps_FreeColonists
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Find.Maps.SelectMany(m => m.mapPawns.FreeColonists).ToList();
        }

        /// <summary>
        /// Caravans and travelling transporters are not searched here, unlike RimWorld. The list
        /// holds free colonists on maps only, and the lodger-free variant below gives the same
        /// list.
        /// </summary>
        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => AllMaps_FreeColonists;
        }

        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists_NoLodgers
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => AllMaps_FreeColonists;
        }

        public static List<Pawn> AllMapsWorldAndTemporary_Alive => AllMaps_Spawned.Where(p => !p.Dead).ToList();
    }

    /// <summary>
    /// Ends the game when the player has no free colonist left.
    /// </summary>
    public partial class GameEnder : IExposable
    {
        public const int GameEndCountdownDuration = 400;

        private bool gameEnding;
        private int ticksToGameOver = -1;

        public bool GameEnding => gameEnding;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckOrUpdateGameOver()
        {
            if (PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_FreeColonists.Count > 0)
            {
                gameEnding = false;
                ticksToGameOver = -1;
                return;
            }
            if (!gameEnding)
            {
                gameEnding = true;
                ticksToGameOver = GameEndCountdownDuration;
                StandInHost.Print("No colonists are left: the game is ending.");
                return;
            }
            ticksToGameOver -= GenTicks.TicksPerRealSecond;
            if (ticksToGameOver <= 0)
            {
                // The game does not end here, unlike RimWorld, which shows the end-game dialog.
                // Once the countdown is spent, this message is printed again on every later call.
                StandInHost.Print("Game over.");
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref gameEnding, "gameEnding");
            Scribe_Values.Look(ref ticksToGameOver, "ticksToGameOver", -1);
        }
    }

    public partial class StatDef
    {
        private StatWorker worker;

        public StatWorker Worker => worker ??= new StatWorker { stat = this };
    }

    public partial struct StatRequest
    {
        private Thing thingInt;
        private BuildableDef defInt;

        public static StatRequest For(Thing thing) => new StatRequest { thingInt = thing, defInt = thing.def };

        public Thing Thing => thingInt;
        public BuildableDef Def => defInt;
        public bool HasThing => thingInt != null;
    }

    /// <summary>
    /// A stat's value: the def's base (or the stat's default), plus the offsets of a pawn's genes and hediffs.
    /// </summary>
    public partial class StatWorker
    {
        public StatDef stat;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true)
        {
            float value = req.Def.statBases.GetStatValueFromList(stat, stat.defaultBaseValue);
            if (req.Thing is Pawn pawn)
            {
                value = pawn.ApplyGeneStats(stat, value);
            }
            return value;
        }

        /// <summary>
        /// applyPostProcess is ignored here, unlike RimWorld, which applies the stat's
        /// post-processing when it is true.
        /// </summary>
        public float GetValue(StatRequest req, bool applyPostProcess = true)
        {
            return Mathf.Clamp(GetValueUnfinalized(req, applyPostProcess), stat.minValue, stat.maxValue);
        }
    }

    public static partial class StatExtension
    {
        /// <summary>
        /// cacheStaleAfterTicks is ignored and the value is computed afresh on each call, unlike
        /// RimWorld, which can return a cached value.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            return stat.Worker.GetValue(StatRequest.For(thing), applyPostProcess);
        }
    }
}

namespace RimWorld.Planet
{
    using Verse;

    public partial class MapParent
    {
        public string Label;
    }

    public partial struct GlobalTargetInfo
    {
        private TargetInfo target;

        public GlobalTargetInfo(Thing thing)
        {
            target = new TargetInfo(thing);
        }

        public GlobalTargetInfo(IntVec3 cell, Map map)
        {
            target = new TargetInfo(cell, map);
        }

        public Thing Thing => target.Thing;
        public IntVec3 Cell => target.Cell;
        public Map Map => target.Map;
        public bool IsValid => target.IsValid;

        public static implicit operator GlobalTargetInfo(TargetInfo t) => t.HasThing ? new GlobalTargetInfo(t.Thing) : new GlobalTargetInfo(t.Cell, t.Map);
        public static implicit operator GlobalTargetInfo(Thing t) => new GlobalTargetInfo(t);
    }
}
