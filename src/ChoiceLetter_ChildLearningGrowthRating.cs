/*
 * Birthday choice letter that lets a child pawn take one growth reward: skill experience, an added
 * passion, an added trait or a trait removal. Configure stores the pawn, age, stage, tier, points
 * and positive skill tendencies, all saved with the letter. Each time options are labelled,
 * checked or applied, these values go back to GrowthSettlementUtility. Skill XP applies at once,
 * while the other three open a sub-node of concrete picks that has a way back to the root. Any
 * finished choice sets choiceMade, which hides the letter, reduces it to Close and makes later
 * apply calls return early.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public class ChoiceLetter_ChildLearningGrowthRating : ChoiceLetter
    {
        public Pawn pawn;
        public int birthdayAge;
        public int growthTier;
        public float growthPoints;
        public ChildAgeStage stage;
        /// <summary>
        /// Set only by FinishChoice, and checked by every apply method so a second reward cannot be
        /// granted from a dialog still open.
        /// </summary>
        public bool choiceMade;
        /// <summary>
        /// Parallel to tendencyValues: index i pairs a skill with its tendency value.
        /// </summary>
        public List<SkillDef> tendencySkills = new List<SkillDef>();
        public List<float> tendencyValues = new List<float>();

        /// <summary>
        /// The letter cannot be thrown away unanswered with a right click.
        /// </summary>
        public override bool CanDismissWithRightClick => false;

        public override bool CanShowInLetterStack
        {
            get
            {
                // Hidden once the reward is settled or the pawn is gone, because every option acts
                // on the pawn.
                if (choiceMade || pawn.DestroyedOrNull()) return false;
                return base.CanShowInLetterStack;
            }
        }

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                // A reopened letter that is settled or has lost its pawn offers only Close, so
                // nothing more can be applied.
                if (choiceMade || pawn.DestroyedOrNull())
                {
                    yield return Option_Close;
                    yield break;
                }

                // All four kinds are always listed; MakeChoice disables the unavailable ones with
                // a reason rather than leaving them out.
                yield return MakeChoice(GrowthSettlementUtility.GrowthRatingBonusKind.SkillXp);
                yield return MakeChoice(GrowthSettlementUtility.GrowthRatingBonusKind.ExtraPassion);
                yield return MakeChoice(GrowthSettlementUtility.GrowthRatingBonusKind.ExtraTrait);
                yield return MakeChoice(GrowthSettlementUtility.GrowthRatingBonusKind.RemoveTrait);
                // The jump option depends on lookTargets, which Configure sets to the pawn.
                if (lookTargets.IsValid()) yield return Option_JumpToLocationAndPostpone;
                yield return Option_Postpone;
            }
        }

        /// <summary>
        /// Must run before the letter is shown, since label, title, text and look target are all
        /// set here.
        /// </summary>
        public void Configure(Pawn pawn, int birthdayAge, ChildAgeStage stage, int growthTier, float growthPoints, LearningRecord record)
        {
            this.pawn = pawn;
            this.birthdayAge = birthdayAge;
            this.stage = stage;
            this.growthTier = growthTier;
            this.growthPoints = growthPoints;
            Label = "ALRIVIK_GrowthChoiceLabel".Translate(pawn.Named("PAWN"));
            title = Label.Resolve();
            Text = "ALRIVIK_GrowthChoiceText".Translate(pawn.Named("PAWN"), birthdayAge.Named("AGE"), growthTier.Named("TIER"));
            lookTargets = pawn;

            // Fresh lists mean a repeated Configure replaces earlier tendencies instead of
            // appending. Pairs with a null skill or a value of zero or less are skipped, e.g.
            // Shooting 2.5 and Cooking 0 stores only Shooting.
            tendencySkills = new List<SkillDef>();
            tendencyValues = new List<float>();
            foreach (var pair in record.SkillValues())
            {
                if (pair.Key == null || pair.Value <= 0f) continue;
                tendencySkills.Add(pair.Key);
                tendencyValues.Add(pair.Value);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_Values.Look(ref birthdayAge, "birthdayAge");
            Scribe_Values.Look(ref growthTier, "growthTier");
            Scribe_Values.Look(ref growthPoints, "growthPoints");
            // A save lacking the stage loads it as Forbidden.
            Scribe_Values.Look(ref stage, "stage", ChildAgeStage.Forbidden);
            Scribe_Values.Look(ref choiceMade, "choiceMade");
            Scribe_Collections.Look(ref tendencySkills, "tendencySkills", LookMode.Def);
            Scribe_Collections.Look(ref tendencyValues, "tendencyValues", LookMode.Value);
            // Realigns the parallel lists after loading: missing values become 0f, which
            // Tendencies then skips, and extra values are dropped from the end.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (tendencySkills == null) tendencySkills = new List<SkillDef>();
                if (tendencyValues == null) tendencyValues = new List<float>();
                while (tendencyValues.Count < tendencySkills.Count) tendencyValues.Add(0f);
                while (tendencyValues.Count > tendencySkills.Count) tendencyValues.RemoveAt(tendencyValues.Count - 1);
            }
        }

        /// <summary>
        /// Passion, trait and removal options link to a sub-node built only when clicked, so its
        /// picks reflect the pawn's state at that moment. Skill XP applies directly and closes the
        /// dialog.
        /// </summary>
        private DiaOption MakeChoice(GrowthSettlementUtility.GrowthRatingBonusKind kind)
        {
            var option = new DiaOption(ChoiceLabel(kind));
            if (kind == GrowthSettlementUtility.GrowthRatingBonusKind.ExtraPassion)
            {
                option.linkLateBind = PassionChoiceNode;
            }
            else if (kind == GrowthSettlementUtility.GrowthRatingBonusKind.ExtraTrait)
            {
                option.linkLateBind = TraitChoiceNode;
            }
            else if (kind == GrowthSettlementUtility.GrowthRatingBonusKind.RemoveTrait)
            {
                option.linkLateBind = RemoveTraitChoiceNode;
            }
            else
            {
                option.action = () => Apply(kind);
                option.resolveTree = true;
            }
            // The availability check runs after linking, so a disabled option keeps its link or
            // action but shows the returned reason.
            if (!GrowthSettlementUtility.IsGrowthRatingChoiceAvailable(pawn, Tendencies(), stage, growthTier, growthPoints, kind, out var disabledReason))
                option.Disable(disabledReason);
            return option;
        }

        /// <summary>
        /// Counts in the labels come from the same option calls that the sub-nodes make when
        /// opened; an unhandled kind gets an empty label.
        /// </summary>
        private string ChoiceLabel(GrowthSettlementUtility.GrowthRatingBonusKind kind)
        {
            switch (kind)
            {
                case GrowthSettlementUtility.GrowthRatingBonusKind.SkillXp:
                    var skills = GrowthSettlementUtility.SkillXpPreview(pawn, Tendencies());
                    return "ALRIVIK_GrowthChoiceXp".Translate(GrowthSettlementUtility.EstimatedSkillXp(growthPoints).Named("XP"), SkillList(skills).Named("SKILLS")).Resolve();
                case GrowthSettlementUtility.GrowthRatingBonusKind.ExtraPassion:
                    var passionOptions = GrowthSettlementUtility.ExtraPassionOptions(pawn, Tendencies(), growthTier);
                    return "ALRIVIK_GrowthChoicePassion".Translate(passionOptions.Count.Named("COUNT")).Resolve();
                case GrowthSettlementUtility.GrowthRatingBonusKind.ExtraTrait:
                    var traitOptions = GrowthSettlementUtility.ExtraTraitOptions(pawn, Tendencies(), stage, growthTier);
                    return "ALRIVIK_GrowthChoiceTrait".Translate(traitOptions.Count.Named("COUNT")).Resolve();
                case GrowthSettlementUtility.GrowthRatingBonusKind.RemoveTrait:
                    var removableTraits = GrowthSettlementUtility.RemovableTraitOptions(pawn, growthTier);
                    return "ALRIVIK_GrowthChoiceRemoveTrait".Translate(removableTraits.Count.Named("COUNT")).Resolve();
                default:
                    return string.Empty;
            }
        }

        private void Apply(GrowthSettlementUtility.GrowthRatingBonusKind kind)
        {
            // Guards against a second apply once a choice is settled.
            if (choiceMade) return;
            var result = GrowthSettlementUtility.ApplyGrowthRatingChoice(pawn, Tendencies(), stage, growthTier, growthPoints, kind);
            FinishChoice(result);
        }

        private DiaNode PassionChoiceNode()
        {
            var node = new DiaNode("ALRIVIK_GrowthChoicePassionText".Translate(pawn.Named("PAWN")));
            foreach (var skill in GrowthSettlementUtility.ExtraPassionOptions(pawn, Tendencies(), growthTier))
            {
                var localSkill = skill;
                var option = new DiaOption(localSkill.LabelCap.Resolve());
                // Each option's action captures its own skill, so clicking applies the passion
                // shown on that option.
                option.action = () => ApplyPassion(localSkill);
                option.resolveTree = true;
                node.options.Add(option);
            }
            // Go back calls RootNode, which rebuilds the top-level choices and their disabled
            // states from current data.
            node.options.Add(new DiaOption("GoBack".Translate()) { linkLateBind = RootNode });
            return node;
        }

        private DiaNode TraitChoiceNode()
        {
            var node = new DiaNode("ALRIVIK_GrowthChoiceTraitText".Translate(pawn.Named("PAWN")));
            foreach (var trait in GrowthSettlementUtility.ExtraTraitOptions(pawn, Tendencies(), stage, growthTier))
            {
                var localTrait = trait;
                var option = new DiaOption(localTrait.LabelCap);
                option.action = () => ApplyTrait(localTrait);
                option.resolveTree = true;
                node.options.Add(option);
            }
            node.options.Add(new DiaOption("GoBack".Translate()) { linkLateBind = RootNode });
            return node;
        }

        private DiaNode RemoveTraitChoiceNode()
        {
            var node = new DiaNode("ALRIVIK_GrowthChoiceRemoveTraitText".Translate(pawn.Named("PAWN")));
            foreach (var trait in GrowthSettlementUtility.RemovableTraitOptions(pawn, growthTier))
            {
                var localTrait = trait;
                var option = new DiaOption(localTrait.LabelCap);
                option.action = () => ApplyRemoveTrait(localTrait);
                option.resolveTree = true;
                node.options.Add(option);
            }
            node.options.Add(new DiaOption("GoBack".Translate()) { linkLateBind = RootNode });
            return node;
        }

        private DiaNode RootNode()
        {
            // Uses the letter text and the live Choices, so returning from a sub-node shows the
            // same options as the letter itself.
            var node = new DiaNode(Text);
            node.options.AddRange(Choices);
            return node;
        }

        private void ApplyPassion(SkillDef skill)
        {
            if (choiceMade) return;
            var result = GrowthSettlementUtility.ApplyExtraPassionChoice(pawn, skill, growthTier);
            FinishChoice(result);
        }

        private void ApplyTrait(Trait trait)
        {
            if (choiceMade) return;
            var result = GrowthSettlementUtility.ApplyExtraTraitChoice(pawn, trait, growthTier);
            FinishChoice(result);
        }

        private void ApplyRemoveTrait(Trait trait)
        {
            if (choiceMade) return;
            var result = GrowthSettlementUtility.ApplyRemoveTraitChoice(pawn, trait, growthTier);
            FinishChoice(result);
        }

        /// <summary>
        /// Rebuilds the pairs from the saved lists. Iteration stops at the shorter list and skips
        /// null skills and non-positive values, e.g. skills A, B, C with values 1 and 0 yields only
        /// A with 1.
        /// </summary>
        private IEnumerable<KeyValuePair<SkillDef, float>> Tendencies()
        {
            if (tendencySkills == null || tendencyValues == null) yield break;
            for (var i = 0; i < tendencySkills.Count && i < tendencyValues.Count; i++)
            {
                if (tendencySkills[i] == null || tendencyValues[i] <= 0f) continue;
                yield return new KeyValuePair<SkillDef, float>(tendencySkills[i], tendencyValues[i]);
            }
        }

        private static string SkillList(List<SkillDef> skills)
        {
            // An empty or null preview shows the translated unknown text instead of an empty list.
            if (skills.NullOrEmpty()) return TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceUnknown");
            return skills.Select(s => s.LabelCap.Resolve()).ToCommaList(true);
        }

        /// <summary>
        /// choiceMade is set before the letter is removed, so the visibility and option checks
        /// already treat it as settled. A bonus that was not applied still uses up the choice and
        /// posts a caution message instead of the success text.
        /// </summary>
        private void FinishChoice(GrowthSettlementUtility.GrowthRatingBonus bonus)
        {
            choiceMade = true;
            Find.LetterStack.RemoveLetter(this);
            if (bonus.Applied)
            {
                Messages.Message(bonus.LetterText().Resolve(), pawn, MessageTypeDefOf.TaskCompletion, false);
            }
            else
            {
                Messages.Message(TranslationUtility.TranslateSafe("ALRIVIK_GrowthChoiceFailed"), pawn, MessageTypeDefOf.CautionInput, false);
            }
        }
    }
}
