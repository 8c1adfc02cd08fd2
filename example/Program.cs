// The start: plays the game's part through the stand-in. It loads the mod folder, constructs the
// mod, opens its settings, starts a game with an adult cook and children of several ages, lets a
// child watch the cook, shows the learning profile and passes a growth birthday.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

public static class Program
{
    public static void Main(string[] args)
    {
        // Resolves the mod folder from the first argument, or else the working directory, to an
        // absolute path.
        string modRoot = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        // Points the save-data folder at a subfolder of the temp directory before anything is
        // loaded.
        GenFilePaths.SaveDataFolderPath = Path.Combine(Path.GetTempPath(), "ChildLearningExample");
        // A fixed seed makes the random draws, such as generated traits, repeat from run to run.
        Rand.Seed = 7;

        // Loads the mod's content together with its assembly by name, and the next line reads it
        // back as the first running mod.
        LoadedModManager.LoadAllPlayData(new ModContentPack(modRoot, Assembly.Load("ChildhoodLearningGrowth")));
        Console.WriteLine("Loaded mod: " + LoadedModManager.RunningMods[0].Name);

        var settings = new Dialog_ModSettings();
        Find.WindowStack.Add(settings);
        // The first GUI pass fills Widgets.Drawn with the mod list, and clicking its first entry
        // selects that mod. Two more passes then run before the page's label rows are read.
        Find.WindowStack.WindowStackOnGUI();
        Console.WriteLine("Mod settings list: " + string.Join(", ", Widgets.Drawn.Select(w => w.text)));
        Widgets.Click(Widgets.Drawn[0].text);
        Find.WindowStack.WindowStackOnGUI();
        Find.WindowStack.WindowStackOnGUI();
        Console.WriteLine("Settings page rows:");
        foreach (DrawnWidget row in Widgets.Drawn.Where(w => w.kind == "Label").Take(12))
            Console.WriteLine("  " + row.text);
        settings.Close();

        // The game has to be initialised here because Find.CurrentMap is used by the spawns below.
        Game.InitNewGame();
        PawnKindDef colonist = DefDatabase<PawnKindDef>.GetNamed("Colonist");
        Pawn cook = PawnGenerator.GeneratePawn(colonist, Faction.OfPlayer, 35f);
        cook.name = "Cook";
        cook.skills.GetSkill(SkillDefOf.Cooking).Level = 14;
        GenSpawn.Spawn(cook, new IntVec3(10, 0, 10), Find.CurrentMap);
        // Spawns children aged 3, 6.99 and 9.5, all on one cell two cells from the cook. The name
        // truncates the age, so 6.99 gives "Child6".
        var children = new[] { 3f, 6.99f, 9.5f }.Select(age =>
        {
            Pawn child = PawnGenerator.GeneratePawn(colonist, Faction.OfPlayer, age);
            child.name = "Child" + (int)age;
            return GenSpawn.Spawn(child, new IntVec3(12, 0, 10), Find.CurrentMap);
        }).ToList();
        foreach (Pawn child in children)
            Console.WriteLine(child.LabelShort + " (" + child.ageTracker.AgeBiologicalYears + "): traits " +
                string.Join(", ", child.story.traits.allTraits.Select(t => t.LabelCap)));

        // Gives the cook a simple-meal bill, sends the 6.99-year-old to watch the cook as its job
        // target and the oldest child nature running. After that, 3000 ticks pass.
        var cooking = new Job(DefDatabase<JobDef>.GetNamed("DoBill")) { RecipeDef = DefDatabase<RecipeDef>.GetNamed("CookSimpleMeal") };
        cook.jobs.StartJob(cooking);
        Pawn watcher = children[1];
        watcher.jobs.StartJob(new Job(DefDatabase<JobDef>.GetNamed("Workwatching"), cook));
        children[2].jobs.StartJob(new Job(DefDatabase<JobDef>.GetNamed("NatureRunning")));
        Find.TickManager.DoTicks(3000);

        Mouse.Position = new Vector2(5f, 5f);
        foreach (Pawn child in children)
        {
            // Clearing before selecting keeps one child per pass, so the gizmos, drawn widgets and
            // tooltips printed all belong to that child.
            Find.Selector.ClearSelection();
            Find.Selector.Select(child);
            Console.WriteLine("Gizmos of " + child.LabelShort + ": " + string.Join(", ",
                InspectGizmoGrid.DrawInspectGizmoGridFor(Find.Selector.selected).Select(g => g.GetType().Name)));
            foreach (DrawnWidget widget in Widgets.Drawn)
                Console.WriteLine("  " + widget);
            foreach (string tip in TooltipHandler.Tips)
                Console.WriteLine("  Tooltip: " + tip.Replace("\n", "\n           "));
        }

        // The watcher gets 70 growth points and an age one tick short of 7 years, so the single
        // tick below crosses the birthday.
        watcher.ageTracker.growthPoints = 70f;
        watcher.ageTracker.AgeBiologicalTicks = 7 * Pawn_AgeTracker.TicksPerYear - 1;
        Find.TickManager.DoTicks(1);
        Console.WriteLine(watcher.LabelShort + " is now " + watcher.ageTracker.AgeBiologicalYears + "; traits " +
            string.Join(", ", watcher.story.traits.allTraits.Select(t => t.LabelCap)) + "; passions " +
            string.Join(", ", watcher.skills.skills.Where(s => s.passion != Passion.None).Select(s => s.def.label + " " + s.passion)));
        foreach (Letter letter in Find.LetterStack.LettersListForReading)
        {
            Console.WriteLine("Letter: " + letter.Label);
            // Opening the letter shows a node-tree dialog, and one GUI pass lists its options,
            // with x marking the active ones.
            letter.OpenLetter();
            var dialog = Find.WindowStack.WindowOfType<Dialog_NodeTree>();
            Find.WindowStack.WindowStackOnGUI();
            Console.WriteLine("  " + dialog.curNode.text.RawText.Replace("\n", "\n  "));
            foreach (DrawnWidget option in Widgets.Drawn.Where(w => w.kind == "Button"))
                Console.WriteLine("  [" + (option.active ? "x" : " ") + "] " + option.text);
            // Takes the first active option that is not "Jump to location"; First throws if there
            // is none.
            DrawnWidget choice = Widgets.Drawn.First(w => w.kind == "Button" && w.active && w.text != "Jump to location");
            Widgets.Click(choice.text);
            Find.WindowStack.WindowStackOnGUI();
            dialog.Close();
        }
        // Prints whatever messages remain live after the letters are handled.
        foreach (Message message in Messages.Live)
            Console.WriteLine("Message: " + message.text);
    }
}
