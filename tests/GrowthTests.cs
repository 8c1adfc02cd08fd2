/*
 * Checks how a growth birthday turns a child's learning record into passions, a stage-bound trait
 * and two letters. It also checks how the growth choice letter's options open, close and apply.
 * Tests pass birthdays with PassBirthday, then read skills, traits, settled ages, letters and
 * drawn buttons. GrowthSettlementUtility is called directly to test choice reasons and passion
 * granting on their own. The last tests cover generated children, empty growth letters and growth
 * points from inspiration.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static ChildhoodLearningGrowth.Tests.Play;
using Kind = ChildhoodLearningGrowth.GrowthSettlementUtility.GrowthRatingBonusKind;

namespace ChildhoodLearningGrowth.Tests
{
    public class GrowthTests
    {
        /// <summary>A child of six who learned cooking most, then art, with growth points for a tier.</summary>
        private static Pawn Learner(float growthPoints)
        {
            Pawn child = Spawn(6f);
            // With 100 Cooking and 50 Artistic the shares are two thirds and one third, which sets
            // how skill XP is split in the rating letter.
            ChildLearningGameComponent.Current.AddLearning(child, SkillDefOf.Cooking, 100f);
            ChildLearningGameComponent.Current.AddLearning(child, SkillDefOf.Artistic, 50f);
            child.ageTracker.growthPoints = growthPoints;
            return child;
        }

        private static void OpenRatingLetter(Pawn child)
        {
            // Single with the pawn filter fails if the child has no rating letter or more than
            // one. Frame then draws the opened dialog so Options can read its buttons.
            Find.LetterStack.letters.OfType<ChoiceLetter_ChildLearningGrowthRating>().Single(l => l.pawn == child).OpenLetter();
            Frame();
        }

        /// <summary>
        /// Turns drawn buttons into text with a "+ " prefix for active ones and "- " for inactive
        /// ones, which is why tests strip two characters with Substring(2) before clicking.
        /// </summary>
        private static string[] Options => Widgets.Drawn.Where(w => w.kind == "Button").Select(w => (w.active ? "+ " : "- ") + w.text).ToArray();

        [Fact]
        public void GrowthBirthdaySettlesPassionsAndAStageTraitAndSendsTheLetters()
        {
            NewGame();
            Pawn child = Learner(70f);
            PassBirthday(child, 7);
            // The ordering only puts Cooking first so the comparison does not depend on skill
            // order; the point is that both learned skills got a minor passion.
            Assert.Equal(new[] { "Cooking", "Artistic" }, child.skills.skills.Where(s => s.passion == Passion.Minor).Select(s => s.def.defName).OrderByDescending(n => n == "Cooking"));
            // Spawn clears traits unless told otherwise, so the only trait here is the one the
            // birthday settled, taken from the stage the child just left.
            Trait trait = child.story.traits.allTraits.Single();
            Assert.Equal(ChildAgeStage.Age4To6, TraitAgeClassifier.EffectiveStageFor(trait.def));
            Assert.Contains(7, Record(child).settledAges);
            Assert.Equal((0f, true), (child.ageTracker.growthPoints, child.ageTracker.canGainGrowthPoints));

            Letter growth = Find.LetterStack.letters[0];
            Assert.Equal("Growth: " + child.LabelShort, growth.Label.RawText);
            Assert.Contains("New passions from what was learned: Cooking and Artistic.", ((ChoiceLetter)growth).Text.RawText);
            Assert.Contains("New trait from what was learned: " + trait.LabelCap + ".", ((ChoiceLetter)growth).Text.RawText);
            Assert.Equal(new[] { "Growth: " + child.LabelShort, "Growth choice: " + child.LabelShort }, Find.LetterStack.letters.Select(l => l.Label.RawText));

            PassBirthday(child, 8);
            // Age 8 is not a growth birthday, so the letter count stays at two, while the
            // three-year-old turning four still gets age 4 added to its settled ages.
            Assert.Equal(2, Find.LetterStack.letters.Count);
            Pawn young = Spawn(3f);
            PassBirthday(young, 4);
            Assert.Equal(new[] { 4 }, Record(young).settledAges);
        }

        [Fact]
        public void RatingLetterGivesSkillXpAndShowsWhyOtherChoicesAreClosed()
        {
            NewGame();
            Pawn child = Learner(70f);
            PassBirthday(child, 7);
            OpenRatingLetter(child);
            // At 70 points the child is at tier 3, so of the growth choices only skill XP is open.
            // Each closed choice names the tier it needs in its label.
            Assert.Equal(new[]
            {
                "+ Gain about 2100 XP in Cooking and Artistic",
                "- Gain an extra passion (0 options) (Needs growth tier 4 or higher.)",
                "- Gain an extra trait (0 options) (Needs growth tier 6 or higher.)",
                "- Remove a trait (0 options) (Needs growth tier 8 or higher.)",
                "+ Jump to location",
                "+ Postpone",
            }, Options);
            OpenRatingLetter(child);
            float cookingXp = child.skills.GetSkill(SkillDefOf.Cooking).xpSinceLastLevel + 1000f * child.skills.GetSkill(SkillDefOf.Cooking).levelInt;
            Click("Gain about 2100 XP in Cooking and Artistic");
            Click("Gain about 2100 XP in Cooking and Artistic"); // from the second dialog, still open after the choice
            // Of the 2100 XP, Cooking takes its two-thirds share, 1400. The exact gain and the
            // single message show that the second click, on the other dialog, did nothing.
            Assert.Equal(cookingXp + 1400f, child.skills.GetSkill(SkillDefOf.Cooking).xpSinceLastLevel + 1000f * child.skills.GetSkill(SkillDefOf.Cooking).levelInt, 0);
            Assert.Equal("Growth tier 3 bonus: 2100 XP in Cooking and Artistic.", Messages.Live.Single().text);
            Assert.Empty(Find.LetterStack.letters.OfType<ChoiceLetter_ChildLearningGrowthRating>());
            Assert.Empty(Find.WindowStack.Windows);
        }

        [Fact]
        public void TopTierLetterOffersPassionTraitAndRemovalThroughSubMenus()
        {
            NewGame();
            Pawn passion = Learner(160f), gain = Learner(160f), remove = Learner(160f);
            // Pyromaniac and Gay give the removal child one trait the menu offers and one it must
            // leave out.
            remove.story.traits.GainTrait(new Trait(Def<TraitDef>("Pyromaniac")));
            remove.story.traits.GainTrait(new Trait(Def<TraitDef>("Gay")));
            foreach (Pawn child in new[] { passion, gain, remove })
                PassBirthday(child, 7);

            OpenRatingLetter(passion);
            // At 160 points the child is at tier 8, so index 1 is the extra passion choice; its
            // prefix is stripped before clicking.
            Click(Options[1].Substring(2));
            Assert.Equal(new[] { "+ Cooking", "+ Artistic", "+ Go back" }, Options);
            Click("Artistic");
            // Artistic already got a minor passion from the birthday, so picking it raises it to
            // major.
            Assert.Equal(Passion.Major, passion.skills.GetSkill(SkillDefOf.Artistic).passion);
            Assert.Equal("Growth tier 8 bonus: a passion for Artistic.", Messages.Live.Last().text);

            OpenRatingLetter(gain);
            int traits = gain.story.traits.allTraits.Count;
            Click(Options[2].Substring(2));
            string offered = Options[0].Substring(2);
            Click(offered);
            Assert.Equal(traits + 1, gain.story.traits.allTraits.Count);
            // The extra trait comes from the same stage as the birthday trait, Age4To6 for a child
            // turning seven.
            Assert.Equal(ChildAgeStage.Age4To6, TraitAgeClassifier.EffectiveStageFor(gain.story.traits.allTraits.Last().def));
            Assert.Equal("Growth tier 8 bonus: gained the trait " + offered + ".", Messages.Live.Last().text);

            OpenRatingLetter(remove);
            Click(Options[3].Substring(2));
            Assert.DoesNotContain("+ Gay", Options);
            Click("Pyromaniac");
            Assert.DoesNotContain(remove.story.traits.allTraits, t => t.def.defName == "Pyromaniac");
            Assert.Contains(remove.story.traits.allTraits, t => t.def.defName == "Gay");
        }

        [Fact]
        public void RatingChoicesGiveTheirReasonWhenClosed()
        {
            NewGame();
            Pawn child = Spawn(8f);
            child.story.traits.GainTrait(new Trait(Def<TraitDef>("Gay")));
            var cooking = new[] { new KeyValuePair<SkillDef, float>(SkillDefOf.Cooking, 10f) };
            var spread = DefDatabase<SkillDef>.AllDefsListForReading.Select(s => new KeyValuePair<SkillDef, float>(s, 1f)).ToList();
            // Local helper that drops the availability result and returns only the reason, which
            // is null when the choice is open, for an eight-year-old in the 7–9 stage.
            string Reason(IEnumerable<KeyValuePair<SkillDef, float>> learned, int tier, float points, Kind kind)
            {
                GrowthSettlementUtility.IsGrowthRatingChoiceAvailable(child, learned, ChildAgeStage.Age7To9, tier, points, kind, out string reason);
                return reason;
            }
            Assert.Equal("Needs a growth tier and growth points above zero.", Reason(cooking, 0, 10f, Kind.SkillXp));
            Assert.Equal("Needs a growth tier and growth points above zero.", Reason(cooking, 3, 0f, Kind.SkillXp));
            Assert.Equal("This child has not learned anything yet.", Reason(new[] { new KeyValuePair<SkillDef, float>(SkillDefOf.Cooking, 0f) }, 3, 10f, Kind.SkillXp));
            Assert.Null(Reason(cooking, 3, 10f, Kind.SkillXp));
            // One point in every skill spreads learning so thin that no skill reaches the 25%
            // share the passion choice needs, while Cooking alone is 100%.
            Assert.Equal("Needs a skill with at least 25% of this child's learning.", Reason(spread, 4, 10f, Kind.ExtraPassion));
            Assert.Null(Reason(cooking, 4, 10f, Kind.ExtraPassion));
            Assert.Equal("Needs a skill with at least 35% of this child's learning.", Reason(spread, 6, 10f, Kind.ExtraTrait));
            Assert.Equal("No trait can be removed.", Reason(cooking, 8, 10f, Kind.RemoveTrait));

            child.story.Adulthood = Def<BackstoryDef>("Pacifist");
            // A Pacifist adulthood leaves Melee unable to take XP, so a record of only Melee
            // closes the XP choice.
            Assert.Equal("No learned skill can gain XP.", Reason(new[] { new KeyValuePair<SkillDef, float>(SkillDefOf.Melee, 5f) }, 3, 10f, Kind.SkillXp));
        }

        [Fact]
        public void PassionsGoToTheMostLearnedSkillsThatCanStillTakeThem()
        {
            NewGame();
            Pawn child = Spawn(6f);
            child.story.Adulthood = Def<BackstoryDef>("Pacifist");
            child.skills.GetSkill(SkillDefOf.Cooking).passion = Passion.Major;
            var dropAll = new GeneDef { passionMod = new PassionMod { skill = SkillDefOf.Artistic, modType = PassionMod.PassionModType.DropAll } };
            child.genes.AddGene(dropAll);
            var record = new LearningRecord(child);
            foreach (var (skill, value) in new[] { (SkillDefOf.Cooking, 50f), (SkillDefOf.Melee, 40f), (SkillDefOf.Artistic, 30f), (SkillDefOf.Plants, 20f), (SkillDefOf.Mining, 10f), (SkillDefOf.Social, 5f) })
                record.Add(skill, value);
            // Cooking is already major, Melee is blocked by the Pacifist backstory and Artistic by
            // the DropAll gene. The two passions therefore pass down to the next most learned
            // skills, Plants and Mining, and Social at 5 stays without one.
            Assert.Equal(new[] { SkillDefOf.Plants, SkillDefOf.Mining }, GrowthSettlementUtility.GrantPassions(child, record, 2));
            Assert.Equal(Passion.Minor, child.skills.GetSkill(SkillDefOf.Plants).passion);
            Assert.Equal(Passion.None, child.skills.GetSkill(SkillDefOf.Social).passion);
            Assert.Empty(GrowthSettlementUtility.GrantPassions(child, new LearningRecord(child), 2));
        }

        [Fact]
        public void SettledTraitsKeepToTheStageAndSexualityComesOnlyAtThirteen()
        {
            NewGame();
            ChildLearningMod.Settings.SetManualStage("Pyromaniac", ChildAgeStage.Forbidden);
            int oriented10 = 0, oriented13 = 0;
            // Thirty children are used because trait and orientation picks vary. The range check
            // below needs some children, but not all, to get an orientation.
            for (int i = 0; i < 30; i++)
            {
                Pawn child = Spawn(9f);
                PassBirthday(child, 10);
                // Turning ten draws traits only from the 7–9 stage, and the sum checked later
                // shows no sexual orientation is given.
                Assert.All(child.story.traits.allTraits, t => Assert.Equal(ChildAgeStage.Age7To9, TraitAgeClassifier.EffectiveStageFor(t.def)));
                oriented10 += child.story.traits.allTraits.Count(t => t.def.exclusionTags.Contains("SexualOrientation"));
                child.story.traits.allTraits.Clear();
                PassBirthday(child, 13);
                // At thirteen, traits other than orientation come from the 10–12 stage;
                // orientation traits are left out of the stage check.
                Assert.All(child.story.traits.allTraits.Where(t => !t.def.exclusionTags.Contains("SexualOrientation")),
                    t => Assert.Equal(ChildAgeStage.Age10To12, TraitAgeClassifier.EffectiveStageFor(t.def)));
                oriented13 += child.story.traits.allTraits.Count(t => t.def.exclusionTags.Contains("SexualOrientation"));
            }
            Assert.Equal(0, oriented10);
            Assert.InRange(oriented13, 1, 29);
            Assert.DoesNotContain(Find.Maps[0].mapPawns.AllPawnsSpawned.SelectMany(p => p.story.traits.allTraits), t => t.def.defName == "Pyromaniac");
        }

        [Fact]
        public void GeneratedChildrenHaveEarlierBirthdaysSettledAndEmptyGrowthLettersAreDropped()
        {
            NewGame();
            Pawn child = Spawn(9.5f, clearTraits: false);
            Assert.Equal(new[] { 4, 7 }, Record(child).settledAges);
            // A child generated before four has no record at all, and generating children sends no
            // letters.
            Assert.Null(Record(Spawn(3.5f)));
            Assert.Empty(Find.LetterStack.letters);

            child.ageTracker.canGainGrowthPoints = false;
            var empty = (ChoiceLetter_GrowthMoment)LetterMaker.MakeLetter(LetterDefOf.ChildBirthday);
            // A growth letter with zero for all three counts offers nothing. Receiving it drops
            // the letter and turns growth point gain back on, while a 1 in the first count keeps
            // the letter.
            empty.ConfigureGrowthLetter(child, 0, 0, 0);
            Find.LetterStack.ReceiveLetter(empty);
            Assert.Empty(Find.LetterStack.letters);
            Assert.True(child.ageTracker.canGainGrowthPoints);
            var offering = (ChoiceLetter_GrowthMoment)LetterMaker.MakeLetter(LetterDefOf.ChildBirthday);
            offering.ConfigureGrowthLetter(child, 1, 0, 0);
            Find.LetterStack.ReceiveLetter(offering);
            Assert.Single(Find.LetterStack.letters);
        }

        [Fact]
        public void AStartedInspirationAddsGrowthPointsUpToTheLastTier()
        {
            NewGame();
            Pawn child = Spawn(8f);
            InspirationDef creativity = Def<InspirationDef>("Inspired_Creativity");
            Assert.True(child.mindState.inspirationHandler.TryStartInspiration(creativity));
            // A started inspiration adds 10 growth points and posts one message; starting again
            // while still inspired adds nothing.
            Assert.Equal(10f, child.ageTracker.growthPoints);
            Assert.Equal(child.LabelShort + " gained 10 growth points from inspiration.", Messages.Live.Single().text);
            child.mindState.inspirationHandler.TryStartInspiration(creativity);
            Assert.Equal(10f, child.ageTracker.growthPoints);

            child.ageTracker.growthPoints = 155f;
            // curInspiration is cleared so a new inspiration can start; from 155, the 10 points
            // are capped at 160.
            child.mindState.inspirationHandler.curInspiration = null;
            child.mindState.inspirationHandler.TryStartInspiration(creativity);
            Assert.Equal(160f, child.ageTracker.growthPoints);
        }
    }
}
