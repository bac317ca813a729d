// Stand-in for RimWorld: pawns, health and hediffs, genes, abilities and verbs, drafting, jobs and item use.
namespace Verse
{
    public partial class Pawn : ThingWithComps { }
    public partial class Pawn_HealthTracker { }
    public partial class Hediff : IExposable { }
    public partial class HediffWithComps : Hediff { }
    public partial class HediffComp { }
    public partial class HediffCompProperties { }
    public partial class Verb { }
}
namespace RimWorld
{
    using Verse;
    public partial class Verb_CastAbility : Verb { }
    public partial class Pawn_GeneTracker { }
    public partial class Pawn_DraftController { }
    public partial class CompUseEffect { }
    public partial class CompProperties_UseEffect { }
}
