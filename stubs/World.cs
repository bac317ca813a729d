// Stand-in for RimWorld: the map, things, buildings, projectiles, flyers, damage, factions, pathing and colonist counts.
namespace Verse
{
    public partial class Thing { }
    public partial class ThingWithComps : Thing { }
    public partial class Building : ThingWithComps { }
    public partial class Corpse : ThingWithComps { }
    public partial class Projectile : ThingWithComps { }
    public partial class PawnFlyer : Thing { }
    public partial struct IntVec3 { }
    public partial struct LocalTargetInfo { }
    public partial struct TargetInfo { }
    public partial struct DamageInfo { }
    public partial struct TraverseParms { }
    public partial class Map { }
    public partial class MapPawns { }
    public partial class Faction { }
    public partial interface IThingHolder { }
    public partial class ThingOwner { }
    public partial class DamageWorker { }
    public partial class PathGrid { }
    public partial class PathFinder { }
    public partial class PathFinderMapData { }
    public partial struct PathFinderCostTuning { }
    public partial class PathRequest { public interface IPathGridCustomizer { } }
    public partial struct PathGridJob { }
}
namespace Verse.AI
{
    public partial class Pawn_PathFollower { }
    public enum PathEndMode { None }
    public partial class Reachability { }
}
namespace RimWorld
{
    using Verse;
    public partial class Building_TurretGun : Building { }
    public partial class Building_Trap : Building { }
    public partial class GameEnder { }
    public static partial class PawnsFinder { }
    public partial class CompPowerTrader { }
    public partial class StatWorker { }
    public partial struct StatRequest { }
}
namespace RimWorld.Planet
{
    public partial struct GlobalTargetInfo { }
}
