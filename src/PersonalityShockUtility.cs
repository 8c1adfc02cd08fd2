/*
 * Decides when a shock should randomly replace one of a tracked child's traits, and carries out
 * the swap. TryPersonalityShift rolls the given chance and generates a trait for the child's
 * current age stage. It removes one randomly chosen replaceable trait if there is one, adds the
 * new trait, and messages the player about colony children. IsMajorIllness and
 * IsMeaningfulMissingPart classify hediffs for callers. TryMajorIllnessPersonalityShiftOnce rolls
 * only when the game component's MarkMajorIllnessChecked returns true for that hediff.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public static class PersonalityShockUtility
    {
        /// <summary>
        /// Per-event probabilities; 0.005 is a one-in-200 roll.
        /// </summary>
        public const float MentalBreakChance = 0.005f;
        public const float MajorIllnessChance = 0.003f;
        public const float MissingPartChance = 0.01f;
        public const float InspirationGrowthPoints = 10f;

        /// <summary>
        /// Returns true only when a new trait was gained; reason is shown in the player message.
        /// </summary>
        public static bool TryPersonalityShift(Pawn pawn, string reason, float chance)
        {
            if (!ChildLearningGameComponent.ShouldTrack(pawn) ||
                pawn.story?.traits == null || chance <= 0f)
            {
                return false;
            }

            // No shifts happen outside active play or while the pawn is still being generated.
            if (Current.ProgramState != ProgramState.Playing ||
                PawnGenerator.IsBeingGenerated(pawn))
            {
                return false;
            }

            if (!Rand.Chance(chance))
            {
                return false;
            }

            ChildAgeStage stage = GrowthSettlementUtility.StageForCurrentAge(pawn);
            Trait newTrait = TraitAgeClassifier.GenerateTraitFor(pawn, stage, 0);
            if (newTrait == null)
            {
                return false;
            }

            // If no trait qualifies, the new trait is simply added and the trait count grows by
            // one.
            Trait oldTrait = ReplaceableTraits(pawn, newTrait).RandomElementWithFallback(null);
            if (oldTrait != null)
            {
                pawn.story.traits.RemoveTrait(oldTrait, true);
            }

            pawn.story.traits.GainTrait(newTrait, false);
            TraitUtility.ApplySkillGainFromTrait(pawn, newTrait);

            // Only player-faction children trigger a message, and only when notifications about
            // them are allowed.
            if (pawn.Faction == Faction.OfPlayer && PawnUtility.ShouldSendNotificationAbout(pawn))
            {
                // When nothing was removed, the message uses a translated placeholder in place of
                // the old trait's label.
                string oldTraitLabel = oldTrait?.LabelCap ?? TranslationUtility.TranslateSafe("ALRIVIK_PersonalityShiftNoOldTrait");
                Messages.Message(
                    "ALRIVIK_PersonalityShiftMessage".Translate(pawn.Named("PAWN"),
                        reason.Named("REASON"), oldTraitLabel.Named("OLDTRAIT"), newTrait.LabelCap.Named("NEWTRAIT")).Resolve(),
                    pawn,
                    MessageTypeDefOf.NeutralEvent);
            }

            return true;
        }

        /// <summary>
        /// Injuries, missing parts, addictions, added parts and non-bad hediffs are excluded first.
        /// The rest count if life-threatening, or if naturally immunizable at severity 0.6 or more.
        /// They also count at 60% of lethal severity (lethalSeverity 0.5 gives 0.3), or if visible
        /// and tendable at severity 0.7 or more.
        /// </summary>
        public static bool IsMajorIllness(Hediff hediff)
        {
            if (hediff?.def == null || hediff is Hediff_Injury || hediff is Hediff_MissingPart ||
                hediff is Hediff_Addiction || hediff is Hediff_AddedPart || !hediff.def.isBad)
            {
                return false;
            }

            if (hediff.IsCurrentlyLifeThreatening)
            {
                return true;
            }

            if (hediff.def.PossibleToDevelopImmunityNaturally() && hediff.Severity >= 0.6f)
            {
                return true;
            }

            if (hediff.def.lethalSeverity > 0f && hediff.Severity >= hediff.def.lethalSeverity * 0.6f)
            {
                return true;
            }

            return hediff.Visible && hediff.def.tendable && hediff.Severity >= 0.7f;
        }

        public static void TryMajorIllnessPersonalityShiftOnce(Pawn pawn, Hediff hediff)
        {
            if (!ChildLearningGameComponent.ShouldTrack(pawn) || !IsMajorIllness(hediff))
            {
                return;
            }

            if (ChildLearningGameComponent.Current?.MarkMajorIllnessChecked(hediff) ?? false)
            {
                TryPersonalityShift(pawn, TranslationUtility.TranslateSafe("ALRIVIK_ShockReasonMajorIllness"), MajorIllnessChance);
            }
        }

        /// <summary>
        /// A missing part counts if it is the body's core part, covers at least 8% of the body with
        /// its children, or carries a core-limb, sight, hearing or talking tag.
        /// </summary>
        public static bool IsMeaningfulMissingPart(Hediff hediff)
        {
            if (!(hediff is Hediff_MissingPart missing) || missing.Part == null)
            {
                return false;
            }

            BodyPartRecord part = missing.Part;
            if (part == missing.pawn?.RaceProps?.body?.corePart ||
                part.coverageAbsWithChildren >= 0.08f)
            {
                return true;
            }

            List<BodyPartTagDef> tags = part.def.tags;
            return tags != null &&
                (tags.Contains(BodyPartTagDefOf.ManipulationLimbCore) ||
                 tags.Contains(BodyPartTagDefOf.MovingLimbCore) ||
                 tags.Contains(BodyPartTagDefOf.SightSource) ||
                 tags.Contains(BodyPartTagDefOf.HearingSource) ||
                 tags.Contains(BodyPartTagDefOf.TalkingSource));
        }

        /// <summary>
        /// Keeps traits that are not from genes, not forced by the scenario, not the incoming def
        /// and not sexual orientation. Among those, a trait that conflicts with the incoming one is
        /// kept only if it can be suppressed.
        /// </summary>
        private static List<Trait> ReplaceableTraits(Pawn pawn, Trait incoming)
        {
            if (pawn?.story?.traits?.allTraits == null)
            {
                return new List<Trait>();
            }

            return pawn.story.traits.allTraits
                .Where(t => t?.def != null && t.sourceGene == null && !t.ScenForced &&
                    t.def != incoming.def && !IsProtectedTrait(t.def))
                .Where(t => !incoming.def.ConflictsWith(t.def) || t.def.canBeSuppressed)
                .ToList();
        }

        /// <summary>
        /// A null def counts as protected, so it can never be chosen for removal.
        /// </summary>
        private static bool IsProtectedTrait(TraitDef trait)
        {
            if (trait == null)
            {
                return true;
            }

            return trait == TraitDefOf.Gay || trait == TraitDefOf.Bisexual || trait == TraitDefOf.Asexual ||
                (trait.exclusionTags != null && trait.exclusionTags.Contains("SexualOrientation"));
        }
    }
}
