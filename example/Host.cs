// The game's part for the example: loads the mod once, starts a game on one home map and runs the
// commands listed in the README against it, printing what happened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace Belritec.Ben10.Example
{
    /// <summary>
    /// Holds one running game and turns text commands into game calls. Every command writes through
    /// StandInHost.Print, so Run can return just the lines that one command added.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Static, so it is shared by every Host: the first Start loads the mod and later Starts
        /// reuse the loaded defs and Mod classes, starting only a fresh game.
        /// </summary>
        private static bool modLoaded;
        /// <summary>
        /// Holds the names given by the spawn command, compared without case. Spawning again under
        /// the same name replaces the old entry. Load clears it, because the things it points to
        /// belong to the game being replaced.
        /// </summary>
        private readonly Dictionary<string, Thing> named = new Dictionary<string, Thing>(StringComparer.OrdinalIgnoreCase);

        public static string ModRoot
        {
            get
            {
                // Walks up from the executable's folder to the first folder that has
                // About/About.xml. A build output folder nested under the mod folder therefore
                // resolves to the mod folder. If no ancestor qualifies, the current working
                // directory is used.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "About", "About.xml")))
                {
                    dir = dir.Parent;
                }

                return dir?.FullName ?? Directory.GetCurrentDirectory();
            }
        }

        public static string DataDir => Path.Combine(ModRoot, "data");

        /// <summary>
        /// Read fresh on every use, so after a load or a new game it is the new game's current map.
        /// </summary>
        public Map Map => Find.CurrentMap;

        /// <summary>
        /// Loads the mod the first time (defs, strings, the Mod class, startup classes) and starts
        /// a new game.
        /// </summary>
        public static Host Start()
        {
            // Only the first call loads the mod; every call starts a new game and returns a Host
            // whose spawn names are empty.
            if (!modLoaded)
            {
                StandInHost.LoadMod(ModRoot, DataDir);
                modLoaded = true;
            }

            StandInHost.NewGame();
            return new Host();
        }

        /// <summary>
        /// A name given at spawn, else a thing on the map by its game name (see <see cref="GameName"/>).
        /// </summary>
        public Thing Named(string name)
        {
            // A spawn name wins over a game name. Otherwise every thing on the map is scanned for
            // a GameName equal to the word, ignoring case. Null comes back when nothing matches;
            // Thing and Pawn turn that into an error.
            return named.TryGetValue(name, out Thing thing) ? thing : OnMap.FirstOrDefault(t => string.Equals(GameName(t), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Joins the thing list with the pawn list. Distinct makes a thing that appears in both
        /// sources show up only once.
        /// </summary>
        private IEnumerable<Thing> OnMap => Map.listerThings.AllThings.Concat(Map.mapPawns.AllPawns).Distinct();

        /// <summary>
        /// The name commands accept for a thing not named at spawn: a pawn's name, else its ThingID.
        /// </summary>
        private static string GameName(Thing thing)
        {
            // Pawns are matched by their short label and every other thing by its ThingID. Two
            // pawns with the same short label resolve to whichever the scan reaches first.
            return thing is Pawn pawn ? pawn.LabelShort : thing.ThingID;
        }

        /// <summary>
        /// Runs one command line and returns the lines it printed.
        /// </summary>
        public List<string> Run(string line)
        {
            // Remembers how many output lines existed before the command. If Output held 10 lines
            // and the command prints 2, Skip(10) returns just those 2. Blank lines and lines
            // starting with # print nothing and return an empty list.
            int start = StandInHost.Output.Count;
            string[] words = Split(line);
            if (words.Length > 0 && !words[0].StartsWith("#"))
            {
                try
                {
                    Execute(words);
                }
                catch (Exception e)
                {
                    // Any exception from a command, including a missing word that makes an index
                    // throw, is printed as an error line. The rest of a script still runs.
                    StandInHost.Print("error: " + e.Message);
                }
            }

            return StandInHost.Output.Skip(start).ToList();
        }

        private void Execute(string[] w)
        {
            switch (w[0])
            {
                case "spawn":
                    Spawn(w);
                    break;
                case "give":
                    // Creates a new weapon from the def name and adds it to the pawn's equipment.
                    // If the made thing is not a ThingWithComps, the cast throws and Run prints
                    // the error.
                    Pawn(w[1]).equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(w[2])));
                    Print(w[1] + " holds " + w[2]);
                    break;
                case "use":
                    UseItem(Pawn(w[1]), Thing(w[2]));
                    break;
                case "draft":
                    // Only the exact word "on" drafts; any other word undrafts. The printed value
                    // is read back from the drafter after the change.
                    Pawn(w[1]).drafter.Drafted = w[2] == "on";
                    Print(w[1] + " drafted: " + Pawn(w[1]).drafter.Drafted);
                    break;
                case "gizmos":
                    GuiHost.DescribeGizmos(Thing(w[1])).ForEach(Print);
                    break;
                case "click":
                    Report(GuiHost.ClickGizmo(Thing(w[1]), w[2]));
                    break;
                case "target":
                    Report(GuiHost.HandTarget(Target(w[1])));
                    break;
                case "window":
                    GuiHost.DrawTopWindow().ForEach(Print);
                    break;
                case "press":
                    // "wheel down" scrolls down and "wheel" with any other word scrolls up.
                    // "right" right-clicks, and any other word presses the row of that name.
                    // Handed prints whether the row was found.
                    Handed(w[1] == "wheel" ? GuiHost.Scroll(w[2] == "down") : w[1] == "right" ? GuiHost.RightClick() : GuiHost.Press(w[1]));
                    break;
                case "set":
                    // "reset" double-clicks the row. A number parsed with the invariant culture
                    // sets the row's value, so "set Speed 0.5" calls SetValue("Speed", 0.5f). Any
                    // other word presses the row.
                    Handed(w[2] == "reset" ? GuiHost.DoubleClick(w[1]) : float.TryParse(w[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? GuiHost.SetValue(w[1], value) : GuiHost.Press(w[1]));
                    break;
                case "close":
                    Handed(GuiHost.CloseTopWindow());
                    break;
                case "settings":
                    // First throws when no Ben10Mod instance was constructed; Run prints that as
                    // an error.
                    GuiHost.OpenModSettings(LoadedModHandles.First(mod => mod is Ben10Mod));
                    Print("options window opened");
                    break;
                case "incident":
                    var def = DefDatabase<IncidentDef>.GetNamed(w[1]);
                    // The parameters target the current map. The printed result is the worker's
                    // own TryExecute result.
                    Print(def.defName + " fired: " + def.Worker.TryExecute(StorytellerUtility.DefaultParmsNow(def.category, Map)));
                    break;
                case "damage":
                    // The amount uses the invariant culture, so "damage bob Cut 12.5" deals 12.5
                    // Cut damage. The thing is then shown so its hit points and hediffs can be
                    // checked.
                    Thing(w[1]).TakeDamage(new DamageInfo(DefDatabase<DamageDef>.GetNamed(w[2]), float.Parse(w[3], System.Globalization.CultureInfo.InvariantCulture)));
                    Show(Thing(w[1]));
                    break;
                case "goto":
                    WalkTo(Pawn(w[1]), Cell(w[2]));
                    break;
                case "tick":
                    // Defaults to one tick. "tick 60" runs 60 single ticks and then prints the
                    // game tick count. A word that is not a number throws a FormatException.
                    int ticks = w.Length > 1 ? int.Parse(w[1]) : 1;
                    for (int i = 0; i < ticks; i++)
                    {
                        Find.TickManager.DoSingleTick();
                    }

                    Print("tick " + Find.TickManager.TicksGame);
                    break;
                case "show":
                    Show(Thing(w[1]));
                    break;
                case "map":
                    // A reverse lookup finds a spawn name for each thing. When there is none, the
                    // default pair's null key falls through to the game name.
                    Map.listerThings.AllThings.ForEach(t => Print(t.Position + " " + (named.FirstOrDefault(n => n.Value == t).Key ?? GameName(t)) + ": " + t.LabelShort + " (" + t.def.defName + ")"));
                    break;
                case "colonists":
                    Print("free colonists: " + PawnsFinder.AllMaps_FreeColonists.Count() + ", on map: " + Map.mapPawns.FreeColonistsSpawnedOrInPlayerEjectablePodsCount);
                    // Forces the game-over check before GameEnding is read, so the printed value
                    // reflects the colonist counts just printed rather than the last periodic
                    // check.
                    Current.Game.gameEnder.CheckOrUpdateGameOver();
                    Print("game over: " + Current.Game.gameEnder.GameEnding);
                    break;
                case "architect":
                    GuiHost.VisibleBuildDesignators().ForEach(d => Print(d.Label));
                    break;
                case "save":
                    // Saves go to data/<name>.xml under the mod folder, the same path load reads.
                    StandInHost.SaveGame(Path.Combine(DataDir, w[1] + ".xml"));
                    Print("saved " + w[1]);
                    break;
                case "load":
                    Load(w[1]);
                    break;
                default:
                    Print("unknown command: " + w[0]);
                    break;
            }
        }

        private void Spawn(string[] w)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamed(w[1]);
            // A fifth word "hostile" picks the first faction hostile to the player whose humanlike
            // flag is the opposite of the race being a mechanoid. A mechanoid gets a non-humanlike
            // hostile faction; anything else gets a humanlike one. Without that word the player
            // faction is used, and First throws when no faction fits.
            Faction faction = w.Length > 4 && w[4] == "hostile" ? Find.FactionManager.AllFactions.First(f => f.HostileTo(Faction.OfPlayer) && f.def.humanlikeFaction != (def.race?.IsMechanoid == true)) : Faction.OfPlayer;
            // A def with a race becomes a pawn of the first PawnKindDef for that race (First
            // throws if there is none). Every other def becomes a plain thing.
            Thing thing = def.race != null
                ? PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.AllDefs.First(k => k.race == def), faction)
                : ThingMaker.MakeThing(def);
            if (thing is Pawn pawn)
            {
                // Pawns also carry the spawn name as their in-game name. Buildings take the
                // faction, and other things are left without one.
                pawn.Name = new NameSingle(w[2]);
            }
            else if (def.category == ThingCategory.Building)
            {
                thing.SetFaction(faction);
            }

            GenSpawn.Spawn(thing, Cell(w[3]), Map);
            // Stored only after spawning, so a failed spawn leaves the earlier entry under that
            // name in place.
            named[w[2]] = thing;
            Print("spawned " + w[2] + " (" + def.defName + ") at " + thing.Position);
        }

        /// <summary>
        /// The game's "use" menu entry: refused with the item's reason, or the pawn goes and uses it.
        /// </summary>
        private static void UseItem(Pawn pawn, Thing item)
        {
            // A thing without CompUsable throws, and Run prints it as an error. The comp's
            // CanBeUsedBy check runs before any job is ordered, so a refusal prints the item's
            // reason and orders nothing.
            CompUsable usable = item.TryGetComp<CompUsable>() ?? throw new ArgumentException(item.LabelShort + " cannot be used");
            AcceptanceReport report = usable.CanBeUsedBy(pawn);
            if (!report.Accepted)
            {
                Print("refused: " + report.Reason);
                return;
            }

            pawn.jobs.TryTakeOrderedJob(Verse.AI.JobMaker.MakeJob(usable.Props.useJob, item), Verse.AI.JobTag.Misc);
            Print(pawn.LabelShort + " goes to use " + item.LabelShort);
        }

        /// <summary>
        /// The game's move order: taken only when the cell can be reached.
        /// </summary>
        private void WalkTo(Pawn pawn, IntVec3 cell)
        {
            // Checks that the cell can be reached, ending on the cell itself, with the pawn's own
            // traverse rules. When it cannot, nothing is ordered.
            if (!Map.reachability.CanReach(pawn.Position, cell, Verse.AI.PathEndMode.OnCell, TraverseParms.For(pawn)))
            {
                Print(pawn.LabelShort + " cannot reach " + cell);
                return;
            }

            pawn.jobs.TryTakeOrderedJob(Verse.AI.JobMaker.MakeJob(JobDefOf.Goto, cell), Verse.AI.JobTag.Misc);
            Print(pawn.LabelShort + " walks to " + cell);
        }

        private void Load(string file)
        {
            string path = Path.Combine(DataDir, file + ".xml");
            // A missing save keeps both the current game and the spawn names unchanged.
            if (!File.Exists(path))
            {
                Print("no save named " + file + "; the current game goes on");
                return;
            }

            StandInHost.LoadGame(path);
            // After a load, spawn names are gone, but things can still be named by their game name
            // through the map scan.
            named.Clear();
            Print("loaded " + file);
        }

        private void Show(Thing thing)
        {
            // Hit points are printed only for defs that use them. The destroyed flag is printed
            // only when the thing is destroyed.
            Print(thing.LabelCap + " at " + thing.Position + ", faction " + (thing.Faction?.Name ?? "none") + (thing.def.useHitPoints ? ", hit points " + thing.HitPoints : string.Empty) + (thing.Destroyed ? ", destroyed" : string.Empty));
            if (thing is Pawn pawn)
            {
                // A pawn without stances or a stunner is reported as not stunned rather than
                // throwing.
                Print("  dead " + pawn.Dead + ", downed " + pawn.Downed + ", stunned " + (pawn.stances?.stunner?.Stunned ?? false) + ", mental state " + (pawn.MentalStateDef?.defName ?? "none"));
                pawn.health.hediffSet.hediffs.ForEach(h => Print("  hediff " + h.def.defName + " " + h.LabelInBrackets));
                if (pawn.genes != null)
                {
                    Print("  xenotype " + pawn.genes.Xenotype?.defName + ", genes " + string.Join(" ", pawn.genes.GenesListForReading.Select(g => g.def.defName)));
                }

                pawn.abilities?.AllAbilitiesForReading.ForEach(a => Print("  ability " + a.def.defName + " cooldown " + a.CooldownTicksRemaining));
                Print("  weapon " + (pawn.equipment?.Primary?.def.defName ?? "none") + ", drafted " + (pawn.drafter?.Drafted ?? false));
                Print("  move speed " + Stat(pawn, StatDefOf.MoveSpeed) + ", melee damage x" + Stat(pawn, StatDefOf.MeleeDamageFactor) + ", incoming damage x" + Stat(pawn, StatDefOf.IncomingDamageFactor));
                GuiHost.RenderPawn(pawn).ForEach(r => Print("  draw " + r));
            }
            else
            {
                Print("  work speed x" + Stat(thing, StatDefOf.WorkTableWorkSpeedFactor) + ", research speed x" + Stat(thing, StatDefOf.ResearchSpeedFactor) + ", draw colours " + thing.DrawColor + " " + thing.DrawColorTwo);
            }

            string inspect = thing.GetInspectString();
            if (!string.IsNullOrEmpty(inspect))
            {
                // Indents every continuation line of a multi-line inspect string to match the
                // two-space detail lines above.
                Print("  " + inspect.Replace("\n", "\n  "));
            }
        }

        private static string Stat(Thing thing, StatDef stat)
        {
            // Formats with at most two decimals in the invariant culture: 1.256 prints as "1.26"
            // and 1 prints as "1".
            return thing.GetStatValue(stat).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static IEnumerable<Mod> LoadedModHandles => StandInHost.Mods;

        private Pawn Pawn(string name)
        {
            // Fails in two ways: "nothing named" when no thing matches, and "is not a pawn" when
            // the match is not a pawn.
            return Thing(name) as Pawn ?? throw new ArgumentException(name + " is not a pawn");
        }

        private Thing Thing(string name)
        {
            return Named(name) ?? throw new ArgumentException("nothing named " + name);
        }

        private LocalTargetInfo Target(string word)
        {
            // A word with a comma is a cell, so "10,12" targets cell (10, 0, 12). Any other word
            // is looked up as a thing.
            return word.Contains(',') ? new LocalTargetInfo(Cell(word)) : new LocalTargetInfo(Thing(word));
        }

        private static IntVec3 Cell(string word)
        {
            string[] parts = word.Split(',');
            // Reads "x,z" with y set to 0. A word with fewer than two parts, or a non-number,
            // throws.
            return new IntVec3(int.Parse(parts[0]), 0, int.Parse(parts[1]));
        }

        private static void Report(AcceptanceReport report)
        {
            Print(report.Accepted ? "ok" : "refused: " + report.Reason);
        }

        private static void Handed(bool found)
        {
            // Prints "ok" when the GUI call reports that it found the row, and "no such row"
            // otherwise.
            Print(found ? "ok" : "no such row");
        }

        private static void Print(string line)
        {
            StandInHost.Print(line);
        }

        /// <summary>
        /// Splits on spaces, keeping "quoted labels" whole.
        /// </summary>
        private static string[] Split(string line)
        {
            var words = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            // Quote marks toggle quoted mode and are dropped, so `click bob "Turn off"` gives
            // click, bob, Turn off. Repeated spaces give no empty words, and an unclosed quote
            // keeps the rest of the line as one word. An empty pair of quotes adds no word.
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == ' ' && !quoted)
                {
                    if (current.Length > 0)
                    {
                        words.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.Length > 0)
            {
                words.Add(current.ToString());
            }

            return words.ToArray();
        }
    }
}
