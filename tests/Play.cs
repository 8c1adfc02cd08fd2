// Test helpers: the game's start through the stand-in, once a run, and a fresh game for each test.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChildhoodLearningGrowth.Tests
{
    public static class Play
    {
        public static readonly string RepoRoot;

        static Play()
        {
            GenFilePaths.SaveDataFolderPath = Path.Combine(Path.GetTempPath(), "ChildLearningTests-" + Guid.NewGuid());
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            RepoRoot = dir;
            LoadedModManager.LoadAllPlayData(new ModContentPack(dir, typeof(ChildLearningMod).Assembly),
                new ModContentPack(Path.Combine(dir, "tests", "TestMod")));
        }

        public static ChildLearningMod Mod => LoadedModManager.ModHandles.OfType<ChildLearningMod>().Single();

        /// <summary>A new game with one map; settings, UI and messages start empty.</summary>
        public static Game NewGame(int seed = 1)
        {
            Rand.Seed = seed;
            ChildLearningMod.Settings.ResetManualStages();
            TraitAgeClassifier.RebuildAutomaticCache();
            Messages.Live.Clear();
            Find.WindowStack.Windows.Clear();
            Find.Selector.ClearSelection();
            Mouse.Position = new UnityEngine.Vector2(-1f, -1f);
            return Game.InitNewGame();
        }

        public static Pawn Spawn(float age, int x = 10, bool clearTraits = true)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(Def<PawnKindDef>("Colonist"), Faction.OfPlayer, age);
            if (clearTraits)
                pawn.story.traits.allTraits.Clear();
            return GenSpawn.Spawn(pawn, new IntVec3(x, 0, 10), Find.CurrentMap);
        }

        public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamed(defName);

        public static LearningRecord Record(Pawn pawn) => ChildLearningGameComponent.Current.RecordFor(pawn, false);

        public static void Frame() => Find.WindowStack.WindowStackOnGUI();

        /// <summary>Clicks a button in one UI frame, then draws the next frame to show what followed.</summary>
        public static void Click(string label, float? y = null)
        {
            Widgets.Click(label, y);
            Frame();
            Frame();
        }

        public static DrawnWidget Button(string label) => Widgets.Drawn.Single(w => w.kind == "Button" && w.text == label);

        public static string[] Labels => Widgets.Drawn.Where(w => w.kind == "Label").Select(w => w.text).ToArray();

        /// <summary>Seeds Rand so that its next roll falls between min and max.</summary>
        public static void SeedNextRoll(float min, float max)
        {
            int seed = 0;
            while (new Random(seed).NextDouble() < min || new Random(seed).NextDouble() >= max)
                seed++;
            Rand.Seed = seed;
        }

        /// <summary>Sets the child's age to just before a birthday and lets the tick that passes it run.</summary>
        public static void PassBirthday(Pawn child, int age)
        {
            child.ageTracker.AgeBiologicalTicks = age * Pawn_AgeTracker.TicksPerYear - 1;
            Find.TickManager.DoTicks(1);
        }
    }
}
