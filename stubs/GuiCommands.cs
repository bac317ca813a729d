// Stand-in for RimWorld's gizmos and commands, targeting, designators and the build designators,
// selection, the colonist bar, camera jumps and map overlays: nothing drawn, each one recorded.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Yes, or no with an optional reason.
    /// </summary>
    public partial struct AcceptanceReport
    {
        private readonly bool accepted;
        private readonly string reason;

        public AcceptanceReport(string reasonText)
        {
            accepted = false;
            reason = reasonText;
        }

        private AcceptanceReport(bool isAccepted)
        {
            accepted = isAccepted;
            reason = null;
        }

        public bool Accepted => accepted;

        public string Reason => reason;

        public static AcceptanceReport WasAccepted => new AcceptanceReport(true);

        public static AcceptanceReport WasRejected => new AcceptanceReport(false);

        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport(value);

        public static implicit operator AcceptanceReport(string value) => new AcceptanceReport(value);

        public override string ToString() => accepted ? "accepted" : "rejected" + (string.IsNullOrEmpty(reason) ? string.Empty : ": " + reason);
    }

    public partial class Gizmo
    {
        public bool disabled;
        public string disabledReason;
        public float Order;

        public virtual bool Visible => true;

        public virtual void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    /// <summary>
    /// A button with a label, description and icon; ProcessInput is what a click does.
    /// </summary>
    public partial class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture icon;

        public virtual string Label => defaultLabel;

        public virtual string Desc => defaultDesc;

        public virtual void ProcessInput(Event ev)
        {
        }

        /// <summary>
        /// One line for a host: label, state, disabled reason, icon.
        /// </summary>
        public virtual string Describe()
        {
            string text = Label ?? GetType().Name;
            if (disabled)
            {
                text += " [disabled" + (string.IsNullOrEmpty(disabledReason) ? string.Empty : ": " + disabledReason) + "]";
            }

            return icon != null ? text + " (icon " + icon.name + ")" : text;
        }
    }

    public partial class Command_Action : Command
    {
        public Action action;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            action?.Invoke();
        }
    }

    public partial class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            toggleAction?.Invoke();
        }

        public override string Describe()
        {
            return base.Describe() + " [" + (isActive != null && isActive() ? "on" : "off") + "]";
        }
    }

    /// <summary>
    /// What a targeting click may pick: pawns, buildings, items (any other thing) or bare cells,
    /// then the validator.
    /// </summary>
    public partial class TargetingParameters
    {
        public bool canTargetLocations;
        public bool canTargetSelf;
        public bool canTargetPawns = true;
        public bool canTargetBuildings = true;
        public bool canTargetItems;
        public Func<TargetInfo, bool> validator;

        public bool CanTarget(TargetInfo targ, Thing caster = null)
        {
            Thing thing = targ.Thing;
            if (thing == null)
            {
                if (!canTargetLocations)
                {
                    return false;
                }
            }
            else if (thing == caster && !canTargetSelf)
            {
                return false;
            }
            else if (thing is Pawn ? !canTargetPawns : thing is Building ? !canTargetBuildings : !canTargetItems)
            {
                return false;
            }

            return validator == null || validator(targ);
        }
    }

    /// <summary>
    /// Holds the action waiting for a target; a host hands it a cell or a thing.
    /// </summary>
    public partial class Targeter
    {
        private TargetingParameters targetParams;
        private Action<LocalTargetInfo> action;
        private Action actionWhenFinished;
        private Pawn caster;

        public bool IsTargeting => action != null;

        public TargetingParameters TargetParams => targetParams;

        public Pawn Caster => caster;

        public void BeginTargeting(TargetingParameters parameters, Action<LocalTargetInfo> onTarget, Pawn targetingCaster = null, Action onFinished = null, Texture2D mouseAttachment = null, bool playSoundOnAction = true)
        {
            StopTargeting();
            targetParams = parameters ?? new TargetingParameters();
            action = onTarget;
            caster = targetingCaster;
            actionWhenFinished = onFinished;
        }

        public void StopTargeting()
        {
            targetParams = null;
            action = null;
            caster = null;
            actionWhenFinished = null;
        }

        /// <summary>
        /// A thing is checked as it is; a cell gives the first thing on it that may be targeted
        /// (pawns first, then buildings, then the rest), else the cell itself. A valid target ends
        /// targeting and runs the waiting action; an invalid one is refused and targeting goes on.
        /// </summary>
        public AcceptanceReport HandTarget(LocalTargetInfo target)
        {
            if (!IsTargeting)
            {
                return "Nothing is waiting for a target.";
            }

            Map map = caster?.MapHeld ?? Find.CurrentMap;
            LocalTargetInfo chosen = LocalTargetInfo.Invalid;
            if (target.Thing != null)
            {
                if (targetParams.CanTarget(new TargetInfo(target.Thing), caster))
                {
                    chosen = target;
                }
            }
            else if (target.Cell.IsValid && map != null && target.Cell.InBounds(map))
            {
                var things = new List<Thing>(target.Cell.GetThingList(map));
                things.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
                foreach (Thing thing in things)
                {
                    if (targetParams.CanTarget(new TargetInfo(thing), caster))
                    {
                        chosen = new LocalTargetInfo(thing);
                        break;
                    }
                }

                if (!chosen.IsValid && targetParams.CanTarget(new TargetInfo(target.Cell, map), caster))
                {
                    chosen = target;
                }
            }

            if (!chosen.IsValid)
            {
                return "Invalid target.";
            }

            Action<LocalTargetInfo> waiting = action;
            Action finished = actionWhenFinished;
            StopTargeting();
            waiting(chosen);
            finished?.Invoke();
            return true;
        }

        private static int Rank(Thing thing)
        {
            return thing is Pawn ? 0 : thing is Building ? 1 : 2;
        }
    }

    /// <summary>
    /// A command that, when clicked, becomes the selected designator; the designator manager then
    /// hands it the cells a host gives.
    /// </summary>
    public abstract partial class Designator : Command
    {
        public bool useMouseIcon;

        public Map Map => Find.CurrentMap;

        public abstract AcceptanceReport CanDesignateCell(IntVec3 loc);

        public virtual void DesignateSingleCell(IntVec3 c)
        {
        }

        public virtual void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            foreach (IntVec3 cell in cells)
            {
                if (CanDesignateCell(cell).Accepted)
                {
                    DesignateSingleCell(cell);
                }
            }
        }

        public virtual bool CanRemainSelected()
        {
            return true;
        }

        public virtual void SelectedUpdate()
        {
        }

        public virtual void Selected()
        {
        }

        public virtual void Deselected()
        {
        }

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            Find.DesignatorManager.Select(this);
        }
    }

    public partial class DesignatorManager
    {
        private Designator selected;

        public Designator SelectedDesignator => selected;

        public void Select(Designator des)
        {
            Deselect();
            selected = des;
            selected?.Selected();
        }

        public void Deselect()
        {
            Designator old = selected;
            selected = null;
            old?.Deselected();
        }

        /// <summary>
        /// Drops a designator that can no longer stay selected, else lets it draw its overlays.
        /// </summary>
        public void DesignatorManagerUpdate()
        {
            if (selected != null && !selected.CanRemainSelected())
            {
                Deselect();
            }

            selected?.SelectedUpdate();
        }

        /// <summary>
        /// Hands one cell to the selected designator: designated when it accepts, else the reason is
        /// printed.
        /// </summary>
        public AcceptanceReport HandCell(IntVec3 cell)
        {
            if (selected != null && !selected.CanRemainSelected())
            {
                Deselect();
            }

            if (selected == null)
            {
                return "No designator is selected.";
            }

            AcceptanceReport report = selected.CanDesignateCell(cell);
            if (!report.Accepted)
            {
                if (!string.IsNullOrEmpty(report.Reason))
                {
                    StandInHost.Print(report.Reason);
                }

                return report;
            }

            selected.DesignateSingleCell(cell);
            return true;
        }
    }

    public partial class BuildableDef
    {
        public bool BuildableByPlayer => designationCategory != null;

        /// <summary>
        /// Finished when every research prerequisite is finished.
        /// </summary>
        public bool IsResearchFinished
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (researchPrerequisites != null)
                {
                    foreach (ResearchProjectDef project in researchPrerequisites)
                    {
                        if (project != null && !project.IsFinished)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Selected things, in the order they were selected.
    /// </summary>
    public partial class Selector
    {
        private readonly List<object> selected = new List<object>();

        public List<object> SelectedObjects => selected;

        public Thing SingleSelectedThing => selected.Count == 1 ? selected[0] as Thing : null;

        public bool IsSelected(object obj)
        {
            return selected.Contains(obj);
        }

        public void Select(object obj, bool playSound = true, bool forceDesignatorDeselect = true)
        {
            if (obj != null && !selected.Contains(obj))
            {
                selected.Add(obj);
            }
        }

        public void Deselect(object obj)
        {
            selected.Remove(obj);
        }

        public void ClearSelection()
        {
            selected.Clear();
        }
    }

    /// <summary>
    /// The camera position is the last jump target; a jump is printed.
    /// </summary>
    public static partial class CameraJumper
    {
        public enum MovementMode
        {
            Pan,
            Cut
        }

        public static GlobalTargetInfo LastTarget;

        public static void TryJump(GlobalTargetInfo target, MovementMode mode = MovementMode.Pan)
        {
            LastTarget = target;
            StandInHost.Print("Camera " + (mode == MovementMode.Pan ? "pans" : "cuts") + " to " + (target.Thing != null ? target.Thing.LabelShort : target.ToString()));
        }

        public static void TryJumpAndSelect(GlobalTargetInfo target, MovementMode mode = MovementMode.Pan)
        {
            TryJump(target, mode);
            if (target.Thing != null)
            {
                Find.Selector.ClearSelection();
                Find.Selector.Select(target.Thing);
            }
        }
    }

    /// <summary>
    /// Map overlays drawn while a designator is selected, recorded as overlay rows.
    /// </summary>
    public static partial class GenDraw
    {
        public static void DrawRadiusRing(IntVec3 center, float radius, Color color, Func<IntVec3, bool> predicate = null)
        {
            GuiRecorder.Record("overlay", "radius ring at " + center + " radius " + GuiRecorder.Format(radius), new Rect(center.x, center.z, 1f, 1f));
        }

        public static void DrawFieldEdges(List<IntVec3> cells, Color color)
        {
            string colorName = color.r > color.g ? "red" : "cyan";
            GuiRecorder.Record("overlay", colorName + " field " + string.Join(" ", cells), new Rect(0f, 0f, 1f, 1f));
        }

        public static void DrawTargetHighlight(LocalTargetInfo target)
        {
            GuiRecorder.Record("overlay", "target highlight " + target.Cell, new Rect(target.Cell.x, target.Cell.z, 1f, 1f));
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>
    /// Places one buildable: shown when its research is finished; a cell is accepted when it is in
    /// bounds, standable and holds no building. With god mode the thing is built at once, else a
    /// blueprint is reported.
    /// </summary>
    public partial class Designator_Build : Designator
    {
        private readonly BuildableDef entDef;

        public Designator_Build(BuildableDef def)
        {
            entDef = def;
            defaultLabel = def.label;
            defaultDesc = def.description;
        }

        public BuildableDef PlacingDef => entDef;

        public override bool Visible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return entDef.IsResearchFinished;
            }
        }

        public override AcceptanceReport CanDesignateCell(IntVec3 loc)
        {
            if (Map == null || !loc.InBounds(Map))
            {
                return false;
            }

            if (loc.GetEdifice(Map) != null)
            {
                return "Space already occupied.";
            }

            return loc.Standable(Map) ? AcceptanceReport.WasAccepted : "Not standable.";
        }

        public override void DesignateSingleCell(IntVec3 c)
        {
            if (DebugSettings.godMode && entDef is ThingDef thingDef)
            {
                Thing thing = ThingMaker.MakeThing(thingDef);
                thing.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(thing, c, Map);
                StandInHost.Print("Built " + thing.LabelShort + " at " + c);
                return;
            }

            StandInHost.Print("Blueprint for " + entDef.label + " placed at " + c);
        }

        /// <summary>
        /// One build designator for every def with a designation category.
        /// </summary>
        public static List<Designator_Build> AllBuildDesignators()
        {
            var list = new List<Designator_Build>();
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (def.BuildableByPlayer)
                {
                    list.Add(new Designator_Build(def));
                }
            }

            return list;
        }
    }

    /// <summary>
    /// Handles clicks on a colonist's portrait: a click selects, a double click jumps to and selects.
    /// </summary>
    public partial class ColonistBarColonistDrawer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleClicks(Rect rect, Pawn colonist, ref bool reordering)
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.MouseDown || current.button != 0 || !rect.Contains(current.mousePosition))
            {
                return;
            }

            if (current.clickCount >= 2)
            {
                CameraJumper.TryJumpAndSelect(new GlobalTargetInfo(colonist));
            }
            else
            {
                Find.Selector.ClearSelection();
                Find.Selector.Select(colonist);
            }

            current.Use();
        }
    }

    /// <summary>
    /// Portraits of the free colonists in a row, rebuilt when marked dirty or a tick has passed.
    /// </summary>
    public partial class ColonistBar
    {
        public const float EntrySize = 48f;
        private readonly ColonistBarColonistDrawer drawer = new ColonistBarColonistDrawer();
        private readonly List<Pawn> entries = new List<Pawn>();
        private bool entriesDirty = true;
        private int builtTick = -1;

        public List<Pawn> Entries
        {
            get
            {
                int tick = Find.TickManager?.TicksGame ?? 0;
                if (entriesDirty || tick != builtTick)
                {
                    entries.Clear();
                    entries.AddRange(PawnsFinder.AllMaps_FreeColonists);
                    entriesDirty = false;
                    builtTick = tick;
                }

                return entries;
            }
        }

        public void MarkColonistsDirty()
        {
            entriesDirty = true;
        }

        public Rect EntryRect(int index)
        {
            return new Rect(10f + index * (EntrySize + 8f), 10f, EntrySize, EntrySize);
        }

        public void ColonistBarOnGUI()
        {
            List<Pawn> pawns = Entries;
            for (int i = 0; i < pawns.Count; i++)
            {
                Rect rect = EntryRect(i);
                GuiRecorder.Record("colonist", pawns[i].LabelShort, rect);
                bool reordering = false;
                drawer.HandleClicks(rect, pawns[i], ref reordering);
            }
        }
    }
}
