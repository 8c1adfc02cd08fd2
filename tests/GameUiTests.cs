/*
 * Exercises the mod's player-facing surfaces through the helpers imported from Play: the learning
 * gizmo and its tooltip for a selected child, learning records, illness checks and pending letters
 * carried across a save and load, and every debug action in the mod's debug menu category. Each
 * test starts from NewGame and spawns children with Spawn. Frame advances drawing, and Labels,
 * Widgets.Drawn and Messages.Live are then read to see what was drawn or sent.
 */
using System.Linq;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static ChildhoodLearningGrowth.Tests.Play;

namespace ChildhoodLearningGrowth.Tests
{
    public class GameUiTests
    {
        /// <summary>
        /// Builds a six-year-old with 30 Cooking and 10 Artistic learning, 40 in all, and 25 growth
        /// points. Its shares come out at 30/40 = 75% and 10/40 = 25%, and its next growth birthday
        /// is seven.
        /// </summary>
        private static Pawn LearningChild()
        {
            Pawn child = Spawn(6f);
            ChildLearningGameComponent.Current.AddLearning(child, SkillDefOf.Cooking, 30f);
            ChildLearningGameComponent.Current.AddLearning(child, SkillDefOf.Artistic, 10f);
            child.ageTracker.growthPoints = 25f;
            return child;
        }

        [Fact]
        public void LearningProfileGizmoReplacesTheGrowthTierGizmo()
        {
            NewGame();
            Pawn child = LearningChild();
            Find.Selector.Select(child);
            Mouse.Position = new Vector2(5f, 5f);
            // Single() fails if any other gizmo is drawn, so this checks that the vanilla growth
            // tier gizmo is replaced rather than joined.
            Assert.IsType<LearningProfileGizmo>(InspectGizmoGrid.DrawInspectGizmoGridFor(Find.Selector.selected).Single());
            Assert.Contains("Growth tier: 1", Labels);
            Assert.Contains("25 / 40", Labels);
            Assert.Contains(Labels, l => l.Contains("Cooking") && l.Contains("Artistic"));
            string tip = TooltipHandler.Tips.Single();
            Assert.Contains("Next growth birthday: age 7", tip);
            Assert.Contains("  - Cooking: 75%\n  - Artistic: 25%", tip);
        }

        [Fact]
        public void LearningRecordsCheckedIllnessesAndPendingLettersSurviveSaveAndLoad()
        {
            NewGame();
            Pawn child = LearningChild();
            Hediff flu = HediffMaker.MakeHediff(Def<HediffDef>("Flu"), child);
            child.health.AddHediff(flu);
            flu.Severity = 0.7f;
            PassBirthday(child, 7);
            GameDataSaveLoader.SaveGame("test");
            GameDataSaveLoader.LoadGame("test");

            Assert.Equal(new[] { 4, 7 }, Record(child).settledAges);
            Assert.Equal(new[] { ("Cooking", 30f), ("Artistic", 10f) }, Record(child).SkillValues().Select(p => (p.Key.defName, p.Value)));
            // MarkMajorIllnessChecked returns false here because the flu was already marked before
            // saving, which shows the checked set came through the load.
            Assert.False(ChildLearningGameComponent.Current.MarkMajorIllnessChecked(flu));
            var letter = Find.LetterStack.letters.OfType<ChoiceLetter_ChildLearningGrowthRating>().Single();
            Assert.Same(child, letter.pawn);
            letter.OpenLetter();
            Frame();
            // 750 is 25 growth points times 30, the same ratio as 70 points to 2100 XP in
            // GrowthTests. The letter therefore still carries the points it was made with after
            // the load, even though the birthday reset them to zero.
            Assert.Contains("Gain about 750 XP in Cooking and Artistic", Widgets.Drawn.Select(w => w.text));
        }

        [Fact]
        public void EveryDebugActionRunsFromTheDebugMenu()
        {
            NewGame();
            Find.WindowStack.Add(new Dialog_Debug());
            Frame();
            // Counts drawn buttons whose text matches a registered debug action in the mod's
            // category, so the menu must show all twelve of them.
            string[] actions = Widgets.Drawn.Where(w => w.kind == "Button" && Dialog_Debug.AllActions.Any(a => a.attribute.category == "Childhood Learning & Growth" && a.attribute.name == w.text)).Select(w => w.text).ToArray();
            Assert.Equal(12, actions.Length);
            Click("Add nature learning to selected child");
            Assert.Equal("Select a child to target.", Messages.Live.Last().text);

            Pawn child = Spawn(8f, clearTraits: false);
            Find.Selector.Select(child);
            // Clearing also empties the settled ages, which is why Settle next growth below picks
            // age 4.
            Click("Clear selected child learning record");
            Assert.Empty(Record(child).settledAges);
            Click("Add nature learning to selected child");
            Click("Add radio learning to selected child");
            Click("Add drawing learning to selected child");
            Click("Add learning by skill...");
            Click("Medicine");
            // Each activity action adds 50 to both of its skills and the by-skill picker adds 100
            // to Medicine. That makes 400 in all, which the log line below reports as total=400.0.
            Assert.Equal(new[] { ("Plants", 50f), ("Animals", 50f), ("Social", 50f), ("Intellectual", 50f), ("Construction", 50f), ("Crafting", 50f), ("Medicine", 100f) },
                Record(child).SkillValues().Select(p => (p.Key.defName, p.Value)));
            Assert.Equal("Added learning to " + child.LabelShort + ": Medicine.", Messages.Live.Last().text);

            Click("Add inspiration growth rating to selected child");
            Assert.Equal(10f, child.ageTracker.growthPoints);
            Click("Max growth rating for selected child");
            Assert.Equal(160f, child.ageTracker.growthPoints);
            Click("Settle next growth for selected child");
            Assert.Equal("Settled " + child.LabelShort + "'s growth for age 4.", Messages.Live.Last().text);
            Click("Settle all due growth for selected child");
            // For an eight-year-old, settling all due growth adds 7 after the 4 settled just
            // above.
            Assert.Equal(new[] { 4, 7 }, Record(child).settledAges);
            Click("Force personality shift for selected child");
            Assert.Equal("Shifted " + child.LabelShort + "'s personality.", Messages.Live.Last().text);
            Click("Log selected child learning record");
            Assert.Contains(Log.Messages, m => m.Contains(child.LabelShort + " total=400.0 settled=[4, 7]"));
            Click("Rescan trait age classifier");
            Assert.Equal("Trait age classifier rescanned.", Messages.Live.Last().text);
        }
    }
}
