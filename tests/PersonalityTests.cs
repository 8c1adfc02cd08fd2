/*
 * Checks that a child's trait shifts after a mental break, a lost body part or a major illness,
 * and which illnesses count as major. Each test starts a new game, seeds the next random roll into
 * a narrow band, and triggers the event through the game's own mental break or health calls. It
 * then reads back the trait names and the live messages.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static ChildhoodLearningGrowth.Tests.Play;

namespace ChildhoodLearningGrowth.Tests
{
    public class PersonalityTests
    {
        /// <summary>
        /// Spawn clears generated traits by default, so the child starts with Kind as its only
        /// trait.
        /// </summary>
        private static Pawn ChildWithTrait()
        {
            Pawn child = Spawn(8f);
            child.story.traits.GainTrait(new Trait(Def<TraitDef>("Kind")));
            return child;
        }

        /// <summary>
        /// Returns trait defNames in list order, so an assertion also checks that the shift leaves
        /// exactly one trait.
        /// </summary>
        private static string[] Traits(Pawn pawn) => pawn.story.traits.allTraits.Select(t => t.def.defName).ToArray();

        [Fact]
        public void MentalBreaksShiftPersonalityExtremeOnesTwiceAsOften()
        {
            NewGame();
            Pawn child = ChildWithTrait();
            // With the roll in the same band, Wander_Sad leaves the trait alone but Berserk shifts
            // it, matching the test name's claim that extreme breaks shift twice as often.
            SeedNextRoll(0.005f, 0.01f);
            child.mindState.mentalBreaker.TryDoMentalBreak("test", Def<MentalBreakDef>("Wander_Sad"));
            Assert.Equal(new[] { "Kind" }, Traits(child));
            // A break that causes no shift must also post no message.
            Assert.Empty(Messages.Live);

            SeedNextRoll(0.005f, 0.01f);
            child.mindState.mentalBreaker.TryDoMentalBreak("test", Def<MentalBreakDef>("Berserk"));
            Assert.Equal(new[] { "GreenThumb" }, Traits(child));
            Assert.Equal(child.LabelShort + "'s personality has shifted after a mental break: Kind became Green thumb.", Messages.Live.Single().text);
        }

        [Fact]
        public void LosingAMeaningfulBodyPartShiftsPersonality()
        {
            NewGame();
            Pawn child = ChildWithTrait();
            BodyDef body = child.RaceProps.body;
            // A finger loss with the roll in [0, 0.01) changes nothing, while an eye loss with the
            // same band shifts the trait.
            SeedNextRoll(0f, 0.01f);
            child.health.AddHediff(HediffMaker.MakeHediff(Def<HediffDef>("MissingBodyPart"), child, body.GetPart("Finger")));
            Assert.Equal(new[] { "Kind" }, Traits(child));

            SeedNextRoll(0f, 0.01f);
            child.health.AddHediff(HediffMaker.MakeHediff(Def<HediffDef>("MissingBodyPart"), child, body.GetPart("Eye")));
            Assert.Equal(new[] { "GreenThumb" }, Traits(child));
            Assert.Contains("after losing a body part", Messages.Live.Single().text);
        }

        [Fact]
        public void AMajorIllnessShiftsPersonalityOnlyOncePerHediff()
        {
            NewGame();
            Pawn child = ChildWithTrait();
            Hediff flu = HediffMaker.MakeHediff(Def<HediffDef>("Flu"), child);
            SeedNextRoll(0f, 0.003f);
            child.health.AddHediff(flu);
            Assert.Equal(new[] { "Kind" }, Traits(child));

            // Raising severity past the threshold triggers the shift without reseeding, so the
            // roll seeded at 60 is still the next one used.
            flu.Severity = 0.65f;
            Assert.Equal(new[] { "GreenThumb" }, Traits(child));
            Assert.Contains("after a major illness", Messages.Live.Single().text);

            // Clearing the traits first means any second shift would show up as a new trait, so an
            // empty result proves this hediff shifted only once.
            child.story.traits.allTraits.Clear();
            SeedNextRoll(0f, 0.003f);
            flu.Severity = 0.9f;
            Assert.Empty(Traits(child));
        }

        [Fact]
        public void OnlyBadNonInjuryHediffsPastTheirThresholdsAreMajorIllnesses()
        {
            NewGame();
            Pawn child = Spawn(8f);
            Hediff Make(string def, float severity)
            {
                Hediff hediff = HediffMaker.MakeHediff(Def<HediffDef>(def), child);
                hediff.Severity = severity;
                return hediff;
            }
            Assert.False(PersonalityShockUtility.IsMajorIllness(Make("Flu", 0.59f)));
            // The flu threshold is inclusive: 0.59 fails and 0.6 passes.
            Assert.True(PersonalityShockUtility.IsMajorIllness(Make("Flu", 0.6f)));
            Assert.False(PersonalityShockUtility.IsMajorIllness(Make("Cut", 0.9f)));
            Assert.False(PersonalityShockUtility.IsMajorIllness(Make("Bionic", 0.9f)));
            Hediff threatening = Make("Flu", 0.1f);
            // Being life-threatening makes even a severity of 0.1 count as major.
            threatening.lifeThreatening = true;
            Assert.True(PersonalityShockUtility.IsMajorIllness(threatening));
        }
    }
}
