// Stand-in for RimWorld: path grids, a small A* path finder, reachability and the pawn's path follower.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Provides path grids, an eight-way A* search, reachability and step-by-step pawn movement.
    /// The path finder reads the normal grid's cached costs, which stay zero until a recalculation
    /// fills them. The path follower then walks the found cell list, paying move ticks for each
    /// cell.
    /// </summary>
    public enum Danger { None, Some, Deadly }
    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors, PassAllDestroyableThings }

    public partial struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;
        public TraverseMode mode;

        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn, bool canBashDoors = false, bool alwaysUseAvoidGrid = false, bool canBashFences = false)
        {
            // This stub drops the door-bashing, fence-bashing and avoid-grid arguments, whereas
            // RimWorld keeps them in the parms.
            return new TraverseParms { pawn = pawn, maxDanger = maxDanger, mode = mode };
        }
    }

    /// <summary>
    /// Per-cell move costs of one kind of traveller; a cost of Impassable or more blocks the cell.
    /// </summary>
    public partial class PathGrid
    {
        public const int ImpassableCost = 10000;

        public PathGridDef def;
        private readonly Map map;
        private readonly List<int> grid;

        public PathGrid(Map map, PathGridDef def)
        {
            this.map = map;
            this.def = def;
            grid = Enumerable.Repeat(0, map.Size.x * map.Size.z).ToList();
        }

        public List<int> Grid_Unsafe => grid;

        public int PerceivedPathCostAt(IntVec3 c) => grid[map.cellIndices.CellToIndex(c)];

        /// <summary>
        /// Only impassable things and a flat 14 per pass-through-only thing count here, and
        /// perceivedStatic and prevCell are ignored; RimWorld also adds terrain and each thing's
        /// own path cost.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CalculatedCostAt(IntVec3 c, bool perceivedStatic, IntVec3 prevCell, int? baseCostOverride = null)
        {
            int cost = baseCostOverride ?? 0;
            foreach (Thing thing in c.GetThingList(map))
            {
                if (thing.def.passability == Traversability.Impassable)
                {
                    return ImpassableCost;
                }
                if (thing.def.passability == Traversability.PassThroughOnly)
                {
                    cost += 14;
                }
            }
            return cost;
        }

        public void RecalculatePerceivedPathCostAt(IntVec3 c)
        {
            if (c.InBounds(map))
            {
                grid[map.cellIndices.CellToIndex(c)] = CalculatedCostAt(c, true, IntVec3.Invalid);
            }
        }

        public void RecalculateAllPerceivedPathCosts()
        {
            foreach (IntVec3 c in map.AllCells)
            {
                RecalculatePerceivedPathCostAt(c);
            }
        }
    }

    public partial class PathingContext
    {
        public PathGrid pathGrid;

        public PathingContext(Map map, PathGridDef def)
        {
            pathGrid = new PathGrid(map, def);
        }
    }

    /// <summary>
    /// The map's path grids: the normal one for walkers and the flying one.
    /// </summary>
    public partial class PathingContexts
    {
        public PathingContext Normal;
        public PathingContext Flying;

        public PathingContexts(Map map)
        {
            Normal = new PathingContext(map, PathGridDefOf.Normal);
            Flying = new PathingContext(map, PathGridDefOf.Flying);
        }

        public void RecalculatePerceivedPathCostAt(IntVec3 c)
        {
            Normal.pathGrid.RecalculatePerceivedPathCostAt(c);
            Flying.pathGrid.RecalculatePerceivedPathCostAt(c);
        }

        public void RecalculateAllPerceivedPathCosts()
        {
            Normal.pathGrid.RecalculateAllPerceivedPathCosts();
            Flying.pathGrid.RecalculateAllPerceivedPathCosts();
        }
    }

    public partial struct PathFinderCostTuning
    {
        public int costBlockedWallBase;
        public int costBlockedWallExtraForNaturalWalls;
        public int costBlockedDoor;
        public int costDanger;
        public int costWater;
        public int costOffLordWalkGrid;
        public int costBlueprintFrame;

        public static PathFinderCostTuning DefaultTuning => new PathFinderCostTuning
        {
            costBlockedWallBase = 70,
            costBlockedWallExtraForNaturalWalls = 45,
            costBlockedDoor = 50,
            costDanger = 200,
            costWater = 8,
            costOffLordWalkGrid = 70,
            costBlueprintFrame = 45
        };
    }

    public partial class PathRequest
    {
        public interface IPathGridCustomizer
        {
        }

        public IntVec3 start;
        public LocalTargetInfo target;
        public IntVec3 dest;
        public TraverseParms traverseParms;
        public PathFinderCostTuning tuning;
        public PathEndMode peMode;
        public Pawn pawn;
        public IPathGridCustomizer customizer;
    }

    /// <summary>
    /// What one path search reads: the grid costs it walks over.
    /// </summary>
    public partial struct PathGridJob
    {
        public ReadOnlyCollection<int> pathGridDirect;
        public PathFinderCostTuning tuning;
    }

    public partial class PathFinderMapData
    {
        private readonly Map map;

        public PathFinderMapData(Map map)
        {
            this.map = map;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParameterizeGridJob(PathRequest request, ref PathGridJob job)
        {
            job.pathGridDirect = map.pathing.Normal.pathGrid.Grid_Unsafe.AsReadOnly();
            job.tuning = request.tuning;
        }
    }

    public partial class PawnPath
    {
        public readonly List<IntVec3> nodes = new List<IntVec3>();

        public bool Found => nodes.Count > 0;
    }

    /// <summary>
    /// An A* search over eight-way moves on the map's path grid.
    /// </summary>
    public partial class PathFinder
    {
        private readonly Map map;
        public readonly PathFinderMapData mapData;

        public PathFinder(Map map)
        {
            this.map = map;
            mapData = new PathFinderMapData(map);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PathRequest CreateRequest(IntVec3 start, LocalTargetInfo target, IntVec3? dest, TraverseParms traverseParms, PathFinderCostTuning? mtuning, PathEndMode peMode, Pawn pawn, PathRequest.IPathGridCustomizer customizer)
        {
            return new PathRequest
            {
                start = start,
                target = target,
                dest = dest ?? target.Cell,
                traverseParms = traverseParms,
                tuning = mtuning ?? PathFinderCostTuning.DefaultTuning,
                peMode = peMode,
                pawn = pawn,
                customizer = customizer
            };
        }

        public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo target, TraverseParms traverseParms, PathEndMode peMode = PathEndMode.OnCell)
        {
            PathRequest request = CreateRequest(start, target, null, traverseParms, null, peMode, traverseParms.pawn, null);
            var job = new PathGridJob();
            mapData.ParameterizeGridJob(request, ref job);
            return Search(request, job);
        }

        /// <summary>
        /// The search ignores the traverse parms and the cost tuning, so danger, doors and water
        /// add nothing, unlike RimWorld's path finder, which weighs them.
        /// </summary>
        private PawnPath Search(PathRequest request, PathGridJob job)
        {
            var path = new PawnPath();
            IntVec3 dest = request.dest;
            if (!request.start.InBounds(map) || !dest.InBounds(map))
            {
                return path;
            }
            bool touch = request.peMode == PathEndMode.Touch || request.peMode == PathEndMode.ClosestTouch;
            Func<IntVec3, bool> isGoal = c => touch ? c == dest || c.AdjacentTo8Way(dest) : c == dest;
            var cost = new Dictionary<IntVec3, int> { [request.start] = 0 };
            var parent = new Dictionary<IntVec3, IntVec3>();
            var open = new PriorityQueue<IntVec3, int>();
            open.Enqueue(request.start, 0);
            while (open.TryDequeue(out IntVec3 current, out _))
            {
                if (isGoal(current))
                {
                    for (IntVec3 c = current; c != request.start; c = parent[c])
                    {
                        path.nodes.Insert(0, c);
                    }
                    path.nodes.Insert(0, request.start);
                    return path;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var next = new IntVec3(current.x + dx, 0, current.z + dz);
                        if ((dx == 0 && dz == 0) || !next.InBounds(map))
                        {
                            continue;
                        }
                        int gridCost = job.pathGridDirect[map.cellIndices.CellToIndex(next)];
                        if (gridCost >= PathGrid.ImpassableCost && !(touch && next == dest))
                        {
                            continue;
                        }
                        int step = (dx != 0 && dz != 0 ? 18 : 13) + Math.Min(gridCost, 100);
                        int newCost = cost[current] + step;
                        if (!cost.TryGetValue(next, out int old) || newCost < old)
                        {
                            cost[next] = newCost;
                            parent[next] = current;
                            open.Enqueue(next, newCost + 13 * Math.Max(Math.Abs(dest.x - next.x), Math.Abs(dest.z - next.z)));
                        }
                    }
                }
            }
            return path;
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }

    public partial class Reachability
    {
        private readonly Map map;

        public Reachability(Map map)
        {
            this.map = map;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams)
        {
            if (!dest.IsValid)
            {
                return false;
            }
            return start == dest.Cell || map.pathFinder.FindPathNow(start, dest, traverseParams, peMode).Found;
        }
    }

    /// <summary>
    /// Walks a pawn along a found path one cell at a time, each step costing the cell's move ticks.
    /// </summary>
    public partial class Pawn_PathFollower
    {
        private Pawn pawn;
        private PawnPath curPath;
        private LocalTargetInfo destination;
        private PathEndMode peMode;
        private int nextCellCostLeft;
        private bool moving;

        public Pawn_PathFollower(Pawn newPawn)
        {
            pawn = newPawn;
        }

        public bool Moving => moving;

        public bool StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest;
            this.peMode = peMode;
            curPath = pawn.Map.pathFinder.FindPathNow(pawn.Position, dest, TraverseParms.For(pawn), peMode);
            if (!curPath.Found)
            {
                moving = false;
                StandInHost.Print(pawn.LabelShort + " finds no path to " + dest + ".");
                return false;
            }
            curPath.nodes.RemoveAt(0);
            moving = curPath.nodes.Count > 0;
            nextCellCostLeft = moving ? Mathf.RoundToInt(CostToMoveIntoCell(curPath.nodes[0])) : 0;
            return true;
        }

        public void StopDead()
        {
            moving = false;
            curPath = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CostToMoveIntoCell(IntVec3 c)
        {
            float cost = c.AdjacentToDiagonal(pawn.Position) ? pawn.TicksPerMoveDiagonal : pawn.TicksPerMoveCardinal;
            int gridCost = pawn.Map.pathing.Normal.pathGrid.PerceivedPathCostAt(c);
            return cost + Math.Min(gridCost, 450);
        }

        public void PatherTick()
        {
            if (!moving || pawn.Downed || pawn.stances.stunner.Stunned)
            {
                return;
            }
            if (--nextCellCostLeft > 0)
            {
                return;
            }
            IntVec3 next = curPath.nodes[0];
            Thing blocker = next.GetThingList(pawn.Map).FirstOrDefault(t => t != pawn && t.BlocksPawn(pawn));
            if (blocker != null)
            {
                if (peMode == PathEndMode.OnCell || curPath.nodes.Count > 1)
                {
                    StandInHost.Print(pawn.LabelShort + " is blocked by " + blocker.LabelShort + ".");
                }
                StopDead();
                return;
            }
            pawn.Position = next;
            curPath.nodes.RemoveAt(0);
            foreach (Building_Trap trap in next.GetThingList(pawn.Map).OfType<Building_Trap>().ToList())
            {
                trap.Spring(pawn);
            }
            if (!pawn.Spawned || curPath == null || curPath.nodes.Count == 0)
            {
                StopDead();
                return;
            }
            nextCellCostLeft = Mathf.RoundToInt(CostToMoveIntoCell(curPath.nodes[0]));
        }
    }
}
