// Stand-in for the host game: a pawn's age, growth, skills, story, traits, genes, health and needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public class Pawn_AgeTracker
    {
        public const long TicksPerYear = 3600000;
        public const float TicksPerDay = 60000f;

        private Pawn pawn;
        public long AgeBiologicalTicks;
        public float growthPoints;
        public bool canGainGrowthPoints = true;

        public Pawn_AgeTracker(Pawn pawn) { this.pawn = pawn; }

        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / TicksPerYear);

        /// <summary>Growth points a day: a child with a full learning need grows fastest.</summary>
        public float GrowthPointsPerDay => pawn.DevelopmentalStage == DevelopmentalStage.Child ? 1f + 2f * (pawn.needs?.learning?.CurLevel ?? 0f) : 0f;

        public int GrowthTier
        {
            get
            {
                int tier = 0;
                while (tier + 1 < GrowthUtility.GrowthTiers.Length && growthPoints >= GrowthUtility.GrowthTiers[tier + 1].pointsRequirement)
                    tier++;
                return tier;
            }
        }

        public bool AtMaxGrowthTier => GrowthTier == GrowthUtility.GrowthTiers.Length - 1;

        public float PercentToNextGrowthTier
        {
            get
            {
                if (AtMaxGrowthTier)
                    return 1f;
                float from = GrowthUtility.GrowthTiers[GrowthTier].pointsRequirement;
                float to = GrowthUtility.GrowthTiers[GrowthTier + 1].pointsRequirement;
                return (growthPoints - from) / (to - from);
            }
        }

        public void AgeTick()
        {
            int before = AgeBiologicalYears;
            AgeBiologicalTicks++;
            if (canGainGrowthPoints && !AtMaxGrowthTier)
                growthPoints += GrowthPointsPerDay / TicksPerDay;
            if (AgeBiologicalYears > before)
                BirthdayBiological(AgeBiologicalYears);
        }

        /// <summary>On a growth birthday the child's growth moment is offered in a letter.</summary>
        public void BirthdayBiological(int birthdayAge)
        {
            if (!GrowthUtility.IsGrowthBirthday(birthdayAge))
                return;
            TryChildGrowthMoment(birthdayAge, out int passionChoices, out int traitChoices, out int passionGains);
            canGainGrowthPoints = false;
            var letter = (ChoiceLetter_GrowthMoment)LetterMaker.MakeLetter(LetterDefOf.ChildBirthday);
            letter.ConfigureGrowthLetter(pawn, passionChoices, traitChoices, passionGains);
            Find.LetterStack.ReceiveLetter(letter);
        }

        /// <summary>The number of passion, trait and passion-gain choices the growth tier gives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryChildGrowthMoment(int birthdayAge, out int newPassionOptions, out int newTraitOptions, out int passionGainsCount)
        {
            GrowthUtility.GrowthTier tier = GrowthUtility.GrowthTiers[GrowthTier];
            newPassionOptions = tier.passionChoices;
            newTraitOptions = tier.traitChoices;
            passionGainsCount = tier.passionGains;
            growthPoints = 0f;
        }
    }

    public class Pawn_HealthTracker
    {
        private Pawn pawn;
        public HediffSet hediffSet;
        public bool Dead;
        public bool Downed;

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; hediffSet = new HediffSet(pawn); }

        /// <summary>
        /// The damage info and result are ignored here, and the hediff is only given its pawn and
        /// part and appended, while the game's tracker also merges it with matching hediffs and
        /// runs its post-add steps.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            hediff.pawn = pawn;
            if (part != null)
                hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
        }

        /// <summary>
        /// Empty here, while the game's tracker uses this call to recheck the pawn's health state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_HediffChanged(Hediff hediff) { }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();
        public HediffSet(Pawn pawn) { this.pawn = pawn; }
    }

    public struct DamageInfo { }

    public class DamageWorker
    {
        public class DamageResult { }
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true;
        public bool tendable;
        public float lethalSeverity = -1f;
        public bool immunizable;

        public bool PossibleToDevelopImmunityNaturally() => immunizable;
    }

    public class Hediff
    {
        private static int nextLoadId;

        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        public int loadID = nextLoadId++;
        public bool lifeThreatening;
        private float severity = 0.5f;

        public virtual bool Visible => true;
        public bool IsCurrentlyLifeThreatening => lifeThreatening || (def.lethalSeverity > 0f && severity >= def.lethalSeverity * 0.8f);

        /// <summary>Changing the severity tells the pawn's health tracker.</summary>
        public float Severity
        {
            get => severity;
            // The value is stored unclamped here, whereas the game keeps severity within the def's
            // minimum and maximum.
            set
            {
                severity = value;
                pawn?.health?.Notify_HediffChanged(this);
            }
        }
    }

    public class Hediff_Injury : Hediff { }
    public class Hediff_MissingPart : Hediff { }
    public class Hediff_AddedPart : Hediff { }
    public class Hediff_Addiction : Hediff { }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            return hediff;
        }
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;

        public List<BodyPartRecord> AllParts
        {
            get
            {
                var parts = new List<BodyPartRecord>();
                void Walk(BodyPartRecord part) { parts.Add(part); part.parts.ForEach(Walk); }
                if (corePart != null)
                    Walk(corePart);
                return parts;
            }
        }

        public BodyPartRecord GetPart(string defName) => AllParts.FirstOrDefault(p => p.def.defName == defName);

        /// <summary>Each part covers its share of its parent; a part with its children covers that much of the body.</summary>
        public override void ResolveReferences()
        {
            void Resolve(BodyPartRecord part, float parentShare)
            {
                part.coverageAbsWithChildren = parentShare * part.coverage;
                part.parts.ForEach(child => Resolve(child, part.coverageAbsWithChildren));
            }
            if (corePart != null)
                Resolve(corePart, 1f);
        }
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public float coverage = 1f;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public float coverageAbsWithChildren;
    }

    public class BodyPartDef : Def
    {
        public List<BodyPartTagDef> tags = new List<BodyPartTagDef>();
    }

    public class BodyPartTagDef : Def { }
}

namespace RimWorld
{
    using Verse;

    public class GrowthUtility
    {
        public struct GrowthTier
        {
            public float pointsRequirement;
            public int passionChoices;
            public int traitChoices;
            public int passionGains;

            public GrowthTier(float pointsRequirement, int passionChoices, int traitChoices, int passionGains)
            {
                this.pointsRequirement = pointsRequirement;
                this.passionChoices = passionChoices;
                this.traitChoices = traitChoices;
                this.passionGains = passionGains;
            }
        }

        public static readonly GrowthTier[] GrowthTiers =
        {
            new GrowthTier(0f, 1, 1, 0), new GrowthTier(20f, 2, 1, 1), new GrowthTier(40f, 2, 2, 1),
            new GrowthTier(60f, 3, 2, 1), new GrowthTier(80f, 3, 3, 2), new GrowthTier(100f, 4, 3, 2),
            new GrowthTier(120f, 4, 4, 2), new GrowthTier(140f, 5, 4, 3), new GrowthTier(160f, 6, 5, 3),
        };

        public static readonly int[] GrowthMomentAges = { 7, 10, 13 };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsGrowthBirthday(int age) => Array.IndexOf(GrowthMomentAges, age) >= 0;
    }

    [Flags]
    public enum WorkTags
    {
        None = 0, Violent = 4, Caring = 8, Social = 16, Intellectual = 32,
        Animals = 64, Artistic = 128, Crafting = 256, Cooking = 512, Mining = 1024, PlantWork = 2048, Constructing = 4096,
    }

    public class WorkTypeDef : Def
    {
        public WorkTags workTags;
        public List<SkillDef> relevantSkills = new List<SkillDef>();
    }

    public class SkillDef : Def
    {
        public WorkTags disablingWorkTags;

        /// <summary>A skill is disabled by its own work tags, or when every work type using it is disabled.</summary>
        public bool IsDisabled(WorkTags combinedDisabledWorkTags, IEnumerable<WorkTypeDef> disabledWorkTypes)
        {
            if ((combinedDisabledWorkTags & disablingWorkTags) != WorkTags.None)
                return true;
            var using_ = DefDatabase<WorkTypeDef>.AllDefsListForReading.Where(w => w.relevantSkills.Contains(this)).ToList();
            return using_.Count > 0 && using_.All(disabledWorkTypes.Contains);
        }
    }

    public enum Passion { None, Minor, Major }

    public static class PassionExtensions
    {
        public static Passion IncrementPassion(this Passion passion) => passion == Passion.None ? Passion.Minor : Passion.Major;
    }

    public class SkillRecord
    {
        public const int MaxLevel = 20;
        public const float XpPerLevel = 1000f;

        private Pawn pawn;
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;
        public Passion passion;

        public SkillRecord(Pawn pawn, SkillDef def) { this.pawn = pawn; this.def = def; }

        public int Level { get => TotallyDisabled ? 0 : levelInt; set => levelInt = Math.Max(0, Math.Min(MaxLevel, value)); }
        /// <summary>
        /// Only permanent disabling counts here; the game also treats a skill as totally disabled
        /// when it is disabled for the moment.
        /// </summary>
        public bool TotallyDisabled => PermanentlyDisabled;
        public bool PermanentlyDisabled => pawn.story != null && def.IsDisabled(pawn.story.DisabledWorkTagsBackstoryTraitsAndGenes, pawn.GetDisabledWorkTypes(true));
        /// <summary>
        /// The game also multiplies this by the pawn's global learning factor stat; here passion
        /// alone sets the rate, so 100 xp becomes 35, 100 or 150.
        /// </summary>
        public float LearnRateFactor(bool direct = false) => direct ? 1f : passion == Passion.None ? 0.35f : passion == Passion.Minor ? 1f : 1.5f;

        /// <summary>Gains experience, levelling up every thousand points.</summary>
        public void Learn(float xp, bool direct = false)
        {
            if (TotallyDisabled)
                return;
            // Here each level costs a flat thousand points. Negative xp only pushes
            // xpSinceLastLevel below zero and never costs a level, unlike the game, where the cost
            // grows with level and levels can be lost.
            xpSinceLastLevel += xp * LearnRateFactor(direct);
            while (xpSinceLastLevel >= XpPerLevel && levelInt < MaxLevel)
            {
                xpSinceLastLevel -= XpPerLevel;
                levelInt++;
            }
        }
    }

    public class Pawn_SkillTracker
    {
        public Pawn pawn;
        public List<SkillRecord> skills;

        public Pawn_SkillTracker(Pawn pawn)
        {
            this.pawn = pawn;
            skills = DefDatabase<SkillDef>.AllDefsListForReading.Select(d => new SkillRecord(pawn, d)).ToList();
        }

        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
    }

    public class BackstoryTrait
    {
        public TraitDef def;
        public int degree;
    }

    public class BackstoryDef : Def
    {
        public BackstorySlot slot;
        public WorkTags workDisables;
        public List<BackstoryTrait> disallowedTraits = new List<BackstoryTrait>();

        public bool DisallowsTrait(TraitDef def, int degree) => disallowedTraits.Any(t => t.def == def && t.degree == degree);
    }

    public class Pawn_StoryTracker
    {
        public Pawn pawn;
        public TraitSet traits;
        public BackstoryDef Childhood;
        public BackstoryDef Adulthood;

        public Pawn_StoryTracker(Pawn pawn) { this.pawn = pawn; traits = new TraitSet(pawn); }

        public WorkTags DisabledWorkTagsBackstoryTraitsAndGenes
        {
            get
            {
                WorkTags tags = (Childhood?.workDisables ?? WorkTags.None) | (Adulthood?.workDisables ?? WorkTags.None);
                foreach (Trait trait in traits.allTraits)
                    tags |= trait.def.disabledWorkTags;
                return tags;
            }
        }
    }

    public class TraitDegreeData
    {
        public string label;
        public string description;
        public int degree;
        public float commonality = 1f;
        public MentalStateDef randomMentalState;
        public MentalStateDef forcedMentalState;
        public List<MentalBreakDef> theOnlyAllowedMentalBreaks;
        public List<NeedDef> disablesNeeds;
        public List<SkillGain> skillGains;
        public List<Aptitude> aptitudes;
        public List<StatModifier> statOffsets;
        public List<StatModifier> statFactors;
        public float hungerRateFactor = 1f;
        public float painFactor = 1f;
        public float painOffset;

        public string LabelCap => label.CapitalizeFirst();
    }

    public class SkillGain
    {
        public SkillDef skill;
        public int amount;
    }

    public class Aptitude
    {
        public SkillDef skill;
        public int level;
    }

    public class StatDef : Def { }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class MentalStateDef : Def { }

    public class TraitDef : Def
    {
        public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>();
        public float commonality = 1f;
        public float commonalityFemale = -1f;
        public List<WorkTypeDef> requiredWorkTypes;
        public WorkTags requiredWorkTags;
        public WorkTags disabledWorkTags;
        public List<WorkTypeDef> disabledWorkTypes;
        public List<SkillDef> forcedPassions;
        public List<TraitDef> conflictingTraits = new List<TraitDef>();
        public List<string> exclusionTags = new List<string>();
        public bool canBeSuppressed = true;

        public TraitDegreeData DataAtDegree(int degree) => degreeDatas.FirstOrDefault(d => d.degree == degree);

        public float GetGenderSpecificCommonality(Gender gender) => gender == Gender.Female && commonalityFemale >= 0f ? commonalityFemale : commonality;

        public bool ConflictsWith(TraitDef other) => other != null && (other == this || conflictingTraits.Contains(other) || other.conflictingTraits.Contains(this) || exclusionTags.Intersect(other.exclusionTags).Any());

        public bool ConflictsWith(Trait other) => ConflictsWith(other?.def);
    }

    public class TraitRequirement
    {
        public TraitDef def;
        public int? degree;

        public bool Matches(Trait trait) => trait.def == def && (degree == null || degree == trait.Degree);
    }

    public class Trait
    {
        public TraitDef def;
        public Pawn pawn;
        public Gene sourceGene;
        private int degree;
        private bool scenForced;

        public Trait(TraitDef def, int degree = 0, bool forced = false)
        {
            this.def = def;
            this.degree = degree;
            scenForced = forced;
        }

        public int Degree => degree;
        public bool ScenForced => scenForced;
        public TraitDegreeData CurrentData => def.DataAtDegree(degree);
        public string Label => CurrentData?.label ?? def.label;
        public string LabelCap => Label.CapitalizeFirst();
    }

    public class TraitSet
    {
        public Pawn pawn;
        public List<Trait> allTraits = new List<Trait>();

        public TraitSet(Pawn pawn) { this.pawn = pawn; }

        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);

        /// <summary>
        /// suppressConflicts is ignored here, though the game uses it to suppress traits that
        /// conflict with the new one.
        /// </summary>
        public void GainTrait(Trait trait, bool suppressConflicts = false)
        {
            if (HasTrait(trait.def))
                return;
            trait.pawn = pawn;
            allTraits.Add(trait);
        }

        /// <summary>
        /// unsuppress is ignored here, while the game uses it to restore traits this one had
        /// suppressed.
        /// </summary>
        public void RemoveTrait(Trait trait, bool unsuppress = false) => allTraits.Remove(trait);
    }

    public static class TraitUtility
    {
        /// <summary>A gained trait raises or lowers the skills it names.</summary>
        public static void ApplySkillGainFromTrait(Pawn pawn, Trait trait)
        {
            foreach (SkillGain gain in trait.CurrentData?.skillGains ?? new List<SkillGain>())
            {
                SkillRecord skill = pawn.skills?.GetSkill(gain.skill);
                if (skill != null)
                    skill.Level += gain.amount;
            }
        }
    }

    public class PassionMod
    {
        public enum PassionModType { None, AddOneLevel, DropAll }

        public SkillDef skill;
        public PassionModType modType;
    }

    public class GeneDef : Def
    {
        public PassionMod passionMod;
    }

    public class Gene
    {
        public GeneDef def;
        public Pawn pawn;
        public Passion? passionPreAdd;
        public bool Active = true;
    }

    public class Pawn_GeneTracker
    {
        public Pawn pawn;
        private readonly List<Gene> genes = new List<Gene>();

        public Pawn_GeneTracker(Pawn pawn) { this.pawn = pawn; }

        public List<Gene> GenesListForReading => genes;

        public Gene AddGene(GeneDef def)
        {
            var gene = new Gene { def = def, pawn = pawn };
            genes.Add(gene);
            return gene;
        }
    }

    public class NeedDef : Def { }

    public abstract class Need
    {
        public const int NeedIntervalTicks = 150;

        protected Pawn pawn;
        public float CurLevel = 0.5f;

        public Need(Pawn pawn) { this.pawn = pawn; }

        public virtual bool Suspended => false;

        public abstract void NeedInterval();
    }

    /// <summary>A child's need to learn: it fills while a learning job runs and falls otherwise.</summary>
    public class Need_Learning : Need
    {
        public Need_Learning(Pawn pawn) : base(pawn) { }

        public override bool Suspended => pawn.DevelopmentalStage != DevelopmentalStage.Child || pawn.Dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void NeedInterval()
        {
            if (Suspended)
                return;
            bool learning = pawn.CurJobDef != null && DefDatabase<LearningDesireDef>.AllDefsListForReading.Any(d => d.jobDef == pawn.CurJobDef);
            CurLevel = Math.Max(0f, Math.Min(1f, CurLevel + (learning ? 0.02f : -0.005f)));
        }
    }

    public class Pawn_NeedsTracker
    {
        public Pawn pawn;
        public Need_Learning learning;
        public List<Need> AllNeeds = new List<Need>();

        public Pawn_NeedsTracker(Pawn pawn)
        {
            this.pawn = pawn;
            learning = new Need_Learning(pawn);
            AllNeeds.Add(learning);
        }

        public void NeedsTrackerTickInterval() => AllNeeds.ForEach(n => n.NeedInterval());
    }
}
