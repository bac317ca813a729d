// Stand-in for RimWorld's graphics and pawn rendering: graphics only hold a texture path, colour and
// size, and the pawn renderer writes what it would draw as text rows instead of drawing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public partial class Graphic
    {
        public string path;
        public Color color = Color.white;
        public Vector2 drawSize = Vector2.one;
        public Shader shader;

        public virtual void Init(string texPath, Shader useShader, Vector2 size, Color useColor)
        {
            path = texPath;
            shader = useShader;
            drawSize = size;
            color = useColor;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + path + ")";
        }
    }

    /// <summary>
    /// One texture at the path.
    /// </summary>
    public partial class Graphic_Single : Graphic
    {
        public Texture2D texture;

        public override void Init(string texPath, Shader useShader, Vector2 size, Color useColor)
        {
            base.Init(texPath, useShader, size, useColor);
            texture = ContentFinder<Texture2D>.Get(texPath, false);
        }
    }

    /// <summary>
    /// One texture per facing: path_north, path_east, path_south, path_west (east stands in for a
    /// missing west).
    /// </summary>
    public partial class Graphic_Multi : Graphic
    {
        public Texture2D north;
        public Texture2D east;
        public Texture2D south;
        public Texture2D west;

        public override void Init(string texPath, Shader useShader, Vector2 size, Color useColor)
        {
            base.Init(texPath, useShader, size, useColor);
            north = ContentFinder<Texture2D>.Get(texPath + "_north", false);
            east = ContentFinder<Texture2D>.Get(texPath + "_east", false);
            south = ContentFinder<Texture2D>.Get(texPath + "_south", false);
            // West reuses the east texture unmirrored here, whereas RimWorld draws a missing west
            // as the east texture flipped.
            west = ContentFinder<Texture2D>.Get(texPath + "_west", false) ?? east;
        }
    }

    public static partial class ShaderDatabase
    {
        public static readonly Shader Cutout = new Shader { name = "Cutout" };
        public static readonly Shader CutoutComplex = new Shader { name = "CutoutComplex" };
    }

    /// <summary>
    /// One graphic per class, path, shader, size and colour.
    /// </summary>
    public static partial class GraphicDatabase
    {
        private static readonly Dictionary<string, Graphic> Cache = new Dictionary<string, Graphic>();

        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new()
        {
            return (T)Get(typeof(T), path, shader, drawSize, color);
        }

        public static Graphic Get(Type graphicClass, string path, Shader shader, Vector2 drawSize, Color color)
        {
            string key = graphicClass.Name + "|" + path + "|" + shader?.name + "|" + drawSize + "|" + color;
            if (!Cache.TryGetValue(key, out Graphic graphic))
            {
                graphic = (Graphic)Activator.CreateInstance(graphicClass);
                graphic.Init(path, shader, drawSize, color);
                Cache[key] = graphic;
            }

            return graphic;
        }
    }

    /// <summary>
    /// Pawns whose portrait must be redrawn.
    /// </summary>
    public static partial class PortraitsCache
    {
        private static readonly HashSet<Pawn> Dirty = new HashSet<Pawn>();

        public static void SetDirty(Pawn pawn)
        {
            // A pawn stays in this set for good and no portrait is redrawn, whereas RimWorld flags
            // the cached portrait to be rendered again.
            Dirty.Add(pawn);
        }

        public static bool IsDirty(Pawn pawn)
        {
            return Dirty.Contains(pawn);
        }
    }

    /// <summary>
    /// Cells whose map mesh must be rebuilt, with the layers asked for.
    /// </summary>
    public partial class MapDrawer
    {
        public readonly Dictionary<IntVec3, ulong> dirtyCells = new Dictionary<IntVec3, ulong>();

        public void MapMeshDirty(IntVec3 loc, ulong dirtyFlags)
        {
            // Flags for a cell are OR-ed together and nothing is ever rebuilt, whereas RimWorld
            // marks the map section holding the cell so its mesh is regenerated.
            dirtyCells.TryGetValue(loc, out ulong flags);
            dirtyCells[loc] = flags | dirtyFlags;
        }
    }

    public partial class Pawn_DrawTracker
    {
        public PawnRenderer renderer;

        public Pawn_DrawTracker(Pawn pawn)
        {
            renderer = new PawnRenderer(pawn);
        }
    }

    public partial struct PawnDrawParms
    {
        public Pawn pawn;
        public Vector3 drawLoc;
    }

    /// <summary>
    /// Renders a pawn as text rows: each node of its render tree that can draw now and has a
    /// graphic, with its path and scale, then the shadow. Results are cached until the graphics are
    /// marked dirty unless a caller disables the cache.
    /// </summary>
    public partial class PawnRenderer
    {
        private Pawn pawn;
        public PawnRenderTree renderTree;
        private List<string> results;

        public PawnRenderer(Pawn forPawn)
        {
            pawn = forPawn;
            renderTree = new PawnRenderTree(forPawn);
        }

        public void SetAllGraphicsDirty()
        {
            renderTree.SetDirty();
            results = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParallelGetPreRenderResults(Vector3 drawLoc, bool disableCache = false)
        {
            if (!disableCache && results != null && !renderTree.Dirty)
            {
                return;
            }

            renderTree.EnsureInitialized();
            var rows = new List<string>();
            foreach (PawnRenderNode node in renderTree.nodes)
            {
                var parms = new PawnDrawParms { pawn = pawn, drawLoc = drawLoc };
                if (!node.Worker.CanDrawNow(node, parms))
                {
                    rows.Add(node.debugLabel + ": not drawn");
                }
                else if (node.graphic == null)
                {
                    rows.Add(node.debugLabel + ": hidden (no graphic)");
                }
                else
                {
                    rows.Add(node.debugLabel + ": " + node.graphic.path + " scale " + node.Worker.ScaleFor(node, parms));
                }
            }

            results = rows;
        }

        public void RenderPawnAt(Vector3 drawLoc, bool drawShadow = true)
        {
            ParallelGetPreRenderResults(drawLoc);
            foreach (string row in results)
            {
                GuiRecorder.Record("render", row, new Rect(drawLoc.x, drawLoc.z, 1f, 1f));
            }

            if (drawShadow)
            {
                DrawShadowInternal(drawLoc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderShadowOnlyAt(Vector3 loc)
        {
            GuiRecorder.Record("render", "shadow only at " + loc, new Rect(loc.x, loc.z, 1f, 1f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawShadowInternal(Vector3 drawLoc)
        {
            GuiRecorder.Record("render", "shadow at " + drawLoc, new Rect(drawLoc.x, drawLoc.z, 1f, 1f));
        }
    }

    /// <summary>
    /// The nodes of one pawn: body; head, hair and beard for humanlikes; one node per worn apparel.
    /// Graphics are resolved through each node's GraphicFor when the tree is built.
    /// </summary>
    public partial class PawnRenderTree
    {
        public readonly Pawn pawn;
        public readonly List<PawnRenderNode> nodes = new List<PawnRenderNode>();
        private bool dirty = true;

        public PawnRenderTree(Pawn forPawn)
        {
            pawn = forPawn;
        }

        public bool Dirty => dirty;

        public void SetDirty()
        {
            dirty = true;
        }

        public void EnsureInitialized()
        {
            if (!dirty)
            {
                return;
            }

            // This stub always builds the same fixed node list, whereas RimWorld builds the tree
            // from render tree defs and more node types.
            nodes.Clear();
            nodes.Add(new PawnRenderNode_Body());
            if (pawn.RaceProps.Humanlike)
            {
                nodes.Add(new PawnRenderNode_Head());
                nodes.Add(new PawnRenderNode_Hair());
                nodes.Add(new PawnRenderNode_Beard());
            }

            foreach (Apparel apparel in WornApparel())
            {
                nodes.Add(new PawnRenderNode_Apparel(apparel));
            }

            foreach (PawnRenderNode node in nodes)
            {
                node.tree = this;
                node.graphic = node.GraphicFor(pawn);
            }

            dirty = false;
        }

        private IEnumerable<Apparel> WornApparel()
        {
            return pawn.apparel?.WornApparel ?? new List<Apparel>();
        }
    }

    public partial class PawnRenderNode
    {
        public PawnRenderTree tree;
        public string debugLabel;
        public Graphic graphic;
        public PawnRenderNodeWorker Worker = new PawnRenderNodeWorker();

        public virtual Graphic GraphicFor(Pawn pawn)
        {
            // The base node always gives null here, so such a node shows as hidden, whereas
            // RimWorld's base node loads a graphic from its texture path.
            return null;
        }

        protected static Graphic PartGraphic(Pawn pawn, string part)
        {
            return GraphicDatabase.Get<Graphic_Multi>("Things/Pawn/" + pawn.def.defName + "/" + part, ShaderDatabase.Cutout, Vector2.one, Color.white);
        }
    }

    public partial class PawnRenderNode_Body : PawnRenderNode
    {
        public PawnRenderNode_Body()
        {
            debugLabel = "body";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Graphic GraphicFor(Pawn pawn)
        {
            return PartGraphic(pawn, "Body");
        }
    }

    public partial class PawnRenderNode_Head : PawnRenderNode
    {
        public PawnRenderNode_Head()
        {
            debugLabel = "head";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Graphic GraphicFor(Pawn pawn)
        {
            return PartGraphic(pawn, "Head");
        }
    }

    public partial class PawnRenderNode_Hair : PawnRenderNode
    {
        public PawnRenderNode_Hair()
        {
            debugLabel = "hair";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Graphic GraphicFor(Pawn pawn)
        {
            return PartGraphic(pawn, "Hair");
        }
    }

    public partial class PawnRenderNode_Beard : PawnRenderNode
    {
        public PawnRenderNode_Beard()
        {
            debugLabel = "beard";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Graphic GraphicFor(Pawn pawn)
        {
            return PartGraphic(pawn, "Beard");
        }
    }

    /// <summary>
    /// A worn apparel's graphic; headgear is drawn by the head apparel worker, the rest by the body
    /// apparel worker.
    /// </summary>
    public partial class PawnRenderNode_Apparel : PawnRenderNode
    {
        public readonly Apparel apparel;

        public PawnRenderNode_Apparel(Apparel worn)
        {
            apparel = worn;
            debugLabel = "apparel " + worn.LabelShort;
            bool onHead = worn.def.apparel != null && worn.def.apparel.onHead;
            Worker = onHead ? new PawnRenderNodeWorker_Apparel_Head() : new PawnRenderNodeWorker_Apparel_Body();
        }

        public override Graphic GraphicFor(Pawn pawn)
        {
            string texPath = apparel.def.graphicData?.texPath ?? "Things/Apparel/" + apparel.def.defName;
            return GraphicDatabase.Get<Graphic_Multi>(texPath, ShaderDatabase.Cutout, Vector2.one, apparel.DrawColor);
        }
    }

    public partial class PawnRenderNodeWorker
    {
        public virtual bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            // This stub refuses every dead pawn and checks nothing else, whereas RimWorld's worker
            // tests the node's properties against the draw parameters and still draws dead pawns,
            // as corpses.
            return parms.pawn != null && !parms.pawn.Dead;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Vector3 ScaleFor(PawnRenderNode node, PawnDrawParms parms)
        {
            return new Vector3(node.graphic.drawSize.x, 1f, node.graphic.drawSize.y);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public partial class PawnRenderNodeWorker_Apparel_Body : PawnRenderNodeWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            return base.CanDrawNow(node, parms);
        }
    }

    public partial class PawnRenderNodeWorker_Apparel_Head : PawnRenderNodeWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms)
        {
            // Headgear is drawn whenever the base allows it, whereas RimWorld's head apparel
            // worker can also hide headgear.
            return base.CanDrawNow(node, parms);
        }
    }
}
