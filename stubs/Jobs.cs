// Stand-in for the host game: jobs and their drivers, children's learning, books, the mind (mental
// breaks, inspirations) and pawn generation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public Pawn Pawn => Thing as Pawn;
        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public LocalTargetInfo targetB;
        public RecipeDef RecipeDef;
        public WorkGiverDef workGiverDef;

        public Job(JobDef def, LocalTargetInfo targetA = default, LocalTargetInfo targetB = default)
        {
            this.def = def;
            this.targetA = targetA;
            this.targetB = targetB;
        }

        public LocalTargetInfo GetTarget(TargetIndex index) => index == TargetIndex.A ? targetA : index == TargetIndex.B ? targetB : default;
    }

    /// <summary>Runs a job tick by tick for its pawn.</summary>
    public class JobDriver
    {
        public Job job;
        public Pawn pawn;

        /// <summary>The skill the pawn uses while doing the job, if any.</summary>
        public virtual SkillDef ActiveSkill => null;

        public virtual void Notify_Starting() { }

        public virtual void DriverTick() { }
    }

    /// <summary>A child's learning activity: it fills the learning need until the need ends it.</summary>
    public class JobDriver_Learning : JobDriver
    {
        public override void DriverTick()
        {
            if (LearningUtility.LearningTickCheckEnd(pawn))
                pawn.jobs.EndCurrentJob();
        }
    }

    public class MentalBreaker
    {
        private Pawn pawn;

        public MentalBreaker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>A living pawn can break.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDoMentalBreak(string reason, MentalBreakDef breakDef)
        {
            // Only a dead pawn or a null def fail, and a true result starts no mental state here,
            // whereas the game's breaker puts the pawn into the break's mental state.
            if (pawn.Dead || breakDef == null)
                return false;
            return true;
        }
    }
}

namespace Verse
{
    public class MentalBreakDef : Def
    {
        public MentalBreakIntensity intensity;
    }

    public enum MentalBreakIntensity { None, Minor, Major, Extreme }

    public class JobDef : Def
    {
        public Type driverClass = typeof(JobDriver);
    }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public void StartJob(Job newJob)
        {
            curJob = newJob;
            curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            curDriver.job = newJob;
            curDriver.pawn = pawn;
            curDriver.Notify_Starting();
        }

        /// <summary>
        /// Takes no end condition and starts no next job; the game's EndCurrentJob requires a
        /// condition and by default lets the pawn pick a new job.
        /// </summary>
        public void EndCurrentJob()
        {
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class Pawn_MindState
    {
        public Pawn pawn;
        public MentalBreaker mentalBreaker;
        public InspirationHandler inspirationHandler;

        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            mentalBreaker = new MentalBreaker(pawn);
            inspirationHandler = new InspirationHandler(pawn);
        }
    }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public float? FixedBiologicalAge;
        public Gender? FixedGender;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, float? fixedBiologicalAge = null, Gender? fixedGender = null)
        {
            KindDef = kind;
            Faction = faction;
            FixedBiologicalAge = fixedBiologicalAge;
            FixedGender = fixedGender;
        }
    }

    public static class PawnGenerator
    {
        private static readonly List<Pawn> beingGenerated = new List<Pawn>();

        public static bool IsBeingGenerated(Pawn pawn) => beingGenerated.Contains(pawn);

        /// <summary>
        /// Makes a pawn of the kind: age, gender, backstories, a random trait, skills that grow with
        /// age and, from thirteen on, a sexuality.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            // A much simplified generator: the game draws age, backstories, traits and skills from
            // the pawn kind and many more rules, not from the fixed ranges used below.
            var pawn = (Pawn)Activator.CreateInstance(request.KindDef.race.thingClass);
            pawn.def = request.KindDef.race;
            pawn.kindDef = request.KindDef;
            pawn.factionInt = request.Faction;
            pawn.gender = request.FixedGender ?? (Rand.Chance(0.5f) ? Gender.Male : Gender.Female);
            beingGenerated.Add(pawn);
            try
            {
                pawn.ageTracker = new Pawn_AgeTracker(pawn);
                float age = request.FixedBiologicalAge ?? Rand.Range(18f, 50f);
                pawn.ageTracker.AgeBiologicalTicks = (long)(age * Pawn_AgeTracker.TicksPerYear);
                pawn.health = new Pawn_HealthTracker(pawn);
                pawn.story = new Pawn_StoryTracker(pawn);
                pawn.skills = new Pawn_SkillTracker(pawn);
                pawn.needs = new Pawn_NeedsTracker(pawn);
                pawn.jobs = new Pawn_JobTracker(pawn);
                pawn.mindState = new Pawn_MindState(pawn);
                pawn.learning = new Pawn_LearningTracker(pawn);
                pawn.genes = new Pawn_GeneTracker(pawn);
                if (pawn.Faction == Faction.OfPlayer)
                    pawn.workSettings = new Pawn_WorkSettings(pawn);

                int years = pawn.ageTracker.AgeBiologicalYears;
                List<BackstoryDef> backstories = DefDatabase<BackstoryDef>.AllDefsListForReading;
                pawn.story.Childhood = backstories.Where(b => b.slot == BackstorySlot.Childhood).RandomElementWithFallback();
                if (years >= 20)
                    pawn.story.Adulthood = backstories.Where(b => b.slot == BackstorySlot.Adulthood).RandomElementWithFallback();
                if (years >= 3)
                {
                    TraitDef traitDef = DefDatabase<TraitDef>.AllDefsListForReading
                        .Where(t => t.commonality > 0f && !t.exclusionTags.Contains("SexualOrientation")).RandomElementWithFallback();
                    if (traitDef != null)
                        pawn.story.traits.GainTrait(new Trait(traitDef, traitDef.degreeDatas.RandomElementByWeight(d => d.commonality).degree));
                }
                foreach (SkillRecord skill in pawn.skills.skills)
                {
                    skill.Level = Rand.Range(0, Math.Min(years, 12) + 1);
                    if (years >= 13 && Rand.Chance(0.3f))
                        skill.passion = Rand.Chance(0.5f) ? Passion.Minor : Passion.Major;
                }
                if (years >= 13)
                    TryGenerateSexualityTraitFor(pawn, true);
            }
            finally
            {
                beingGenerated.Remove(pawn);
            }
            return pawn;
        }

        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction = null, float? age = null) => GeneratePawn(new PawnGenerationRequest(kind, faction, age));

        /// <summary>Gives some pawns a gay, bisexual or asexual trait; the rest stay straight.</summary>
        public static void TryGenerateSexualityTraitFor(Pawn pawn, bool fail)
        {
            // The bool argument is ignored here, so the gay trait can be picked whatever is
            // passed, while the game uses that flag to rule it out.
            if (pawn.story.traits.allTraits.Any(t => t.def.exclusionTags.Contains("SexualOrientation")))
                return;
            float roll = Rand.Value;
            TraitDef def = roll < 0.1f ? TraitDefOf.Gay : roll < 0.2f ? TraitDefOf.Bisexual : roll < 0.25f ? TraitDefOf.Asexual : null;
            if (def != null)
                pawn.story.traits.GainTrait(new Trait(def));
        }
    }
}

namespace RimWorld
{
    using Verse;

    public enum BackstorySlot { Childhood, Adulthood }

    public class RecipeDef : Def
    {
        public SkillDef workSkill;
    }

    public class WorkGiverDef : Def
    {
        public WorkTypeDef workType;
    }

    public class JobDriver_Reading : JobDriver_Learning
    {
        public Book Book => job.targetA.Thing as Book;
    }

    public class JobDriver_Lessontaking : JobDriver_Learning { }

    /// <summary>A teacher teaches the skill it is best at.</summary>
    public class JobDriver_Lessongiving : JobDriver
    {
        public SkillDef taughtSkill;

        public override SkillDef ActiveSkill => taughtSkill;

        public override void Notify_Starting()
        {
            taughtSkill = pawn.skills.skills.Where(s => !s.TotallyDisabled).OrderByDescending(s => s.Level).FirstOrDefault()?.def;
        }
    }

    public class Book : Thing
    {
        public CompBook BookComp = new CompBook();
    }

    public class CompBook
    {
        public List<BookOutcomeDoer> doers = new List<BookOutcomeDoer>();

        public bool TryGetDoer<T>(out T doer) where T : BookOutcomeDoer
        {
            doer = doers.OfType<T>().FirstOrDefault();
            return doer != null;
        }
    }

    public class BookOutcomeDoer { }

    public class BookOutcomeDoerGainSkillExp : BookOutcomeDoer
    {
        public Dictionary<SkillDef, float> Values = new Dictionary<SkillDef, float>();
    }

    public static class LearningUtility
    {
        /// <summary>One learning tick fills the child's learning need; a full need ends the activity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LearningTickCheckEnd(Pawn pawn, int delta = 1)
        {
            Need_Learning need = pawn.needs?.learning;
            if (need == null)
                return true;
            need.CurLevel = Math.Min(1f, need.CurLevel + 0.0001f * delta * LearningRateFactor(pawn));
            return need.CurLevel >= 1f;
        }

        /// <summary>How fast the pawn learns: its traits' GlobalLearningFactor factors multiplied together.</summary>
        public static float LearningRateFactor(Pawn pawn)
        {
            float factor = 1f;
            foreach (Trait trait in pawn.story?.traits?.allTraits ?? new List<Trait>())
                foreach (StatModifier mod in trait.CurrentData?.statFactors ?? new List<StatModifier>())
                    if (mod.stat?.defName == "GlobalLearningFactor")
                        factor *= mod.value;
            return factor;
        }
    }

    public class LearningDesireDef : Def
    {
        public Type giverClass = typeof(LearningGiver);
        public JobDef jobDef;
        private LearningGiver worker;

        public LearningGiver Worker => worker ?? (worker = MakeWorker());

        private LearningGiver MakeWorker()
        {
            var giver = (LearningGiver)Activator.CreateInstance(giverClass);
            giver.def = this;
            return giver;
        }
    }

    /// <summary>Offers a learning activity to a child and makes its job.</summary>
    public class LearningGiver
    {
        public LearningDesireDef def;

        public virtual bool CanGiveDesire => true;

        public virtual bool CanDo(Pawn pawn) => pawn.DevelopmentalStage == DevelopmentalStage.Child && !pawn.Downed;

        public virtual Job TryGiveJob(Pawn pawn) => CanDo(pawn) ? new Job(def.jobDef) : null;
    }

    /// <summary>Lying down and watching the sky: any child can do it.</summary>
    public class LearningGiver_Skydreaming : LearningGiver
    {
        public override bool CanDo(Pawn pawn) => base.CanDo(pawn);

        public override Job TryGiveJob(Pawn pawn) => new Job(def.jobDef);
    }

    /// <summary>Keeps a child's current learning desires.</summary>
    public class Pawn_LearningTracker
    {
        public Pawn pawn;
        private readonly List<LearningDesireDef> active = new List<LearningDesireDef>();

        public Pawn_LearningTracker(Pawn pawn) { this.pawn = pawn; }

        public List<LearningDesireDef> ActiveLearningDesires => active;

        /// <summary>Picks two desires among those the givers offer and the child can do.</summary>
        public void ResetDesires()
        {
            active.Clear();
            List<LearningDesireDef> offered = DefDatabase<LearningDesireDef>.AllDefsListForReading
                .Where(d => d.Worker.CanGiveDesire && d.Worker.CanDo(pawn)).ToList();
            while (active.Count < 2 && offered.Count > 0)
            {
                LearningDesireDef desire = offered.RandomElement();
                offered.Remove(desire);
                active.Add(desire);
            }
        }
    }

    public class InspirationDef : Def { }

    public class InspirationHandler
    {
        public Pawn pawn;
        public InspirationDef curInspiration;

        public InspirationHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>A pawn that is not already inspired becomes inspired.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartInspiration(InspirationDef def, string reason = null, bool sendLetter = true)
        {
            // Checks only for a current inspiration and death and ignores reason and sendLetter:
            // no letter is sent and the inspiration's own conditions are not tested, as they are
            // in the game.
            if (curInspiration != null || pawn.Dead)
                return false;
            curInspiration = def;
            return true;
        }
    }

    public static class PawnUtility
    {
        public static bool ShouldSendNotificationAbout(Pawn p) => Current.ProgramState == ProgramState.Playing && p.Faction == Faction.OfPlayer && !p.Dead;
    }
}
