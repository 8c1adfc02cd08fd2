/*
 * Settles a child's growth birthday once and then applies the bonus the player picks from a
 * follow-up letter. TrySettleGrowthMoment checks the pawn and age, reads the learning record,
 * grants passions and a trait, and marks the age settled. It then sends a summary letter and, when
 * any bonus is open, a choice letter. That choice letter calls back into the public Apply methods
 * with the same tier and growth points. IsGrowthRatingChoiceAvailable sets the rules: tier
 * minimums and tendency-share thresholds decide which bonus kinds can be shown, and
 * ApplyGrowthRatingChoice checks them again before anything changes.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth;

public static class GrowthSettlementUtility
{
    public const float ExtraPassionMinShare = 0.25f;

    public const float ExtraTraitMinShare = 0.35f;

    /// <summary>
    /// The lowest growth tier at which the extra passion bonus can be offered; ExtraPassionOptions
    /// and IsGrowthRatingChoiceAvailable both compare against it.
    /// </summary>
    public const int ExtraPassionMinTier = 4;

    /// <summary>
    /// Tier gate for the extra trait bonus, checked the same way as the passion gate.
    /// </summary>
    public const int ExtraTraitMinTier = 6;

    /// <summary>
    /// Tier gate for trait removal; ApplyRemoveTraitChoice checks it again, so a stale letter
    /// cannot remove a trait below this tier.
    /// </summary>
    public const int RemoveTraitMinTier = 8;

    /// <summary>
    /// Converts growth points into skill experience, for example 10 points gives 300 XP to split
    /// across skills.
    /// </summary>
    public const float GrowthPointXpFactor = 30f;

    /// <summary>
    /// The LetterDef looked up by this name must create a ChoiceLetter_ChildLearningGrowthRating,
    /// or the choice letter is skipped with a warning.
    /// </summary>
    public const string GrowthRatingChoiceLetterDefName = "ALRIVIK_GrowthRatingChoice";

    /// <summary>
    /// Returns true only when this call did the settlement; a missing record or an age already
    /// settled returns false, so repeat calls for the same birthday do nothing.
    /// </summary>
    public static bool TrySettleGrowthMoment(Pawn pawn, int birthdayAge, bool sendLetter = true)
    {
        if (!CanSettleGrowthMoment(pawn, birthdayAge))
        {
            return false;
        }
        // A missing game component makes record null, which ends the call before any change to the
        // pawn.
        LearningRecord record = ChildLearningGameComponent.Current?.RecordFor(pawn, true);
        if (record == null || record.HasSettledAge(birthdayAge))
        {
            return false;
        }
        // Up to two passions come from the skills with the highest learning values.
        List<SkillDef> passions = GrantPassions(pawn, record, 2);
        // Tier and growth points are read here, before growth points are reset below, so the
        // choice letter gets the values earned this childhood.
        int tier = pawn.ageTracker.GrowthTier;
        // Negative growth points are clamped to zero, which later makes every rating choice
        // unavailable.
        float growthPoints = UnityEngine.Mathf.Max(0f, pawn.ageTracker.growthPoints);
        ChildAgeStage currentStage = ChildAgeStageUtility.StageForGrowthBirthday(birthdayAge);
        Trait trait = TraitAgeClassifier.GenerateTraitFor(pawn, currentStage, tier);
        if (trait != null)
        {
            pawn.story.traits.GainTrait(trait);
            TraitUtility.ApplySkillGainFromTrait(pawn, trait);
        }
        // The thirteenth birthday also gets a sexuality trait from the vanilla generator.
        if (birthdayAge == 13)
        {
            PawnGenerator.TryGenerateSexualityTraitFor(pawn, fail: true);
        }
        // Marking the age settled comes before the letters, so a second call returns false even if
        // letter sending throws.
        record.MarkSettled(birthdayAge);
        // Growth points start over from zero for the next stage, and gaining points is switched
        // back on.
        pawn.ageTracker.growthPoints = 0f;
        pawn.ageTracker.canGainGrowthPoints = true;
        // Letters go only to player-faction pawns that are not quest lodgers; non-player pawns
        // still receive passions and traits without any letter.
        if (sendLetter && PawnUtility.ShouldSendNotificationAbout(pawn) && pawn.Faction == Faction.OfPlayer && !pawn.IsQuestLodger())
        {
            SendSettlementLetter(pawn, birthdayAge, passions, trait, currentStage);
            SendGrowthRatingChoiceLetter(pawn, birthdayAge, record, currentStage, tier, growthPoints);
        }
        return true;
    }

    /// <summary>
    /// Requires Biotech, a growth birthday, a humanlike pawn with age, skill and trait trackers,
    /// and a biological age from 1 to 13.
    /// </summary>
    private static bool CanSettleGrowthMoment(Pawn pawn, int birthdayAge)
    {
        if (!ModsConfig.BiotechActive || !ChildAgeStageUtility.IsGrowthBirthday(birthdayAge) || pawn?.RaceProps?.Humanlike != true || pawn.ageTracker == null || pawn.skills == null || pawn.story?.traits == null)
        {
            return false;
        }
        int age = pawn.ageTracker.AgeBiologicalYears;
        if (age <= 0)
        {
            return false;
        }
        return age <= 13;
    }

    /// <summary>
    /// Walks the record's skills from highest learning value down and adds one passion step to each
    /// eligible skill until count is reached. Skills that are disabled, already Major or blocked by
    /// a gene are skipped without using up a slot. Example: Mining 40 (already Major), Shooting 30,
    /// Art 10 with count 2 grants Shooting and Art.
    /// </summary>
    public static List<SkillDef> GrantPassions(Pawn pawn, LearningRecord record, int count)
    {
        List<SkillDef> granted = new List<SkillDef>();
        // An empty or zero-total record grants nothing.
        if (pawn?.skills == null || record == null || record.Total <= 0f)
        {
            return granted;
        }
        foreach (KeyValuePair<SkillDef, float> item in record.SkillValues().OrderByDescending(p => p.Value))
        {
            if (granted.Count >= count)
            {
                break;
            }
            SkillRecord skillRecord = pawn.skills.GetSkill(item.Key);
            if (skillRecord != null && !skillRecord.PermanentlyDisabled && skillRecord.passion != Passion.Major && !PassionBlockedByGene(pawn, item.Key))
            {
                IncrementPassionRespectingGenes(pawn, skillRecord);
                granted.Add(item.Key);
            }
        }
        return granted;
    }

    /// <summary>
    /// Short-circuits on the first available kind and throws away the reasons; it only decides
    /// whether the choice letter is worth sending.
    /// </summary>
    public static bool HasAnyGrowthRatingChoice(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies, ChildAgeStage stage, int growthTier, float growthPoints)
    {
        return IsGrowthRatingChoiceAvailable(pawn, tendencies, stage, growthTier, growthPoints, GrowthRatingBonusKind.SkillXp, out _) || IsGrowthRatingChoiceAvailable(pawn, tendencies, stage, growthTier, growthPoints, GrowthRatingBonusKind.ExtraPassion, out _) || IsGrowthRatingChoiceAvailable(pawn, tendencies, stage, growthTier, growthPoints, GrowthRatingBonusKind.ExtraTrait, out _) || IsGrowthRatingChoiceAvailable(pawn, tendencies, stage, growthTier, growthPoints, GrowthRatingBonusKind.RemoveTrait, out _);
    }

    /// <summary>
    /// On false, disabledReason holds translated text saying why; on true it stays null. The shared
    /// gates run first, then each kind checks its tier minimum, then its tendency or candidate
    /// condition, in that order.
    /// </summary>
    public static bool IsGrowthRatingChoiceAvailable(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies, ChildAgeStage stage, int growthTier, float growthPoints, GrowthRatingBonusKind kind, out string disabledReason)
    {
        disabledReason = null;
        if (pawn?.skills == null || pawn.story?.traits == null)
        {
            disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledInvalid");
            return false;
        }
        // Growth tier and growth points must both be positive for any bonus.
        if (growthTier <= 0 || growthPoints <= 0f)
        {
            disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledNoRating");
            return false;
        }
        // Duplicates are merged and non-positive entries are dropped before any counting, so
        // tendencies full of zeros count as no learning.
        List<KeyValuePair<SkillDef, float>> entries = ValidEntries(tendencies);
        switch (kind)
        {
            case GrowthRatingBonusKind.SkillXp:
                if (entries.Count == 0)
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledNoLearning");
                    return false;
                }
                if (SkillXpTargets(pawn, entries).Count == 0)
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledNoSkill");
                    return false;
                }
                return true;
            case GrowthRatingBonusKind.ExtraPassion:
                if (growthTier < ExtraPassionMinTier)
                {
                    disabledReason = "ALRIVIK_GrowthChoiceDisabledTier".Translate(ExtraPassionMinTier.Named("TIER")).Resolve();
                    return false;
                }
                if (entries.Count == 0)
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledNoLearning");
                    return false;
                }
                // The reason reports the share required at this tier, for example 25% at tier 4
                // and 12% at tier 8.
                if (PassionOptionsFromTendency(pawn, entries, growthTier).Count == 0)
                {
                    disabledReason = "ALRIVIK_GrowthChoiceDisabledTendency".Translate(RequiredPassionShare(growthTier).ToStringPercent().Named("PERCENT")).Resolve();
                    return false;
                }
                return true;
            case GrowthRatingBonusKind.ExtraTrait:
                if (growthTier < ExtraTraitMinTier)
                {
                    disabledReason = "ALRIVIK_GrowthChoiceDisabledTier".Translate(ExtraTraitMinTier.Named("TIER")).Resolve();
                    return false;
                }
                if (entries.Count == 0)
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledNoLearning");
                    return false;
                }
                // At least one skill must hold the tier's required share of total learning before
                // trait candidates are checked.
                if (!HasTendency(entries, RequiredTraitShare(growthTier)))
                {
                    disabledReason = "ALRIVIK_GrowthChoiceDisabledTendency".Translate(RequiredTraitShare(growthTier).ToStringPercent().Named("PERCENT")).Resolve();
                    return false;
                }
                if (!TraitAgeClassifier.HasCandidateFor(pawn, stage, growthTier))
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledTrait");
                    return false;
                }
                return true;
            // Removal does not depend on learning tendencies; it needs only the tier and at least
            // one removable trait.
            case GrowthRatingBonusKind.RemoveTrait:
                if (growthTier < RemoveTraitMinTier)
                {
                    disabledReason = "ALRIVIK_GrowthChoiceDisabledTier".Translate(RemoveTraitMinTier.Named("TIER")).Resolve();
                    return false;
                }
                if (RemovableTraitOptions(pawn, growthTier).Count == 0)
                {
                    disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledRemoveTrait");
                    return false;
                }
                return true;
            default:
                disabledReason = TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceDisabledInvalid");
                return false;
        }
    }

    /// <summary>
    /// Lists the up to three skills that would share the XP bonus, in descending tendency order.
    /// </summary>
    public static List<SkillDef> SkillXpPreview(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies)
    {
        return SkillXpTargets(pawn, ValidEntries(tendencies)).Select(p => p.Key).ToList();
    }

    /// <summary>
    /// Returns eligible passion skills above the tier's share threshold, capped at 2, 3 or 4
    /// options by tier.
    /// </summary>
    public static List<SkillDef> ExtraPassionOptions(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies, int growthTier)
    {
        if (growthTier < ExtraPassionMinTier)
        {
            return new List<SkillDef>();
        }
        return PassionOptionsFromTendency(pawn, ValidEntries(tendencies), growthTier).Take(OptionCountForGrowthTier(growthTier)).ToList();
    }

    /// <summary>
    /// Skills are passed to the trait classifier in descending tendency order; how they shape the
    /// result is up to TraitOptionsFor.
    /// </summary>
    public static List<Trait> ExtraTraitOptions(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies, ChildAgeStage stage, int growthTier)
    {
        if (growthTier < ExtraTraitMinTier)
        {
            return new List<Trait>();
        }
        List<KeyValuePair<SkillDef, float>> entries = ValidEntries(tendencies);
        if (!HasTendency(entries, RequiredTraitShare(growthTier)))
        {
            return new List<Trait>();
        }
        return TraitAgeClassifier.TraitOptionsFor(pawn, stage, growthTier, OptionCountForGrowthTier(growthTier), from p in entries
            orderby p.Value descending
            select p.Key);
    }

    /// <summary>
    /// The most negative traits by the classifier's score come first, with ties broken by label.
    /// The list is capped by tier, so at tier 8 or above up to 4 traits are offered.
    /// </summary>
    public static List<Trait> RemovableTraitOptions(Pawn pawn, int growthTier)
    {
        if (growthTier < RemoveTraitMinTier || pawn?.story?.traits?.allTraits == null)
        {
            return new List<Trait>();
        }
        return (from t in pawn.story.traits.allTraits
            where IsTraitRemovableByGrowthRating(t)
            orderby TraitAgeClassifier.NegativeScoreForTrait(t.def) descending, t.LabelCap
            select t).Take(OptionCountForGrowthTier(growthTier)).ToList();
    }

    /// <summary>
    /// A preview value for display: 12.4 points times 30 is 372 after rounding; negative points
    /// show 0.
    /// </summary>
    public static int EstimatedSkillXp(float growthPoints)
    {
        return UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Max(0f, growthPoints) * GrowthPointXpFactor);
    }

    /// <summary>
    /// Checks availability again with the current pawn state, so a choice that is no longer valid
    /// returns None instead of applying. RemoveTrait has no arm in the switch and ends at None;
    /// trait removal needs a chosen trait and is done by ApplyRemoveTraitChoice.
    /// </summary>
    public static GrowthRatingBonus ApplyGrowthRatingChoice(Pawn pawn, IEnumerable<KeyValuePair<SkillDef, float>> tendencies, ChildAgeStage stage, int growthTier, float growthPoints, GrowthRatingBonusKind kind)
    {
        if (!IsGrowthRatingChoiceAvailable(pawn, tendencies, stage, growthTier, growthPoints, kind, out _))
        {
            return GrowthRatingBonus.None(growthTier);
        }
        List<KeyValuePair<SkillDef, float>> entries = ValidEntries(tendencies);
        return kind switch
        {
            GrowthRatingBonusKind.ExtraTrait => TryGrantExtraTrait(pawn, stage, growthTier),
            GrowthRatingBonusKind.ExtraPassion => TryGrantExtraPassion(pawn, entries, growthTier),
            GrowthRatingBonusKind.SkillXp => GrantSkillXp(pawn, entries, growthTier, growthPoints),
            _ => GrowthRatingBonus.None(growthTier),
        };
    }

    /// <summary>
    /// Applies a player-picked passion after checking only that the skill is still eligible; tier
    /// and tendency share are not checked again here.
    /// </summary>
    public static GrowthRatingBonus ApplyExtraPassionChoice(Pawn pawn, SkillDef skill, int growthTier)
    {
        if (pawn?.skills == null || skill == null)
        {
            return GrowthRatingBonus.None(growthTier);
        }
        SkillRecord skillRecord = pawn.skills.GetSkill(skill);
        if (skillRecord == null || skillRecord.PermanentlyDisabled || skillRecord.passion == Passion.Major || PassionBlockedByGene(pawn, skill))
        {
            return GrowthRatingBonus.None(growthTier);
        }
        IncrementPassionRespectingGenes(pawn, skillRecord);
        return GrowthRatingBonus.ExtraPassion(growthTier, skill);
    }

    /// <summary>
    /// Any trait the classifier rejects for this pawn gives None, and the pawn is left unchanged.
    /// </summary>
    public static GrowthRatingBonus ApplyExtraTraitChoice(Pawn pawn, Trait trait, int growthTier)
    {
        if (!TraitAgeClassifier.IsValidTraitForPawn(pawn, trait))
        {
            return GrowthRatingBonus.None(growthTier);
        }
        pawn.story.traits.GainTrait(trait);
        TraitUtility.ApplySkillGainFromTrait(pawn, trait);
        return GrowthRatingBonus.ExtraTrait(growthTier, trait);
    }

    /// <summary>
    /// Checks the tier, removability and that the pawn still has this exact trait instance before
    /// removing it.
    /// </summary>
    public static GrowthRatingBonus ApplyRemoveTraitChoice(Pawn pawn, Trait trait, int growthTier)
    {
        if (growthTier < RemoveTraitMinTier || pawn?.story?.traits?.allTraits == null || !IsTraitRemovableByGrowthRating(trait) || !pawn.story.traits.allTraits.Contains(trait))
        {
            return GrowthRatingBonus.None(growthTier);
        }
        pawn.story.traits.RemoveTrait(trait, unsuppress: true);
        return GrowthRatingBonus.RemoveTrait(growthTier, trait);
    }

    /// <summary>
    /// Traits from genes, traits forced by the scenario and sexuality traits can never be removed
    /// this way.
    /// </summary>
    public static bool IsTraitRemovableByGrowthRating(Trait trait)
    {
        return trait?.def != null && trait.sourceGene == null && !trait.ScenForced && !IsProtectedTraitDef(trait.def);
    }

    /// <summary>
    /// Adds inspiration growth points but caps the total at the last growth tier's requirement, so
    /// points are not stored past the top tier.
    /// </summary>
    public static void AddGrowthPointsFromInspiration(Pawn pawn, float points)
    {
        if (!ChildLearningGameComponent.ShouldTrack(pawn) || pawn.ageTracker == null || !pawn.ageTracker.canGainGrowthPoints || points <= 0f)
        {
            return;
        }
        float max = GrowthUtility.GrowthTiers[GrowthUtility.GrowthTiers.Length - 1].pointsRequirement;
        float before = UnityEngine.Mathf.Max(0f, pawn.ageTracker.growthPoints);
        pawn.ageTracker.growthPoints = UnityEngine.Mathf.Min(max, before + points);
        if (pawn.Faction == Faction.OfPlayer && PawnUtility.ShouldSendNotificationAbout(pawn))
        {
            // The message reports the amount actually added after the cap, so a pawn already at
            // the cap gets no message.
            int rounded = UnityEngine.Mathf.RoundToInt(pawn.ageTracker.growthPoints - before);
            if (rounded > 0)
            {
                Messages.Message("ALRIVIK_InspirationGrowthPoints".Translate(pawn.Named("PAWN"), rounded.Named("POINTS")).Resolve(), pawn, MessageTypeDefOf.PositiveEvent, historical: false);
            }
        }
    }

    /// <summary>
    /// Maps biological age to its three-year stage; ages 0 and 13 and above, and a null pawn, all
    /// give Forbidden.
    /// </summary>
    public static ChildAgeStage StageForCurrentAge(Pawn pawn)
    {
        int age = pawn?.ageTracker?.AgeBiologicalYears ?? 0;
        if (age >= 1 && age <= 3)
        {
            return ChildAgeStage.Age1To3;
        }
        if (age >= 4 && age <= 6)
        {
            return ChildAgeStage.Age4To6;
        }
        if (age >= 7 && age <= 9)
        {
            return ChildAgeStage.Age7To9;
        }
        if (age >= 10 && age <= 12)
        {
            return ChildAgeStage.Age10To12;
        }
        return ChildAgeStage.Forbidden;
    }

    /// <summary>
    /// Splits growthPoints × 30 XP over the top three targets in proportion to their tendency
    /// values. Example: 10 points gives 300 XP, and values 50, 30, 20 receive 150, 90 and 60.
    /// </summary>
    private static GrowthRatingBonus GrantSkillXp(Pawn pawn, List<KeyValuePair<SkillDef, float>> tendencies, int growthTier, float growthPoints)
    {
        float xp = growthPoints * GrowthPointXpFactor;
        if (xp <= 0f)
        {
            return GrowthRatingBonus.None(growthTier);
        }
        List<KeyValuePair<SkillDef, float>> targets = SkillXpTargets(pawn, tendencies);
        if (targets.NullOrEmpty())
        {
            return GrowthRatingBonus.None(growthTier);
        }
        float total = targets.Sum(p => p.Value);
        List<SkillDef> skills = new List<SkillDef>();
        foreach (KeyValuePair<SkillDef, float> target in targets)
        {
            // If the total is not positive, the XP is split equally among the targets.
            float share = total > 0f ? target.Value / total : 1f / targets.Count;
            // direct: true passes the XP straight to Learn as a direct gain.
            pawn.skills.GetSkill(target.Key).Learn(xp * share, direct: true);
            skills.Add(target.Key);
        }
        return GrowthRatingBonus.SkillXp(growthTier, skills, xp);
    }

    private static GrowthRatingBonus TryGrantExtraPassion(Pawn pawn, List<KeyValuePair<SkillDef, float>> tendencies, int growthTier)
    {
        // The automatic path takes the highest-tendency eligible skill, the same one listed first
        // by ExtraPassionOptions.
        SkillDef skill = PassionOptionsFromTendency(pawn, tendencies, growthTier).FirstOrDefault();
        if (skill == null)
        {
            return GrowthRatingBonus.None(growthTier);
        }
        SkillRecord record = pawn.skills.GetSkill(skill);
        IncrementPassionRespectingGenes(pawn, record);
        return GrowthRatingBonus.ExtraPassion(growthTier, skill);
    }

    private static GrowthRatingBonus TryGrantExtraTrait(Pawn pawn, ChildAgeStage stage, int growthTier)
    {
        // The trait is generated for the stage and tier passed in, not for the pawn's current age.
        Trait trait = TraitAgeClassifier.GenerateTraitFor(pawn, stage, growthTier);
        if (trait == null)
        {
            return GrowthRatingBonus.None(growthTier);
        }
        pawn.story.traits.GainTrait(trait);
        TraitUtility.ApplySkillGainFromTrait(pawn, trait);
        return GrowthRatingBonus.ExtraTrait(growthTier, trait);
    }

    /// <summary>
    /// Keeps skills that are not totally disabled and returns the three with the highest tendency.
    /// </summary>
    private static List<KeyValuePair<SkillDef, float>> SkillXpTargets(Pawn pawn, List<KeyValuePair<SkillDef, float>> tendencies)
    {
        if (pawn?.skills == null || tendencies == null)
        {
            return new List<KeyValuePair<SkillDef, float>>();
        }
        return (from p in tendencies
            where pawn.skills.GetSkill(p.Key) is SkillRecord skillRecord && !skillRecord.TotallyDisabled
            orderby p.Value descending
            select p).Take(3).ToList();
    }

    /// <summary>
    /// Walks skills in descending order and stops at the first one below the tier's share
    /// threshold, since no later skill can reach it. Ineligible skills above the threshold are
    /// skipped, not stopping the walk. Example: values 50, 30, 20 at tier 4 (25%) give the first
    /// two; at tier 6 (20%) all three.
    /// </summary>
    private static List<SkillDef> PassionOptionsFromTendency(Pawn pawn, List<KeyValuePair<SkillDef, float>> tendencies, int growthTier)
    {
        List<SkillDef> skills = new List<SkillDef>();
        if (pawn?.skills == null || tendencies == null)
        {
            return skills;
        }
        float total = tendencies.Sum(p => p.Value);
        if (total <= 0f)
        {
            return skills;
        }
        float minShare = RequiredPassionShare(growthTier);
        foreach (KeyValuePair<SkillDef, float> item in tendencies.OrderByDescending(p => p.Value))
        {
            if (item.Value / total < minShare)
            {
                break;
            }
            SkillRecord skillRecord = pawn.skills.GetSkill(item.Key);
            if (skillRecord != null && !skillRecord.PermanentlyDisabled && skillRecord.passion != Passion.Major && !PassionBlockedByGene(pawn, item.Key))
            {
                skills.Add(item.Key);
            }
        }
        return skills;
    }

    private static bool HasTendency(List<KeyValuePair<SkillDef, float>> tendencies, float minShare)
    {
        if (tendencies == null)
        {
            return false;
        }
        float total = tendencies.Sum(p => p.Value);
        if (total <= 0f)
        {
            return false;
        }
        return tendencies.Any(p => p.Value / total >= minShare);
    }

    /// <summary>
    /// The share of total learning a skill needs for an extra passion: 25% below tier 6, then 20%,
    /// 16% and 12% at tiers 6, 7 and 8+.
    /// </summary>
    private static float RequiredPassionShare(int growthTier)
    {
        if (growthTier >= 8)
        {
            return 0.12f;
        }
        if (growthTier >= 7)
        {
            return 0.16f;
        }
        if (growthTier >= 6)
        {
            return 0.2f;
        }
        return ExtraPassionMinShare;
    }

    /// <summary>
    /// The share a single skill needs before a trait is offered: 35% up to tier 6, 30% at tier 7,
    /// 18% at tier 8+; the lowest-tier value equals ExtraTraitMinShare.
    /// </summary>
    private static float RequiredTraitShare(int growthTier)
    {
        if (growthTier >= 8)
        {
            return 0.18f;
        }
        if (growthTier >= 7)
        {
            return 0.3f;
        }
        return ExtraTraitMinShare;
    }

    /// <summary>
    /// How many options a bonus list offers: 2 below tier 6, 3 at tiers 6 to 7, 4 at tier 8 and up.
    /// </summary>
    private static int OptionCountForGrowthTier(int growthTier)
    {
        if (growthTier >= 8)
        {
            return 4;
        }
        if (growthTier >= 6)
        {
            return 3;
        }
        return 2;
    }

    /// <summary>
    /// Drops null skills and non-positive values, then sums duplicate keys: (Shooting 2), (Shooting
    /// 3), (Art −1) becomes (Shooting 5).
    /// </summary>
    private static List<KeyValuePair<SkillDef, float>> ValidEntries(IEnumerable<KeyValuePair<SkillDef, float>> tendencies)
    {
        if (tendencies == null)
        {
            return new List<KeyValuePair<SkillDef, float>>();
        }
        return (from p in tendencies
            where p.Key != null && p.Value > 0f
            group p by p.Key into g
            select new KeyValuePair<SkillDef, float>(g.Key, g.Sum(p => p.Value)) into p
            where p.Value > 0f
            select p).ToList();
    }

    /// <summary>
    /// A skill counts as blocked when an active gene drops all passion for it; without Biotech or
    /// genes nothing is blocked.
    /// </summary>
    private static bool PassionBlockedByGene(Pawn pawn, SkillDef skill)
    {
        if (!ModsConfig.BiotechActive || pawn.genes == null)
        {
            return false;
        }
        foreach (Gene gene in pawn.genes.GenesListForReading)
        {
            if (gene.Active && gene.def.passionMod != null && gene.def.passionMod.modType == PassionMod.PassionModType.DropAll && gene.def.passionMod.skill == skill)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null def counts as protected, so traits without a def are never offered for removal.
    /// </summary>
    private static bool IsProtectedTraitDef(TraitDef trait)
    {
        if (trait == null)
        {
            return true;
        }
        return trait == TraitDefOf.Gay || trait == TraitDefOf.Bisexual || trait == TraitDefOf.Asexual || (trait.exclusionTags != null && trait.exclusionTags.Contains("SexualOrientation"));
    }

    /// <summary>
    /// Raises the passion one step, then brings the passionPreAdd of any active gene that drops all
    /// passion for this skill in line with the grant.
    /// </summary>
    private static void IncrementPassionRespectingGenes(Pawn pawn, SkillRecord skill)
    {
        skill.passion = skill.passion.IncrementPassion();
        if (!ModsConfig.BiotechActive || pawn.genes == null)
        {
            return;
        }
        foreach (Gene gene in pawn.genes.GenesListForReading)
        {
            if (gene.Active && gene.def.passionMod != null && gene.def.passionMod.skill == skill.def && gene.def.passionMod.modType == PassionMod.PassionModType.DropAll)
            {
                // A stored passion is raised one step (None to Minor, Minor to Major); when
                // nothing is stored yet, the new passion is stored.
                Passion? passionPreAdd = gene.passionPreAdd;
                if (passionPreAdd.HasValue)
                {
                    if (passionPreAdd.Value == Passion.None)
                    {
                        gene.passionPreAdd = Passion.Minor;
                    }
                    else if (passionPreAdd.Value == Passion.Minor)
                    {
                        gene.passionPreAdd = Passion.Major;
                    }
                }
                else
                {
                    gene.passionPreAdd = skill.passion;
                }
            }
        }
    }

    /// <summary>
    /// The passion and trait paragraphs are added only when something was granted, so the letter
    /// can be just the base text.
    /// </summary>
    private static void SendSettlementLetter(Pawn pawn, int birthdayAge, List<SkillDef> passions, Trait trait, ChildAgeStage stage)
    {
        TaggedString label = "ALRIVIK_GrowthLetterLabel".Translate(pawn.Named("PAWN"));
        TaggedString text = "ALRIVIK_GrowthLetterText".Translate(pawn.Named("PAWN"), birthdayAge.Named("AGE"), ChildAgeStageUtility.Label(stage).Named("STAGE"));
        if (!passions.NullOrEmpty())
        {
            text += "\n\n" + "ALRIVIK_GrowthLetterPassions".Translate(passions.Select(s => s.LabelCap.Resolve()).ToCommaList(useAnd: true).Named("SKILLS"));
        }
        if (trait != null)
        {
            text += "\n\n" + "ALRIVIK_GrowthLetterTrait".Translate(trait.LabelCap.Named("TRAIT"));
        }
        Find.LetterStack.ReceiveLetter(label, text, LetterDefOf.PositiveEvent, pawn);
    }

    /// <summary>
    /// Sends nothing unless at least one bonus kind is available for the tier and points captured
    /// at settlement.
    /// </summary>
    private static void SendGrowthRatingChoiceLetter(Pawn pawn, int birthdayAge, LearningRecord record, ChildAgeStage stage, int growthTier, float growthPoints)
    {
        if (record == null || !HasAnyGrowthRatingChoice(pawn, record.SkillValues(), stage, growthTier, growthPoints))
        {
            return;
        }
        LetterDef letterDef = DefDatabase<LetterDef>.GetNamedSilentFail(GrowthRatingChoiceLetterDefName);
        if (letterDef == null)
        {
            Log.Warning("[ALRIVIK.ChildLearningGrowth] Missing letter def ALRIVIK_GrowthRatingChoice; growth rating choice skipped.");
            return;
        }
        if (!(LetterMaker.MakeLetter(letterDef) is ChoiceLetter_ChildLearningGrowthRating letter))
        {
            Log.Warning("[ALRIVIK.ChildLearningGrowth] Letter def ALRIVIK_GrowthRatingChoice does not create a child learning growth rating letter.");
            return;
        }
        // Configure must run before the letter is received so it carries the pawn, stage, tier,
        // points and record that its choices are applied with.
        letter.Configure(pawn, birthdayAge, stage, growthTier, growthPoints, record);
        Find.LetterStack.ReceiveLetter(letter);
    }

    /// <summary>
    /// Immutable result of a bonus choice; it holds just the fields its kind needs to build the
    /// letter text.
    /// </summary>
    public readonly struct GrowthRatingBonus
    {
        public readonly GrowthRatingBonusKind kind;

        private readonly int tier;

        private readonly List<SkillDef> skills;

        private readonly float xp;

        private readonly Trait trait;

        private GrowthRatingBonus(GrowthRatingBonusKind kind, int tier, List<SkillDef> skills = null, float xp = 0f, Trait trait = null)
        {
            this.kind = kind;
            this.tier = tier;
            this.skills = skills;
            this.xp = xp;
            this.trait = trait;
        }

        /// <summary>
        /// Because None is the enum's first value, a default instance reports not applied.
        /// </summary>
        public bool Applied => kind != GrowthRatingBonusKind.None;

        public static GrowthRatingBonus None(int tier)
        {
            return new GrowthRatingBonus(GrowthRatingBonusKind.None, tier);
        }

        public static GrowthRatingBonus SkillXp(int tier, List<SkillDef> skills, float xp)
        {
            return new GrowthRatingBonus(GrowthRatingBonusKind.SkillXp, tier, skills, xp);
        }

        public static GrowthRatingBonus ExtraPassion(int tier, SkillDef skill)
        {
            // The passion bonus always wraps one skill, which LetterText reads as skills[0].
            return new GrowthRatingBonus(GrowthRatingBonusKind.ExtraPassion, tier, new List<SkillDef> { skill });
        }

        public static GrowthRatingBonus ExtraTrait(int tier, Trait trait)
        {
            return new GrowthRatingBonus(GrowthRatingBonusKind.ExtraTrait, tier, null, 0f, trait);
        }

        public static GrowthRatingBonus RemoveTrait(int tier, Trait trait)
        {
            return new GrowthRatingBonus(GrowthRatingBonusKind.RemoveTrait, tier, null, 0f, trait);
        }

        /// <summary>
        /// Builds the confirmation line for the applied bonus; a None result gives empty text.
        /// </summary>
        public TaggedString LetterText()
        {
            switch (kind)
            {
                case GrowthRatingBonusKind.SkillXp:
                    // XP is rounded for display, and a missing skill list shows as an empty list.
                    return "ALRIVIK_GrowthLetterRatingXp".Translate(tier.Named("TIER"), UnityEngine.Mathf.RoundToInt(xp).Named("XP"), (skills ?? new List<SkillDef>()).Select(s => s.LabelCap.Resolve()).ToCommaList(useAnd: true).Named("SKILLS"));
                case GrowthRatingBonusKind.ExtraPassion:
                    return "ALRIVIK_GrowthLetterRatingPassion".Translate(tier.Named("TIER"), skills[0].LabelCap.Named("SKILL"));
                case GrowthRatingBonusKind.ExtraTrait:
                    return "ALRIVIK_GrowthLetterRatingTrait".Translate(tier.Named("TIER"), trait.LabelCap.Named("TRAIT"));
                case GrowthRatingBonusKind.RemoveTrait:
                    return "ALRIVIK_GrowthLetterRatingRemoveTrait".Translate(tier.Named("TIER"), trait.LabelCap.Named("TRAIT"));
                default:
                    return TaggedString.Empty;
            }
        }
    }

    public enum GrowthRatingBonusKind
    {
        None,
        SkillXp,
        ExtraPassion,
        ExtraTrait,
        RemoveTrait
    }
}
