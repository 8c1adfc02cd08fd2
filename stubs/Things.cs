// Stand-in for the host game: things, pawns, maps, the game with its components, ticking and saving.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public enum ProgramState { Entry, Playing }

    public enum Gender { None, Male, Female }

    [Flags]
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public static class DevelopmentalStageExtensions
    {
        public static bool Juvenile(this DevelopmentalStage stage) => stage == DevelopmentalStage.Newborn || stage == DevelopmentalStage.Baby || stage == DevelopmentalStage.Child;
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        public bool InHorDistOf(IntVec3 other, float maxDist) => DistanceTo(other) <= maxDist;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public bool humanlike = true;
        public BodyDef body;
        public bool Humanlike => humanlike;
    }

    public class Thing
    {
        private static int nextId = 1;

        public ThingDef def;
        public int thingIDNumber = nextId++;
        public IntVec3 Position;
        public Map Map;

        public string ThingID => (def?.defName ?? "Thing") + thingIDNumber;
        public virtual string LabelShort => def?.label ?? ThingID;
        public Map MapHeld => Map;

        public virtual void Tick() { }
    }

    public static class ThingUtility
    {
        /// <summary>
        /// Only a null thing counts here; the game's check is also true for a thing that has been
        /// destroyed.
        /// </summary>
        public static bool DestroyedOrNull(this Thing thing) => thing == null;
    }

    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();
        public readonly MapPawns mapPawns;
        public Map() { mapPawns = new MapPawns(this); }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        /// <summary>
        /// Every living spawned pawn of the player faction counts, with no humanlike test like the
        /// one in the game's free-colonist check.
        /// </summary>
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer && !p.Dead).ToList();
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Spawning here only sets the position and map and adds the thing to the map's list; the
        /// game's spawn also runs the thing's SpawnSetup and registers it with the map's grids.
        /// </summary>
        public static T Spawn<T>(T thing, IntVec3 position, Map map) where T : Thing
        {
            thing.Position = position;
            thing.Map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void ExposeData() { }
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>Runs the game for a number of ticks: every spawned pawn ticks once per tick.</summary>
        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                TicksGame++;
                foreach (Map map in Find.Maps)
                    foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
                        pawn.Tick();
            }
        }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public LetterStack letterStack = new LetterStack();
        public TickManager tickManager = new TickManager();

        /// <summary>Creates one of every GameComponent subclass that the loaded assemblies hold.</summary>
        public Game()
        {
            FillComponents();
        }

        private void FillComponents()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (components.Any(c => c.GetType() == type))
                    continue;
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Starts a new game with one map and makes it the current game.</summary>
        public static Game InitNewGame()
        {
            var game = new Game();
            game.Maps.Add(new Map());
            Current.Game = game;
            Current.ProgramState = ProgramState.Playing;
            return game;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            Scribe_Collections.Look(ref letterStack.letters, "letters", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                components = components ?? new List<GameComponent>();
                letterStack.letters = letterStack.letters ?? new List<Letter>();
                FillComponents();
            }
        }
    }

    /// <summary>
    /// Saves the current game to a file and loads it back. The stand-in keeps the maps and their
    /// pawns in memory rather than writing them: a loaded game goes on with the maps it had.
    /// </summary>
    public static class GameDataSaveLoader
    {
        public static string SavePath(string fileName) => Path.Combine(GenFilePaths.SavedGamesFolderPath, fileName + ".rws");

        public static void SaveGame(string fileName) => Scribe.SaveToFile(SavePath(fileName), "game", Current.Game);

        public static Game LoadGame(string fileName)
        {
            var game = new Game { Maps = Current.Game.Maps, tickManager = new TickManager() };
            game.components.Clear();
            Current.Game = game;
            Scribe.LoadFromFile(SavePath(fileName), game);
            return game;
        }
    }

    public static class Find
    {
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static List<Map> Maps => Current.Game?.Maps ?? new List<Map>();
        /// <summary>
        /// The first map stands for the current one; in the game it is the map the player is
        /// viewing.
        /// </summary>
        public static Map CurrentMap => Maps.FirstOrDefault();
        public static TickManager TickManager => Current.Game.tickManager;
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public List<Pawn> SelectedPawns => selected.OfType<Pawn>().ToList();
        public void Select(object obj) { if (!selected.Contains(obj)) selected.Add(obj); }
        public void ClearSelection() => selected.Clear();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public List<TraitRequirement> disallowedTraitsWithDegree;
    }

    public class Pawn : Thing
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Faction factionInt;
        public string name;
        public Pawn_AgeTracker ageTracker;
        public Pawn_SkillTracker skills;
        public Pawn_StoryTracker story;
        public Pawn_HealthTracker health;
        public Pawn_NeedsTracker needs;
        public Pawn_JobTracker jobs;
        public Pawn_MindState mindState;
        public Pawn_LearningTracker learning;
        public Pawn_GeneTracker genes;
        public Pawn_WorkSettings workSettings;
        public bool questLodger;

        public override string LabelShort => name ?? base.LabelShort;
        public Faction Faction => factionInt;
        public RaceProperties RaceProps => def?.race;
        public Job CurJob => jobs?.curJob;
        public JobDef CurJobDef => CurJob?.def;
        public bool Dead => health?.Dead ?? false;
        public bool Downed => health?.Downed ?? false;

        public DevelopmentalStage DevelopmentalStage
        {
            get
            {
                // Here the stage comes from whole years at fixed bounds, and a pawn with no age
                // tracker counts as 20, an adult. The game reads the stage from the pawn's current
                // life stage instead. For example, age 2 gives Baby and age 12 gives Child.
                int age = ageTracker?.AgeBiologicalYears ?? 20;
                return age < 1 ? DevelopmentalStage.Newborn : age < 3 ? DevelopmentalStage.Baby : age < 13 ? DevelopmentalStage.Child : DevelopmentalStage.Adult;
            }
        }

        public bool IsQuestLodger() => questLodger;

        public List<WorkTypeDef> GetDisabledWorkTypes(bool permanentOnly = false)
        {
            WorkTags tags = story?.DisabledWorkTagsBackstoryTraitsAndGenes ?? WorkTags.None;
            var list = DefDatabase<WorkTypeDef>.AllDefsListForReading.Where(w => (w.workTags & tags) != WorkTags.None).ToList();
            foreach (Trait trait in story?.traits?.allTraits ?? new List<Trait>())
                foreach (WorkTypeDef work in trait.def.disabledWorkTypes ?? new List<WorkTypeDef>())
                    if (!list.Contains(work))
                        list.Add(work);
            return list;
        }

        public bool OneOfWorkTypesIsDisabled(List<WorkTypeDef> workTypes) => workTypes != null && workTypes.Any(GetDisabledWorkTypes().Contains);

        public bool WorkTagIsDisabled(WorkTags tags) => ((story?.DisabledWorkTagsBackstoryTraitsAndGenes ?? WorkTags.None) & tags) != WorkTags.None;

        public override void Tick()
        {
            if (Dead)
                return;
            jobs?.JobTrackerTick();
            if (Find.TickManager.TicksGame % Need.NeedIntervalTicks == 0)
                needs?.NeedsTrackerTickInterval();
            ageTracker?.AgeTick();
        }

        /// <summary>The buttons shown when the pawn is selected: a player's child shows its growth tier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Gizmo> GetGizmos()
        {
            if (Faction == Faction.OfPlayer && DevelopmentalStage == DevelopmentalStage.Child)
                yield return new Gizmo_GrowthTier(this);
        }
    }

    public class Pawn_WorkSettings
    {
        public Pawn pawn;
        public Pawn_WorkSettings(Pawn pawn) { this.pawn = pawn; }
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction
    {
        public string name;
        public static readonly Faction OfPlayer = new Faction { name = "Player colony" };
    }
}
