/*
 * Assigns each trait def a childhood age stage and draws traits for growing children based on it.
 * A stage comes from the first source that has one: a manual setting keyed by defName, then
 * ChildTraitAgeSetDef entries cached in XmlStages, then a keyword-and-effect score cached in
 * AutoStages, with Forbidden as the last resort. EnsureInitialized fills both caches once, and the
 * settings and trait-picking entry points call it first. Picking builds the candidates for a stage
 * and narrows them by growth tier toward traits with low negative scores. It then draws weighted
 * defs and degrees and keeps only those valid for the pawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public static class TraitAgeClassifier
    {
        /// <summary>
        /// Stages from ChildTraitAgeSetDef data entries. When a trait appears in several entries,
        /// the one loaded last wins. Being listed here also keeps a zero-commonality trait eligible
        /// as a candidate.
        /// </summary>
        private static readonly Dictionary<TraitDef, ChildAgeStage> XmlStages = new Dictionary<TraitDef, ChildAgeStage>();
        /// <summary>
        /// Automatic stage for every trait def seen by the last rebuild. It is filled together with
        /// AutoReasons, which holds the already-translated explanation shown in settings.
        /// </summary>
        private static readonly Dictionary<TraitDef, ChildAgeStage> AutoStages = new Dictionary<TraitDef, ChildAgeStage>();
        private static readonly Dictionary<TraitDef, string> AutoReasons = new Dictionary<TraitDef, string>();
        /// <summary>
        /// Set before loading, so EnsureInitialized fills the caches at most once.
        /// RebuildAutomaticCache can still refresh the automatic part later.
        /// </summary>
        private static bool initialized;

        public static void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            LoadXmlStages();
            RebuildAutomaticCache();
        }

        /// <summary>
        /// Reclassifies every trait def from scratch. Manual settings and XmlStages are neither
        /// read nor changed here, because they override the automatic result only at lookup time in
        /// EffectiveStageFor.
        /// </summary>
        public static void RebuildAutomaticCache()
        {
            AutoStages.Clear();
            AutoReasons.Clear();
            foreach (TraitDef trait in DefDatabase<TraitDef>.AllDefsListForReading)
            {
                ClassificationResult result = ClassifyAutomatically(trait);
                AutoStages[trait] = result.stage;
                AutoReasons[trait] = result.reason;
            }
        }

        /// <summary>
        /// Yields traits for the settings list, ordered by mod package name and then by display
        /// label. Search matches defName or label, and source matches the package name; both are
        /// case-insensitive substring tests after trimming, and a null or blank filter passes
        /// everything. A stageFilter of Automatic means no stage filter; any other value keeps only
        /// traits whose effective stage equals it.
        /// </summary>
        public static IEnumerable<TraitDef> AllTraitsForSettings(string search, string source, ChildAgeStage stageFilter)
        {
            EnsureInitialized();
            string searchLower = (search ?? string.Empty).Trim().ToLowerInvariant();
            string sourceLower = (source ?? string.Empty).Trim().ToLowerInvariant();
            // Traits without a package sort under an empty name, so they come first. The source
            // filter below instead matches them against the translated core label.
            foreach (TraitDef trait in DefDatabase<TraitDef>.AllDefsListForReading
                .OrderBy(t => t.modContentPack?.Name ?? string.Empty)
                .ThenBy(DisplayLabelFor))
            {
                string label = DisplayLabelFor(trait);
                if (!searchLower.NullOrEmpty()
                    && !trait.defName.ToLowerInvariant().Contains(searchLower)
                    && !label.ToLowerInvariant().Contains(searchLower))
                {
                    continue;
                }

                string packageName = trait.modContentPack?.Name ?? TranslationUtility.TranslateSafe("ALRIVIK_SourceCore");
                if (!sourceLower.NullOrEmpty() && !packageName.ToLowerInvariant().Contains(sourceLower))
                {
                    continue;
                }

                if (stageFilter != ChildAgeStage.Automatic)
                {
                    ChildAgeStage effectiveStage = EffectiveStageFor(trait);
                    if (effectiveStage != stageFilter)
                    {
                        continue;
                    }
                }

                yield return trait;
            }
        }

        /// <summary>
        /// Prefers the trait's own label. For traits labelled only per degree, it joins the
        /// distinct degree labels in ascending degree order, so degrees -1 "slow" and 1 "fast"
        /// become a comma list starting with "Slow". With neither, it falls back to defName. Null
        /// gives an empty string.
        /// </summary>
        public static string DisplayLabelFor(TraitDef trait)
        {
            if (trait == null)
            {
                return string.Empty;
            }

            if (!trait.label.NullOrEmpty())
            {
                return trait.LabelCap.Resolve();
            }

            List<string> degreeLabels = trait.degreeDatas?
                .Where(d => !d.label.NullOrEmpty())
                .OrderBy(d => d.degree)
                .Select(d => d.LabelCap)
                .Distinct()
                .ToList();
            if (!degreeLabels.NullOrEmpty())
            {
                return degreeLabels.ToCommaList();
            }

            return trait.defName ?? string.Empty;
        }

        /// <summary>
        /// Resolves the stage in priority order: a non-Automatic manual setting, then an XML entry,
        /// then the cached automatic result, else Forbidden. A def missing from AutoStages
        /// therefore reads as Forbidden until RebuildAutomaticCache runs. Null is Forbidden.
        /// </summary>
        public static ChildAgeStage EffectiveStageFor(TraitDef trait)
        {
            EnsureInitialized();
            if (trait == null)
            {
                return ChildAgeStage.Forbidden;
            }

            ChildAgeStage manualStage = ChildLearningMod.Settings?.ManualStageFor(trait.defName) ?? ChildAgeStage.Automatic;
            if (manualStage != ChildAgeStage.Automatic)
            {
                return manualStage;
            }

            if (XmlStages.TryGetValue(trait, out ChildAgeStage xmlStage))
            {
                return xmlStage;
            }

            if (AutoStages.TryGetValue(trait, out ChildAgeStage autoStage))
            {
                return autoStage;
            }

            return ChildAgeStage.Forbidden;
        }

        /// <summary>
        /// Follows the same priority as EffectiveStageFor, so the explanation matches the stage
        /// shown: manual, then XML, then the cached automatic reason, else unknown.
        /// </summary>
        public static string ReasonFor(TraitDef trait)
        {
            EnsureInitialized();
            if (trait == null)
            {
                return string.Empty;
            }

            if (ChildLearningMod.Settings != null && ChildLearningMod.Settings.ManualStageFor(trait.defName) != ChildAgeStage.Automatic)
            {
                return TranslationUtility.TranslateSafe("ALRIVIK_ReasonManual");
            }

            if (XmlStages.ContainsKey(trait))
            {
                return TranslationUtility.TranslateSafe("ALRIVIK_ReasonXml");
            }

            if (AutoReasons.TryGetValue(trait, out string reason))
            {
                return reason;
            }

            return TranslationUtility.TranslateSafe("ALRIVIK_ReasonUnknown");
        }

        /// <summary>
        /// Makes up to 160 weighted draws from the tier-filtered candidates, each picking a def and
        /// then a degree. It returns the first result whose degree passes the pawn-kind and
        /// backstory rules. It returns null when there are no candidates or every draw fails. Defs
        /// stay in the list between draws, so a heavily weighted def can be drawn again.
        /// </summary>
        public static Trait GenerateTraitFor(Pawn pawn, ChildAgeStage stage, int growthTier = 0)
        {
            EnsureInitialized();
            List<TraitDef> candidates = PreferTraitsForGrowthTier(CandidateDefsFor(pawn, stage), growthTier);
            if (candidates.NullOrEmpty())
            {
                return null;
            }

            for (int attempt = 0; attempt < 160; attempt++)
            {
                TraitDef def = candidates.RandomElementByWeight(t => TraitWeight(t, pawn, growthTier, null));
                int degree = ChooseDegree(def, growthTier);
                Trait trait = new Trait(def, degree);
                if (IsValidTraitForPawn(pawn, trait))
                {
                    return trait;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds up to count offers, each with a distinct def. Each draw removes its def from the
        /// working list, so every def is tried once, with up to 20 degree attempts in
        /// MakeValidTrait. The loop stops when enough options exist, the list is empty, or 240
        /// draws have passed. Removing entries leaves the caches untouched, because
        /// CandidateDefsFor and the tier filter both return fresh lists.
        /// </summary>
        public static List<Trait> TraitOptionsFor(Pawn pawn, ChildAgeStage stage, int growthTier, int count, IEnumerable<SkillDef> tendencySkills = null)
        {
            EnsureInitialized();
            List<Trait> options = new List<Trait>();
            if (pawn?.story?.traits == null || count <= 0)
            {
                return options;
            }

            // Null skills are dropped. A null or empty set gives zero relevance in TraitWeight, so
            // weights are then unboosted.
            HashSet<SkillDef> tendencySet = tendencySkills?.Where(s => s != null).ToHashSet();
            List<TraitDef> candidates = PreferTraitsForGrowthTier(CandidateDefsFor(pawn, stage), growthTier);
            int tries = 0;
            while (options.Count < count && candidates.Count > 0 && tries < 240)
            {
                tries++;
                TraitDef def = candidates.RandomElementByWeight(t => TraitWeight(t, pawn, growthTier, tendencySet));
                candidates.Remove(def);
                Trait trait = MakeValidTrait(pawn, def, growthTier);
                if (trait != null && !options.Any(t => t.def == trait.def))
                {
                    options.Add(trait);
                }
            }

            return options;
        }

        /// <summary>
        /// Checks only def-level validity, not degree rules, so true does not guarantee that
        /// GenerateTraitFor finds a valid degree.
        /// </summary>
        public static bool HasCandidateFor(Pawn pawn, ChildAgeStage stage, int growthTier = 0)
        {
            EnsureInitialized();
            return PreferTraitsForGrowthTier(CandidateDefsFor(pawn, stage), growthTier).Any();
        }

        /// <summary>
        /// Adds degree-specific checks on top of IsValidTraitDefForPawn: the pawn kind's disallowed
        /// trait-with-degree list and both backstories' disallowed traits. Because of these,
        /// callers retry degree choice for the same def.
        /// </summary>
        public static bool IsValidTraitForPawn(Pawn pawn, Trait trait)
        {
            if (trait?.def == null || pawn?.story?.traits == null)
            {
                return false;
            }

            TraitDef def = trait.def;
            if (!IsValidTraitDefForPawn(pawn, def))
            {
                return false;
            }

            if (pawn.kindDef?.disallowedTraitsWithDegree != null
                && pawn.kindDef.disallowedTraitsWithDegree.Any(t => t.Matches(trait)))
            {
                return false;
            }

            if (pawn.story.Childhood != null && pawn.story.Childhood.DisallowsTrait(def, trait.Degree))
            {
                return false;
            }

            if (pawn.story.Adulthood != null && pawn.story.Adulthood.DisallowsTrait(def, trait.Degree))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exposes the per-trait negative score, which is the score of its mildest degree.
        /// </summary>
        public static float NegativeScoreForTrait(TraitDef traitDef)
        {
            return NegativeScoreFor(traitDef);
        }

        /// <summary>
        /// Returns every def whose effective stage equals the requested one and that this pawn
        /// could take at some degree. A new list is built on each call.
        /// </summary>
        private static List<TraitDef> CandidateDefsFor(Pawn pawn, ChildAgeStage stage)
        {
            return DefDatabase<TraitDef>.AllDefsListForReading
                .Where(t => EffectiveStageFor(t) == stage && IsValidTraitDefForPawn(pawn, t))
                .ToList();
        }

        /// <summary>
        /// Def-level rules, in order: nonzero gender commonality unless XML or a manual setting
        /// names the trait; not already held; never a core sexuality trait; no conflict with held
        /// traits; no required work type or tag the pawn has disabled; and no forced passion in a
        /// skill the pawn cannot use.
        /// </summary>
        private static bool IsValidTraitDefForPawn(Pawn pawn, TraitDef traitDef)
        {
            if (traitDef == null || pawn?.story?.traits == null)
            {
                return false;
            }

            // Zero commonality alone excludes a trait, but explicit XML or manual staging keeps it
            // eligible.
            if (traitDef.GetGenderSpecificCommonality(pawn.gender) <= 0f
                && !XmlStages.ContainsKey(traitDef)
                && !ChildLearningMod.Settings.HasManualStage(traitDef.defName))
            {
                return false;
            }

            if (pawn.story.traits.HasTrait(traitDef))
            {
                return false;
            }

            if (traitDef == TraitDefOf.Gay
                || traitDef == TraitDefOf.Bisexual
                || traitDef == TraitDefOf.Asexual)
            {
                return false;
            }

            if (pawn.story.traits.allTraits.Any(t => traitDef.ConflictsWith(t)))
            {
                return false;
            }

            if (traitDef.requiredWorkTypes != null && pawn.OneOfWorkTypesIsDisabled(traitDef.requiredWorkTypes))
            {
                return false;
            }

            if (pawn.WorkTagIsDisabled(traitDef.requiredWorkTags))
            {
                return false;
            }

            // The forced-passion check runs only when the pawn has work settings.
            if (traitDef.forcedPassions != null
                && pawn.workSettings != null
                && traitDef.forcedPassions.Any(s => s.IsDisabled(pawn.story.DisabledWorkTagsBackstoryTraitsAndGenes, pawn.GetDisabledWorkTypes(true))))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Retries degree selection 20 times for one def. Null means none of the tried degrees
        /// passed.
        /// </summary>
        private static Trait MakeValidTrait(Pawn pawn, TraitDef traitDef, int growthTier)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Trait trait = new Trait(traitDef, ChooseDegree(traitDef, growthTier));
                if (IsValidTraitForPawn(pawn, trait))
                {
                    return trait;
                }
            }

            return null;
        }

        /// <summary>
        /// Traits without degrees use degree 0. Otherwise degrees are drawn by DegreeWeight, which
        /// from tier 6 upward shifts the odds toward milder degrees.
        /// </summary>
        private static int ChooseDegree(TraitDef traitDef, int growthTier = 0)
        {
            if (traitDef.degreeDatas.NullOrEmpty())
            {
                return 0;
            }

            return traitDef.degreeDatas.RandomElementByWeight(d => DegreeWeight(traitDef, d, growthTier)).degree;
        }

        /// <summary>
        /// Weight is gender commonality, floored at 0.001 so zero-commonality staged traits stay
        /// drawable, divided by a penalty that grows with tier and negative score. Example:
        /// commonality 1 and negative score 2 give 1 / 3 ≈ 0.33 at tier 4 or 5, 1 / 6 ≈ 0.17 at
        /// tier 6, 1 / 11 ≈ 0.09 at tier 7, and 1 / 21 ≈ 0.05 at tier 8 or above. Below tier 4
        /// there is no penalty.
        /// </summary>
        private static float TraitWeight(TraitDef traitDef, Pawn pawn, int growthTier, HashSet<SkillDef> tendencySkills)
        {
            float commonality = Math.Max(0.001f, traitDef.GetGenderSpecificCommonality(pawn.gender));
            float negative = NegativeScoreFor(traitDef);
            if (growthTier >= 8)
            {
                commonality /= 1f + (negative * 10f);
            }
            else if (growthTier >= 7)
            {
                commonality /= 1f + (negative * 5f);
            }
            else if (growthTier >= 6)
            {
                commonality /= 1f + (negative * 2.5f);
            }
            else if (growthTier >= 4)
            {
                commonality /= 1f + negative;
            }

            float relevance = TraitSkillRelevance(traitDef, tendencySkills);
            // Skill relevance multiplies the result: relevance 1.5 multiplies by 1 + 3 = 4.
            if (relevance > 0f)
            {
                commonality *= 1f + (relevance * 2f);
            }

            return Math.Max(0.001f, commonality);
        }

        /// <summary>
        /// Same scheme per degree, but stronger and only from tier 6. A degree scoring 1 is divided
        /// by 4 at tier 6, by 7 at tier 7 and by 13 at tier 8. Lower tiers keep the raw degree
        /// commonality.
        /// </summary>
        private static float DegreeWeight(TraitDef traitDef, TraitDegreeData data, int growthTier)
        {
            float commonality = Math.Max(0.001f, data.commonality);
            float negative = NegativeScoreFor(traitDef, data);
            if (growthTier >= 8)
            {
                commonality /= 1f + (negative * 12f);
            }
            else if (growthTier >= 7)
            {
                commonality /= 1f + (negative * 6f);
            }
            else if (growthTier >= 6)
            {
                commonality /= 1f + (negative * 3f);
            }

            return Math.Max(0.001f, commonality);
        }

        /// <summary>
        /// From tier 6 up, narrows candidates by the trait's negative score: at most 2 at tier 6,
        /// at most 1 at tier 7, and 0 at tier 8 or above, since scores are never negative. If that
        /// empties the list, tier 8 first retries with the tier-7 limit. Every tier then falls back
        /// to the full list, so this filter never removes every candidate.
        /// </summary>
        private static List<TraitDef> PreferTraitsForGrowthTier(List<TraitDef> candidates, int growthTier)
        {
            if (candidates.NullOrEmpty() || growthTier < 6)
            {
                return candidates;
            }

            float maxNegative = growthTier >= 8 ? 0f : growthTier >= 7 ? 1f : 2f;
            List<TraitDef> filtered = candidates.Where(t => NegativeScoreFor(t) <= maxNegative).ToList();
            if (!filtered.NullOrEmpty())
            {
                return filtered;
            }

            if (growthTier >= 8)
            {
                filtered = candidates.Where(t => NegativeScoreFor(t) <= 1f).ToList();
                if (!filtered.NullOrEmpty())
                {
                    return filtered;
                }
            }

            return candidates;
        }

        /// <summary>
        /// A trait is judged by its mildest degree, so a trait with one harmless degree scores 0
        /// even if another degree scores 4. Traits without degree data score 3, which is above
        /// every tier limit in PreferTraitsForGrowthTier.
        /// </summary>
        private static float NegativeScoreFor(TraitDef traitDef)
        {
            if (traitDef?.degreeDatas == null || traitDef.degreeDatas.Count == 0)
            {
                return 3f;
            }

            return traitDef.degreeDatas.Min(d => NegativeScoreFor(traitDef, d));
        }

        /// <summary>
        /// Adds points for each harmful sign in one degree. Example: a skill gain of -6 and an
        /// aptitude of -4 score min(2, 1.5) + min(2, 2) = 3.5, and a hunger factor of 1.2 adds 1,
        /// giving 4.5. The work tag and work type checks read the trait, not the degree, so they
        /// count alike for every degree.
        /// </summary>
        private static float NegativeScoreFor(TraitDef traitDef, TraitDegreeData data)
        {
            float score = 0f;
            // Keywords are matched against defName, trait label and degree label together,
            // lower-cased to match the lower-case keyword list.
            string word = ((traitDef.defName ?? string.Empty) + " " + (traitDef.label ?? string.Empty) + " " + (data.label ?? string.Empty)).ToLowerInvariant();
            if (ContainsAny(word, "pyromaniac", "depressive", "volatile", "abrasive", "wimp", "sickly", "delicate", "nervous", "ugly", "slow", "lazy", "chemical", "drug", "cannibal"))
            {
                score += 2f;
            }

            if (data.randomMentalState != null || data.forcedMentalState != null || !data.theOnlyAllowedMentalBreaks.NullOrEmpty())
            {
                score += 2f;
            }

            if (!data.disablesNeeds.NullOrEmpty())
            {
                score += data.disablesNeeds.Count;
            }

            if (traitDef.disabledWorkTags != WorkTags.None)
            {
                score += 1f;
            }

            if (!traitDef.disabledWorkTypes.NullOrEmpty())
            {
                score += 1f;
            }

            if (!data.skillGains.NullOrEmpty())
            {
                score += data.skillGains
                    .Where(s => s.amount < 0)
                    .Sum(s => Math.Min(2f, Math.Abs(s.amount) / 4f));
            }

            if (!data.aptitudes.NullOrEmpty())
            {
                score += data.aptitudes
                    .Where(a => a.level < 0)
                    .Sum(a => Math.Min(2f, Math.Abs(a.level) / 2f));
            }

            if (data.hungerRateFactor > 1.1f)
            {
                score += 1f;
            }

            if (data.painFactor > 1.1f || data.painOffset > 0.08f)
            {
                score += 1f;
            }

            if (!data.statOffsets.NullOrEmpty())
            {
                foreach (StatModifier stat in data.statOffsets)
                {
                    score += NegativeStatScore(stat.stat?.defName, stat.value, false);
                }
            }

            if (!data.statFactors.NullOrEmpty())
            {
                foreach (StatModifier stat in data.statFactors)
                {
                    score += NegativeStatScore(stat.stat?.defName, stat.value, true);
                }
            }

            return score;
        }

        /// <summary>
        /// Scores one stat 0 or 1 from case-sensitive name fragments. Stats that hurt when raised,
        /// such as mental break or pain, count when an offset is positive or a factor exceeds 1.05;
        /// a MentalBreakThreshold offset of 0.08 scores 1. Stats in the second list, which hurt
        /// when lowered, count when an offset is negative or a factor is under 0.95. If a name
        /// matches both lists, the first list decides.
        /// </summary>
        private static float NegativeStatScore(string statName, float value, bool factor)
        {
            if (statName.NullOrEmpty())
            {
                return 0f;
            }

            if (statName.Contains("MentalBreak") || statName.Contains("Toxic") || statName.Contains("Pain") || statName.Contains("FoodPoison"))
            {
                return factor ? (value > 1.05f ? 1f : 0f) : (value > 0f ? 1f : 0f);
            }

            if (!(statName.Contains("Speed") || statName.Contains("Work") || statName.Contains("Efficiency")
                || statName.Contains("Accuracy") || statName.Contains("Learning") || statName.Contains("Research")
                || statName.Contains("Immunity") || statName.Contains("Trade") || statName.Contains("Negotiation")
                || statName.Contains("Medical") || statName.Contains("Social") || statName.Contains("Beauty")))
            {
                return 0f;
            }

            return factor ? (value < 0.95f ? 1f : 0f) : (value < 0f ? 1f : 0f);
        }

        /// <summary>
        /// Sums how strongly a trait's positive skill effects hit the tendency skills: gains count
        /// min(2, amount / 4), aptitudes min(2, level / 2), and forced passions 1 each. The
        /// forced-passion count sits inside the degree loop, so it is added once per degree.
        /// </summary>
        private static float TraitSkillRelevance(TraitDef traitDef, HashSet<SkillDef> skills)
        {
            if (traitDef == null || skills.NullOrEmpty())
            {
                return 0f;
            }

            float score = 0f;
            foreach (TraitDegreeData data in traitDef.degreeDatas)
            {
                if (!data.skillGains.NullOrEmpty())
                {
                    score += data.skillGains
                        .Where(s => s.skill != null && s.amount > 0 && skills.Contains(s.skill))
                        .Sum(s => Math.Min(2f, s.amount / 4f));
                }

                if (!data.aptitudes.NullOrEmpty())
                {
                    score += data.aptitudes
                        .Where(a => a.skill != null && a.level > 0 && skills.Contains(a.skill))
                        .Sum(a => Math.Min(2f, a.level / 2f));
                }

                if (!traitDef.forcedPassions.NullOrEmpty())
                {
                    score += traitDef.forcedPassions.Count(skills.Contains);
                }
            }

            return score;
        }

        /// <summary>
        /// Reads every ChildTraitAgeSetDef entry into XmlStages, skipping empty sets, null traits
        /// and Automatic entries, which leave the trait to automatic scoring. A trait listed twice
        /// keeps the stage from the set processed last.
        /// </summary>
        private static void LoadXmlStages()
        {
            XmlStages.Clear();
            foreach (ChildTraitAgeSetDef setDef in DefDatabase<ChildTraitAgeSetDef>.AllDefsListForReading)
            {
                if (setDef.entries.NullOrEmpty())
                {
                    continue;
                }

                foreach (ChildTraitAgeEntry entry in setDef.entries)
                {
                    if (entry?.trait != null && entry.stage != ChildAgeStage.Automatic)
                    {
                        XmlStages[entry.trait] = entry.stage;
                    }
                }
            }
        }

        /// <summary>
        /// Sexuality traits and traits without degrees are Forbidden. Otherwise all degrees feed
        /// one AutoScore, which is checked in order: any high risk gives Age10To12; teen at least
        /// matching work gives Age10To12; then work gives Age7To9, social or mind Age4To6, and
        /// early Age1To3. No signal at all gives Forbidden. Example: one degree with Shooting and
        /// Construction gains scores teen 2 and work 2, and the tie goes to Age10To12.
        /// </summary>
        private static ClassificationResult ClassifyAutomatically(TraitDef trait)
        {
            if (trait == null)
            {
                return new ClassificationResult(ChildAgeStage.Forbidden, TranslationUtility.TranslateSafe("ALRIVIK_ReasonUnknown"));
            }

            if (IsSexualityTrait(trait))
            {
                return new ClassificationResult(ChildAgeStage.Forbidden, TranslationUtility.TranslateSafe("ALRIVIK_ReasonAdultTheme"));
            }

            if (trait.degreeDatas.NullOrEmpty())
            {
                return new ClassificationResult(ChildAgeStage.Forbidden, TranslationUtility.TranslateSafe("ALRIVIK_ReasonUnknown"));
            }

            AutoScore score = new AutoScore();
            foreach (TraitDegreeData degree in trait.degreeDatas)
            {
                ScoreDegree(trait, degree, score);
            }

            if (score.highRisk > 0)
            {
                return new ClassificationResult(ChildAgeStage.Age10To12, score.PrimaryReason());
            }

            if (score.teen >= score.work && score.teen > 0)
            {
                return new ClassificationResult(ChildAgeStage.Age10To12, score.PrimaryReason());
            }

            if (score.work > 0)
            {
                return new ClassificationResult(ChildAgeStage.Age7To9, score.PrimaryReason());
            }

            if (score.socialOrMind > 0)
            {
                return new ClassificationResult(ChildAgeStage.Age4To6, score.PrimaryReason());
            }

            if (score.early > 0)
            {
                return new ClassificationResult(ChildAgeStage.Age1To3, score.PrimaryReason());
            }

            return new ClassificationResult(ChildAgeStage.Forbidden, TranslationUtility.TranslateSafe("ALRIVIK_ReasonUnknown"));
        }

        /// <summary>
        /// Adds one degree's signals to the shared score. Checks that read the trait rather than
        /// the degree, such as work tags and forced passions, repeat for each degree. A trait that
        /// disables violent work adds teen 3 per degree: 2 for violence and 1 for disabled work.
        /// </summary>
        private static void ScoreDegree(TraitDef trait, TraitDegreeData data, AutoScore score)
        {
            // Unlike the negative score, this text includes the degree description, so a keyword
            // anywhere in it marks high risk.
            string word = ((trait.defName ?? string.Empty) + " " + (trait.label ?? string.Empty) + " " + (data.label ?? string.Empty) + " " + (data.description ?? string.Empty)).ToLowerInvariant();
            if (ContainsAny(word, "sexual", "romance", "lover", "drug", "chemical", "cannibal", "blood", "kill", "corpse", "slave", "nude", "naked"))
            {
                score.highRisk += 2;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonAdultTheme"));
            }

            if (data.randomMentalState != null || data.forcedMentalState != null || !data.theOnlyAllowedMentalBreaks.NullOrEmpty())
            {
                score.highRisk += 2;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonMentalState"));
            }

            if (!data.disablesNeeds.NullOrEmpty())
            {
                // Disabling two or more needs weighs 3; disabling one need weighs 1.
                score.highRisk += data.disablesNeeds.Count >= 2 ? 3 : 1;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonNeeds"));
            }

            if ((trait.requiredWorkTags & WorkTags.Violent) != WorkTags.None
                || (trait.disabledWorkTags & WorkTags.Violent) != WorkTags.None)
            {
                score.teen += 2;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonCombat"));
            }

            if (trait.disabledWorkTags != WorkTags.None || !trait.disabledWorkTypes.NullOrEmpty())
            {
                score.teen += 1;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonDisabledWork"));
            }

            ScoreSkills(data.skillGains?.Select(s => s.skill), score);
            ScoreSkills(data.aptitudes?.Select(a => a.skill), score);
            ScoreSkills(trait.forcedPassions, score);

            // Offsets use their absolute value and factors their distance from 1, so a factor of
            // 0.5 has magnitude 0.5. Only the teen branch of ScoreStat reads magnitude.
            if (!data.statOffsets.NullOrEmpty())
            {
                foreach (StatModifier stat in data.statOffsets)
                {
                    ScoreStat(stat.stat?.defName, Math.Abs(stat.value), score);
                }
            }

            if (!data.statFactors.NullOrEmpty())
            {
                foreach (StatModifier stat in data.statFactors)
                {
                    ScoreStat(stat.stat?.defName, Math.Abs(stat.value - 1f), score);
                }
            }

            // Hunger or pain factors more than 0.2 away from 1, or a pain offset beyond 0.15 in
            // either direction, count toward teen.
            if (Math.Abs(data.hungerRateFactor - 1f) > 0.2f
                || Math.Abs(data.painFactor - 1f) > 0.2f
                || Math.Abs(data.painOffset) > 0.15f)
            {
                score.teen += 1;
                score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonBody"));
            }
        }

        /// <summary>
        /// Social and Intellectual count toward social or mind, the listed crafts toward work, and
        /// Shooting and Melee toward teen, each adding 2 per occurrence. Other skills add nothing.
        /// </summary>
        private static void ScoreSkills(IEnumerable<SkillDef> skills, AutoScore score)
        {
            if (skills == null)
            {
                return;
            }

            foreach (SkillDef skill in skills)
            {
                if (skill == null)
                {
                    continue;
                }

                if (skill == SkillDefOf.Social || skill == SkillDefOf.Intellectual)
                {
                    score.socialOrMind += 2;
                    score.AddReason(skill.LabelCap.Resolve() + " " + TranslationUtility.TranslateSafe("ALRIVIK_ReasonSkill"));
                }
                else if (skill == SkillDefOf.Artistic
                    || skill == SkillDefOf.Construction
                    || skill == SkillDefOf.Plants
                    || skill == SkillDefOf.Animals
                    || skill == SkillDefOf.Cooking
                    || skill == SkillDefOf.Medicine
                    || skill == SkillDefOf.Mining
                    || skill == SkillDefOf.Crafting)
                {
                    score.work += 2;
                    score.AddReason(skill.LabelCap.Resolve() + " " + TranslationUtility.TranslateSafe("ALRIVIK_ReasonSkill"));
                }
                else if (skill == SkillDefOf.Shooting || skill == SkillDefOf.Melee)
                {
                    score.teen += 2;
                    score.AddReason(TranslationUtility.TranslateSafe("ALRIVIK_ReasonCombat"));
                }
            }
        }

        /// <summary>
        /// The first matching group wins, so order decides overlaps: GlobalLearningFactor hits
        /// Learning and counts as early before the Global work check. Combat-like stats count 2
        /// above magnitude 0.4, otherwise 1. Unmatched names add nothing and record no reason.
        /// </summary>
        private static void ScoreStat(string statName, float magnitude, AutoScore score)
        {
            if (statName.NullOrEmpty())
            {
                return;
            }

            if (statName.Contains("MoveSpeed") || statName.Contains("RestRate") || statName.Contains("Learning"))
            {
                score.early++;
                score.AddReason(statName);
                return;
            }

            if (statName.Contains("Beauty") || statName.Contains("MentalBreak") || statName.Contains("Certainty") || statName.Contains("Social"))
            {
                score.socialOrMind++;
                score.AddReason(statName);
                return;
            }

            if (statName.Contains("Work") || statName.Contains("Construct") || statName.Contains("Cook") || statName.Contains("Study") || statName.Contains("Research") || statName.Contains("Global"))
            {
                score.work++;
                score.AddReason(statName);
                return;
            }

            if (statName.Contains("Damage") || statName.Contains("Melee") || statName.Contains("Shooting") || statName.Contains("Pain") || statName.Contains("Psychic"))
            {
                score.teen += magnitude > 0.4f ? 2 : 1;
                score.AddReason(statName);
            }
        }

        private readonly struct ClassificationResult
        {
            public readonly ChildAgeStage stage;
            public readonly string reason;

            public ClassificationResult(ChildAgeStage stage, string reason)
            {
                this.stage = stage;
                this.reason = reason;
            }
        }

        /// <summary>
        /// Running totals for one trait across all its degrees, plus a de-duplicated list of
        /// reasons in insertion order.
        /// </summary>
        private class AutoScore
        {
            public int early;
            public int socialOrMind;
            public int work;
            public int teen;
            public int highRisk;
            private readonly List<string> reasons = new List<string>();

            public void AddReason(string reason)
            {
                if (!reason.NullOrEmpty() && !reasons.Contains(reason))
                {
                    reasons.Add(reason);
                }
            }

            /// <summary>
            /// Shows at most the first two distinct reasons recorded, which follow degree order and
            /// then check order in ScoreDegree.
            /// </summary>
            public string PrimaryReason()
            {
                return reasons.NullOrEmpty()
                    ? TranslationUtility.TranslateSafe("ALRIVIK_ReasonUnknown")
                    : reasons.Take(2).ToCommaList();
            }
        }

        /// <summary>
        /// Catches the three core orientation traits and any trait carrying the SexualOrientation
        /// exclusion tag.
        /// </summary>
        private static bool IsSexualityTrait(TraitDef trait)
        {
            return trait == TraitDefOf.Gay
                || trait == TraitDefOf.Bisexual
                || trait == TraitDefOf.Asexual
                || (trait.exclusionTags != null && trait.exclusionTags.Contains("SexualOrientation"));
        }

        /// <summary>
        /// Ordinal, case-sensitive substring test. Callers lower-case the text first, and their
        /// keywords are already lower-case.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                if (text.Contains(needles[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
