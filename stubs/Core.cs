// Stand-in for RimWorld: defs, def loading, startup, settings, saving (Scribe), game and tick loop, text and logging.
namespace Verse
{
    public partial class Def { }
    public partial class BuildableDef : Def { }
    public partial class ThingDef : BuildableDef { }
    public partial class HediffDef : Def { }
    public partial class FleckDef : Def { }
    public partial class SoundDef : Def { }
    public partial class DamageDef : Def { }
    public partial class PathGridDef : Def { }
    public partial struct IntRange { }
    public partial struct FloatRange { }
    public partial interface IExposable { }
    public partial class StaticConstructorOnStartup : System.Attribute { }
    public partial class Game { }
    public partial class GameComponent : IExposable { }
    public partial class Mod { }
    public partial class ModSettings : IExposable { }
    public partial class ModContentPack { }
}
namespace RimWorld
{
    using Verse;
    public partial class DefOf : System.Attribute { }
    public partial class AbilityDef : Def { }
    public partial class StatDef : Def { }
    public partial class XenotypeDef : Def { }
    public partial class GeneDef : Def { }
    public partial class StatModifier { }
    public partial class IncidentParms { }
    public partial class IncidentWorker { }
}
