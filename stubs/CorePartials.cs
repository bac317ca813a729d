// Stand-in for RimWorld: declarations that the core area needs on types owned by other areas of the stand-in.
namespace Verse
{
    public partial class VerbProperties
    {
    }

    public partial class CompProperties
    {
    }
}

namespace RimWorld
{
    public partial class FactionManager
    {
    }
}
