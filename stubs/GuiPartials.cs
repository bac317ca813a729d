// Stand-in for RimWorld: the drawing-side members that the GUI area adds to types owned by other
// areas (pawn draw tracker, map drawer, worn apparel), kept together so an owner can merge them.
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public partial class Pawn
    {
        private Pawn_DrawTracker drawer;
        private Pawn_ApparelTracker apparelTracker;

        public Pawn_DrawTracker Drawer => drawer ??= new Pawn_DrawTracker(this);

        public Pawn_ApparelTracker apparel => apparelTracker ??= new Pawn_ApparelTracker(this);
    }

    public partial class Map
    {
        public MapDrawer mapDrawer = new MapDrawer();
    }

    public partial class ThingDef
    {
        public ApparelProperties apparel;
    }
}

namespace RimWorld
{
    using Verse;

    public partial class ApparelProperties
    {
        public bool onHead;
    }

    public partial class Apparel : ThingWithComps
    {
    }

    /// <summary>
    /// What a pawn wears; the renderer draws one node per piece.
    /// </summary>
    public partial class Pawn_ApparelTracker
    {
        public Pawn pawn;
        private readonly List<Apparel> worn = new List<Apparel>();

        public Pawn_ApparelTracker(Pawn wearer)
        {
            pawn = wearer;
        }

        public List<Apparel> WornApparel => worn;

        public void Wear(Apparel newApparel)
        {
            if (!worn.Contains(newApparel))
            {
                worn.Add(newApparel);
                pawn.Drawer.renderer.SetAllGraphicsDirty();
            }
        }

        public void Remove(Apparel oldApparel)
        {
            if (worn.Remove(oldApparel))
            {
                pawn.Drawer.renderer.SetAllGraphicsDirty();
            }
        }
    }
}
