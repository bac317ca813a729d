// Stand-in for RimWorld: the game, its components and tick loop, Find/Current, mods and settings, incidents, startup and the host entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum ProgramState { Entry, MapInitializing, Playing }

    public static partial class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public partial class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public ResearchManager researchManager = new ResearchManager();
        public GameEnder gameEnder = new GameEnder();
        public LetterStack letterStack = new LetterStack();
        public List<GameComponent> components = new List<GameComponent>();
        private List<Map> maps = new List<Map>();
        private int currentMapIndex;

        public Game()
        {
            FillComponents();
        }

        public List<Map> Maps => maps;

        public Map CurrentMap
        {
            get => currentMapIndex >= 0 && currentMapIndex < maps.Count ? maps[currentMapIndex] : null;
            set => currentMapIndex = value == null ? -1 : maps.IndexOf(value);
        }

        public void AddMap(Map map)
        {
            maps.Add(map);
            if (CurrentMap == null)
            {
                CurrentMap = map;
            }
        }

        public void DeinitAndRemoveMap(Map map)
        {
            // Only removes the map and, when it was current, moves to the first remaining map.
            // RimWorld also deinitialises the map it removes.
            Map current = CurrentMap;
            maps.Remove(map);
            CurrentMap = current == map ? maps.FirstOrDefault() : current;
        }

        public T GetComponent<T>() where T : GameComponent
        {
            foreach (GameComponent component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates one of every GameComponent subclass that has a (Game) constructor and is not there yet.
        /// </summary>
        public void FillComponents()
        {
            components.RemoveAll(c => c == null);
            foreach (Type type in typeof(GameComponent).AllSubclassesNonAbstract())
            {
                if (components.Any(c => c.GetType() == type))
                {
                    continue;
                }
                ConstructorInfo ctor = type.GetConstructor(new[] { typeof(Game) });
                if (ctor == null)
                {
                    Log.Warning("GameComponent " + type.Name + " has no (Game) constructor; not created.");
                    continue;
                }
                components.Add((GameComponent)ctor.Invoke(new object[] { this }));
            }
        }

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Current.Game = this;
            }
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref researchManager, "researchManager");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Values.Look(ref currentMapIndex, "currentMapIndex");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                tickManager ??= new TickManager();
                researchManager ??= new ResearchManager();
                maps ??= new List<Map>();
                components ??= new List<GameComponent>();
                FillComponents();
            }
        }
    }

    public abstract partial class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void GameComponentUpdate()
        {
        }

        public virtual void GameComponentOnGUI()
        {
        }

        public virtual void StartedNewGame()
        {
        }

        public virtual void LoadedGame()
        {
        }

        public virtual void FinalizeInit()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public partial class TickManager : IExposable
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;
        /// <summary>
        /// Equal to TicksGame in this stub; RimWorld adds the absolute tick at which the game
        /// started.
        /// </summary>
        public int TicksAbs => ticksGameInt;

        /// <summary>
        /// One game tick: the tick count, then every game component, then every map's things,
        /// then the game-over check once a second.
        /// </summary>
        public void DoSingleTick()
        {
            Game game = Current.Game;
            ticksGameInt++;
            foreach (GameComponent component in game.components.ToList())
            {
                component.GameComponentTick();
            }
            foreach (Map map in game.Maps.ToList())
            {
                map.MapPostTick();
            }
            if (ticksGameInt % GenTicks.TicksPerRealSecond == 0)
            {
                game.gameEnder.CheckOrUpdateGameOver();
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref ticksGameInt, "ticksGame");
        }
    }

    public static partial class GenTicks
    {
        public const int TicksPerRealSecond = 60;

        public static int TicksGame => Find.TickManager?.TicksGame ?? 0;
    }

    public partial class ResearchManager : IExposable
    {
        private Dictionary<string, float> progress = new Dictionary<string, float>();

        public float GetProgress(ResearchProjectDef project)
        {
            return progress.TryGetValue(project.defName, out float value) ? value : 0f;
        }

        /// <summary>
        /// Adds research points to a project; finished when they reach its base cost.
        /// </summary>
        public void AddProgress(ResearchProjectDef project, float amount)
        {
            bool wasFinished = project.IsFinished;
            progress[project.defName] = Math.Min(project.baseCost, GetProgress(project) + amount);
            if (!wasFinished && project.IsFinished)
            {
                Messages.Message("Research finished: " + project.LabelCap, MessageTypeDefOf.PositiveEvent);
            }
        }

        public void FinishProject(ResearchProjectDef project)
        {
            AddProgress(project, project.baseCost);
        }

        public void ExposeData()
        {
            List<string> names = progress.Keys.ToList();
            List<float> values = progress.Values.ToList();
            Scribe_Collections.Look(ref names, "projects", LookMode.Value);
            Scribe_Collections.Look(ref values, "progress", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                progress = new Dictionary<string, float>();
                for (int i = 0; names != null && values != null && i < names.Count && i < values.Count; i++)
                {
                    progress[names[i]] = values[i];
                }
            }
        }
    }

    public static partial class Find
    {
        private static WindowStack windowStack;
        private static Targeter targeter;
        private static DesignatorManager designatorManager;
        private static Selector selector;
        private static ColonistBar colonistBar;

        public static Game Game => Current.Game;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static ResearchManager ResearchManager => Current.Game?.researchManager;
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static List<Map> Maps => Current.Game?.Maps ?? new List<Map>();
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static Map AnyPlayerHomeMap => Maps.FirstOrDefault(m => m.IsPlayerHome);
        public static WindowStack WindowStack => windowStack ??= new WindowStack();
        public static Targeter Targeter => targeter ??= new Targeter();
        public static DesignatorManager DesignatorManager => designatorManager ??= new DesignatorManager();
        public static Selector Selector => selector ??= new Selector();
        public static ColonistBar ColonistBar => colonistBar ??= new ColonistBar();

        /// <summary>
        /// Forgets the per-game UI state (selection, targeting, designator, colonist bar) for a new or loaded game.
        /// </summary>
        internal static void ResetGameUi()
        {
            targeter = null;
            designatorManager = null;
            selector = null;
            colonistBar = null;
        }
    }

    public static partial class LongEventHandler
    {
        private static readonly List<Action> toExecuteWhenFinished = new List<Action>();

        public static void ExecuteWhenFinished(Action action)
        {
            toExecuteWhenFinished.Add(action);
        }

        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler)
        {
            // Runs the action at once on the calling thread and ignores the text key, the
            // asynchronous flag and the exception handler. RimWorld queues it as a long event that
            // runs later behind a loading screen.
            action();
        }

        /// <summary>
        /// Runs the queued actions in order, including ones queued while running.
        /// </summary>
        internal static void RunQueuedActions()
        {
            for (int i = 0; i < toExecuteWhenFinished.Count; i++)
            {
                try
                {
                    toExecuteWhenFinished[i]();
                }
                catch (Exception e)
                {
                    Log.Error("Exception in a queued startup action: " + e);
                }
            }
            toExecuteWhenFinished.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class StaticConstructorOnStartup : Attribute
    {
    }

    public partial class ModContentPack
    {
        private readonly string rootDir;
        private readonly string packageId;
        private readonly string name;

        public ModContentPack(string rootDir, string packageId, string name)
        {
            this.rootDir = rootDir;
            this.packageId = packageId;
            this.name = name;
        }

        public string RootDir => rootDir;
        public string PackageId => packageId;
        /// <summary>
        /// Both ids return the same string, in the case read from About.xml. RimWorld gives the
        /// plain package id in lower case and keeps the original case only in the player-facing
        /// one.
        /// </summary>
        public string PackageIdPlayerFacing => packageId;
        public string Name => name;
        public string FolderName => Path.GetFileName(Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar));
    }

    public abstract partial class Mod
    {
        private ModSettings modSettings;
        private readonly ModContentPack intContent;

        protected Mod(ModContentPack content)
        {
            intContent = content;
        }

        public ModContentPack Content => intContent;

        /// <summary>
        /// The settings of this mod, read from its settings file the first time (defaults when there is none).
        /// </summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null && !(modSettings is T))
            {
                Log.Error("Mod " + GetType().Name + " asked for settings of two types.");
                return null;
            }
            if (modSettings == null)
            {
                T loaded = null;
                string path = SettingsFilePath;
                if (File.Exists(path))
                {
                    try
                    {
                        Scribe.LoadFromFile(path, () => Scribe_Deep.Look(ref loaded, "ModSettings"));
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Could not read settings file " + path + ": " + e.Message);
                        loaded = null;
                    }
                }
                modSettings = loaded ?? new T();
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public string SettingsFilePath => Path.Combine(StandInHost.DataDir ?? ".", "Config",
            "Mod_" + (Content?.FolderName ?? "Unknown") + "_" + GetType().Name + ".xml");

        public virtual void WriteSettings()
        {
            modSettings?.Write();
        }

        public virtual string SettingsCategory()
        {
            return "";
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract partial class ModSettings : IExposable
    {
        public Mod Mod { get; internal set; }

        public virtual void ExposeData()
        {
        }

        /// <summary>
        /// Writes these settings to the owning mod's settings file.
        /// </summary>
        public void Write()
        {
            if (Mod == null)
            {
                Log.Error("Settings of type " + GetType().Name + " have no mod to write for.");
                return;
            }
            ModSettings self = this;
            Scribe.SaveToFile(Mod.SettingsFilePath, "SettingsBlock", () => Scribe_Deep.Look(ref self, "ModSettings"));
        }
    }

    /// <summary>
    /// Anything an incident can happen to (a map).
    /// </summary>
    public partial interface IIncidentTarget
    {
    }

    public partial class Map : IIncidentTarget
    {
    }

    /// <summary>
    /// The host side of the stand-in: loads the mod, starts, saves and loads games, and collects printed lines.
    /// </summary>
    public static partial class StandInHost
    {
        public static readonly List<string> Output = new List<string>();
        public static readonly List<string> ContentRoots = new List<string>();
        public static readonly List<Mod> Mods = new List<Mod>();

        public static string DataDir { get; set; }
        public static string ModRootDir { get; private set; }

        public static void Print(string line)
        {
            Output.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// Loads the stand-in data and the mod folder (defs, keyed strings), binds DefOfs, constructs every
        /// Mod subclass, runs the [StaticConstructorOnStartup] classes, then the queued startup actions.
        /// </summary>
        public static void LoadMod(string modRootDir, string dataDir)
        {
            ModRootDir = Path.GetFullPath(modRootDir);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            if (!ContentRoots.Contains(ModRootDir))
            {
                ContentRoots.Add(ModRootDir);
            }
            string standInDefs = Path.Combine(Path.GetDirectoryName(typeof(StandInHost).Assembly.Location) ?? AppContext.BaseDirectory, "StandInDefs");
            if (!Directory.Exists(standInDefs))
            {
                standInDefs = Path.Combine(AppContext.BaseDirectory, "StandInDefs");
            }
            LoadModAssemblies(ModRootDir);
            DefLoader.LoadFolder(standInDefs);
            DefLoader.LoadFolder(Path.Combine(ModRootDir, "Defs"));
            DefLoader.ResolveReferences();
            LanguageDatabase.LoadKeyedFolder(Path.Combine(ModRootDir, "Languages", "English", "Keyed"));
            DefOfHelper.RebindAllDefOfs();

            var pack = ReadContentPack(ModRootDir);
            foreach (Type modType in typeof(Mod).AllSubclassesNonAbstract())
            {
                if (Mods.Any(m => m.GetType() == modType))
                {
                    continue;
                }
                try
                {
                    Mods.Add((Mod)Activator.CreateInstance(modType, pack));
                }
                catch (Exception e)
                {
                    Log.Error("Could not construct mod class " + modType.Name + ": " + (e.InnerException ?? e));
                }
            }
            foreach (Type type in GenTypes.AllTypesWithAttribute<StaticConstructorOnStartup>())
            {
                try
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
                catch (Exception e)
                {
                    Log.Error("Static constructor of " + type.Name + " failed: " + (e.InnerException ?? e));
                }
            }
            LongEventHandler.RunQueuedActions();
        }

        /// <summary>
        /// A new game: factions from the FactionDefs, one home map of the given size, then the components'
        /// StartedNewGame.
        /// </summary>
        public static Game NewGame(int mapSize = 50)
        {
            Current.ProgramState = ProgramState.MapInitializing;
            Find.ResetGameUi();
            var game = new Game();
            Current.Game = game;
            foreach (FactionDef def in DefDatabase<FactionDef>.AllDefsListForReading)
            {
                game.factionManager.Add(FactionGenerator.NewFaction(def));
            }
            var map = new Map(mapSize);
            game.AddMap(map);
            map.FinalizeInit();
            Current.ProgramState = ProgramState.Playing;
            foreach (GameComponent component in game.components.ToList())
            {
                component.FinalizeInit();
                component.StartedNewGame();
            }
            return game;
        }

        public static void SaveGame(string path)
        {
            Game game = Current.Game;
            if (game == null)
            {
                Log.Error("No game to save.");
                return;
            }
            Scribe.SaveToFile(path, "savegame", () => Scribe_Deep.Look(ref game, "game"));
            Print("Saved game to " + path);
        }

        public static bool LoadGame(string path)
        {
            if (!File.Exists(path))
            {
                Log.Error("No save file at " + path);
                return false;
            }
            Game previous = Current.Game;
            Current.ProgramState = ProgramState.MapInitializing;
            Find.ResetGameUi();
            Game game = null;
            try
            {
                Scribe.LoadFromFile(path, () => Scribe_Deep.Look(ref game, "game"));
            }
            catch (Exception e)
            {
                Log.Error("Could not load " + path + ": " + e);
                game = null;
            }
            if (game == null)
            {
                Current.Game = previous;
                Current.ProgramState = previous == null ? ProgramState.Entry : ProgramState.Playing;
                return false;
            }
            Current.Game = game;
            foreach (Map map in game.Maps)
            {
                map.FinalizeInit();
            }
            Current.ProgramState = ProgramState.Playing;
            foreach (GameComponent component in game.components.ToList())
            {
                component.FinalizeInit();
                component.LoadedGame();
            }
            Print("Loaded game from " + path);
            return true;
        }

        /// <summary>
        /// Loads the mod's assemblies: dlls under the mod's Assemblies folder, and dlls beside the host
        /// that are built against the stand-in.
        /// </summary>
        private static void LoadModAssemblies(string rootDir)
        {
            var files = new List<string>();
            string modAssemblies = Path.Combine(rootDir, "Assemblies");
            if (Directory.Exists(modAssemblies))
            {
                files.AddRange(Directory.GetFiles(modAssemblies, "*.dll"));
            }
            string standInName = typeof(StandInHost).Assembly.GetName().Name;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (ReferencesAssembly(file, standInName))
                {
                    files.Add(file);
                }
            }
            HashSet<string> loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (string file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (loaded.Add(name))
                {
                    Assembly.LoadFrom(file);
                }
            }
        }

        private static bool ReferencesAssembly(string file, string referenced)
        {
            try
            {
                using var stream = File.OpenRead(file);
                using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
                if (!pe.HasMetadata)
                {
                    return false;
                }
                System.Reflection.Metadata.MetadataReader reader = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                foreach (System.Reflection.Metadata.AssemblyReferenceHandle handle in reader.AssemblyReferences)
                {
                    if (reader.GetString(reader.GetAssemblyReference(handle).Name) == referenced)
                    {
                        return true;
                    }
                }
            }
            catch (BadImageFormatException)
            {
            }
            return false;
        }

        private static ModContentPack ReadContentPack(string rootDir)
        {
            string about = Path.Combine(rootDir, "About", "About.xml");
            string packageId = Path.GetFileName(rootDir).ToLowerInvariant();
            string name = Path.GetFileName(rootDir);
            if (File.Exists(about))
            {
                XElement meta = XDocument.Load(about).Root;
                packageId = meta.Element("packageId")?.Value ?? packageId;
                name = meta.Element("name")?.Value ?? name;
            }
            return new ModContentPack(rootDir, packageId, name);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public partial class IncidentParms
    {
        public IIncidentTarget target;
        public float points = -1f;
        public bool forced;
    }

    public partial class IncidentWorker
    {
        public IncidentDef def;

        public bool CanFireNow(IncidentParms parms)
        {
            // Only asks CanFireNowSub; RimWorld's CanFireNow also applies the incident def's own
            // checks first.
            return CanFireNowSub(parms);
        }

        /// <summary>
        /// Runs the incident; prints its def when it happened.
        /// </summary>
        public bool TryExecute(IncidentParms parms)
        {
            // Prints a line to the host output for every attempt, which RimWorld's TryExecute does
            // not do.
            bool done = TryExecuteWorker(parms);
            StandInHost.Print("Incident " + def?.defName + (done ? " happened." : " did not happen."));
            return done;
        }

        protected virtual bool CanFireNowSub(IncidentParms parms)
        {
            return true;
        }

        protected virtual bool TryExecuteWorker(IncidentParms parms)
        {
            return false;
        }
    }

    public static partial class StorytellerUtility
    {
        public static IncidentParms DefaultParmsNow(IncidentCategoryDef incCat, IIncidentTarget target)
        {
            // Ignores the category and leaves points at -1. RimWorld fills in the points and other
            // fields from the storyteller for the category and target.
            return new IncidentParms { target = target };
        }
    }

    [DefOf]
    public static partial class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef PositiveEvent;
        public static MessageTypeDef RejectInput;
    }

    [DefOf]
    public static partial class LetterDefOf
    {
        public static LetterDef PositiveEvent;
    }

    [DefOf]
    public static partial class FleckDefOf
    {
        public static FleckDef ExplosionFlash;
        public static FleckDef PsycastAreaEffect;
    }

    [DefOf]
    public static partial class DamageDefOf
    {
        public static DamageDef Blunt;
        public static DamageDef Cut;
        public static DamageDef Bite;
        public static DamageDef Flame;
        public static DamageDef Bullet;
        public static DamageDef Stun;
        public static DamageDef EMP;
    }

    [DefOf]
    public static partial class StatDefOf
    {
        public static StatDef MoveSpeed;
        public static StatDef MeleeDamageFactor;
        public static StatDef IncomingDamageFactor;
        public static StatDef WorkTableWorkSpeedFactor;
        public static StatDef ResearchSpeedFactor;
        public static StatDef MaxHitPoints;
        public static StatDef Mass;
    }

    [DefOf]
    public static partial class SoundDefOf
    {
        public static SoundDef Thunder_OnMap;
    }

    [DefOf]
    public static partial class ClamorDefOf
    {
        public static ClamorDef Impact;
    }

    [DefOf]
    public static partial class MentalStateDefOf
    {
        public static MentalStateDef PanicFlee;
    }

    [DefOf]
    public static partial class JobDefOf
    {
        public static JobDef Goto;
        public static JobDef AttackMelee;
        public static JobDef AttackStatic;
        public static JobDef UseItem;
    }

    [DefOf]
    public static partial class ThingDefOf
    {
        public static ThingDef Human;
        public static ThingDef Wall;
        public static ThingDef MeteoriteIncoming;
    }

    [DefOf]
    public static partial class FactionDefOf
    {
        public static FactionDef PlayerColony;
        public static FactionDef Pirate;
        public static FactionDef Mechanoid;
    }

    [DefOf]
    public static partial class PawnKindDefOf
    {
        public static PawnKindDef Colonist;
    }

    [DefOf]
    public static partial class XenotypeDefOf
    {
        public static XenotypeDef Baseliner;
    }

    [DefOf]
    public static partial class PathGridDefOf
    {
        public static PathGridDef Normal;
        public static PathGridDef Flying;
    }
}
