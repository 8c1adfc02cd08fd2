/*
 * Checks which skills a child's learning activities credit and how work watching picks a skill
 * from the watched job. It also checks what the learning need's interval does for young and older
 * children, and that skydreaming is never offered. LearnedFrom spawns a fresh eight-year-old per
 * call, starts one job and runs one tick, so each result reflects that job alone. Learned turns a
 * child's record into a map from skill name to value.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static ChildhoodLearningGrowth.Tests.Play;

namespace ChildhoodLearningGrowth.Tests
{
    public class LearningTests
    {
        private static Dictionary<string, float> Learned(Pawn child) =>
            Record(child)?.SkillValues().ToDictionary(p => p.Key.defName, p => p.Value) ?? new Dictionary<string, float>();

        /// <summary>Runs a job for one tick and returns what the child learned from it.</summary>
        private static Dictionary<string, float> LearnedFrom(string jobDef, Thing targetA = null, Thing targetB = null)
        {
            Pawn child = Spawn(8f);
            child.jobs.StartJob(new Job(Def<JobDef>(jobDef), targetA, targetB));
            Find.TickManager.DoTicks(1);
            return Learned(child);
        }

        [Fact]
        public void EachLearningActivityCreditsItsSkillsAtTheEndOfALearningTick()
        {
            NewGame();
            Assert.Equal(new Dictionary<string, float> { ["Plants"] = 0.5f, ["Animals"] = 0.5f }, LearnedFrom("NatureRunning"));
            Assert.Equal(new Dictionary<string, float> { ["Social"] = 0.5f, ["Intellectual"] = 0.5f }, LearnedFrom("Radiotalking"));
            Assert.Equal(new Dictionary<string, float> { ["Construction"] = 0.5f, ["Crafting"] = 0.5f }, LearnedFrom("Floordrawing"));

            var book = new Book();
            book.BookComp.doers.Add(new BookOutcomeDoerGainSkillExp { Values = { [SkillDefOf.Artistic] = 1f } });
            // A book that grants skill XP credits that skill; a book without such an outcome falls
            // back to Intellectual.
            Assert.Equal(new[] { "Artistic" }, LearnedFrom("Reading", book).Keys);
            Assert.Equal(new[] { "Intellectual" }, LearnedFrom("Reading", new Book()).Keys);

            Pawn teacher = Spawn(40f, 30);
            teacher.skills.GetSkill(SkillDefOf.Medicine).Level = 20;
            teacher.jobs.StartJob(new Job(Def<JobDef>("Lessongiving")));
            // Medicine is set to 20, the top level, and the lesson taker is credited with that
            // skill.
            Assert.Equal(new[] { "Medicine" }, LearnedFrom("Lessontaking", null, teacher).Keys);

            Pawn smart = Spawn(8f);
            smart.story.traits.GainTrait(new Trait(Def<TraitDef>("TooSmart")));
            smart.jobs.StartJob(new Job(Def<JobDef>("NatureRunning")));
            Find.TickManager.DoTicks(1);
            Assert.Equal(new Dictionary<string, float> { ["Plants"] = 0.75f, ["Animals"] = 0.75f }, Learned(smart));
        }

        [Fact]
        public void WorkwatchingTakesRecipeThenWorkTypeThenDriverThenJobName()
        {
            NewGame();
            Pawn adult = Spawn(40f, 30);
            var research = new WorkGiverDef { workType = Def<WorkTypeDef>("Research") };
            // With both a recipe and a work giver, the recipe's skill wins: Cooking rather than
            // Intellectual from the Research work type.
            adult.jobs.StartJob(new Job(Def<JobDef>("DoBill")) { RecipeDef = Def<RecipeDef>("CookSimpleMeal"), workGiverDef = research });
            Assert.Equal(new[] { "Cooking" }, LearnedFrom("Workwatching", adult).Keys);
            adult.jobs.StartJob(new Job(Def<JobDef>("DoBill")) { workGiverDef = research });
            Assert.Equal(new[] { "Intellectual" }, LearnedFrom("Workwatching", adult).Keys);
            adult.skills.GetSkill(SkillDefOf.Mining).Level = 20;
            adult.jobs.StartJob(new Job(Def<JobDef>("Lessongiving")));
            // A Lessongiving job has neither a recipe nor a work giver, so the credit comes from
            // the driver, here the adult's Mining at 20.
            Assert.Equal(new[] { "Mining" }, LearnedFrom("Workwatching", adult).Keys);
            adult.jobs.StartJob(new Job(Def<JobDef>("Mine")));
            Assert.Equal(new[] { "Mining" }, LearnedFrom("Workwatching", adult).Keys);
            adult.jobs.StartJob(new Job(Def<JobDef>("DoBill")));
            // A bill with no recipe or work giver matches nothing and credits nothing.
            Assert.Empty(LearnedFrom("Workwatching", adult));
        }

        private static Pawn Adult(int x, SkillDef skill, int level)
        {
            Pawn adult = Spawn(40f, x);
            // Zeroing every skill first makes the one skill that is set the adult's only candidate
            // to teach.
            adult.skills.skills.ForEach(s => s.Level = 0);
            adult.skills.GetSkill(skill).Level = level;
            return adult;
        }

        [Fact]
        public void LearningNeedIntervalGivesYoungChildrenGrowthAndCreditsTheNearestSkilledColonist()
        {
            NewGame();
            Pawn young = Spawn(5f), older = Spawn(8f);
            Pawn cook = Adult(12, SkillDefOf.Cooking, 14);
            float before = young.ageTracker.growthPoints;
            young.needs.learning.NeedInterval();
            older.needs.learning.NeedInterval();
            // Only the five-year-old gains growth points from the interval; the eight-year-old
            // stays at zero. The growth expectation is compared to five decimal places.
            Assert.Equal(young.ageTracker.GrowthPointsPerDay * 0.0025f / 3f, young.ageTracker.growthPoints - before, 5);
            Assert.Equal(0f, older.ageTracker.growthPoints);
            Assert.Equal(new Dictionary<string, float> { ["Cooking"] = 30f }, Learned(young));

            Pawn doctor = Adult(11, SkillDefOf.Medicine, 13);
            Adult(30, SkillDefOf.Artistic, 20);
            young.needs.learning.NeedInterval();
            // The doctor with Medicine 13 is credited, while the adult with Artistic 20 is passed
            // over.
            Assert.Equal(new Dictionary<string, float> { ["Cooking"] = 30f, ["Medicine"] = 30f }, Learned(young));

            doctor.skills.GetSkill(SkillDefOf.Medicine).Level = 11;
            cook.health.Downed = true;
            young.needs.learning.NeedInterval();
            // With the doctor dropped to 11 and the cook downed, the interval credits nothing and
            // the total stays at 60.
            Assert.Equal(60f, Record(young).Total);
        }

        [Fact]
        public void SkydreamingIsNeverOfferedAsLearning()
        {
            NewGame();
            Pawn child = Spawn(6f);
            LearningGiver skydreaming = Def<LearningDesireDef>("Skydreaming").Worker;
            Assert.False(skydreaming.CanGiveDesire);
            Assert.False(skydreaming.CanDo(child));
            Assert.Null(skydreaming.TryGiveJob(child));
            // Desire selection is repeated twenty times so that an occasional skydreaming pick
            // would show up.
            for (int i = 0; i < 20; i++)
            {
                child.learning.ResetDesires();
                Assert.DoesNotContain(Def<LearningDesireDef>("Skydreaming"), child.learning.ActiveLearningDesires);
            }
        }
    }
}
