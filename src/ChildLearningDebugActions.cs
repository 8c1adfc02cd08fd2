/*
 * Adds developer menu actions for testing child learning. They act on the first selected pawn the
 * learning component would track, and can add learning, settle growth birthdays, push growth
 * points, force a personality shift, inspect or wipe a child's record, and rescan trait
 * classification. Each pawn action first resolves the child through SelectedChild and shows a
 * rejection message when no pawn qualifies. Learning goes through
 * ChildLearningGameComponent.AddLearning, while settling and rating changes call
 * GrowthSettlementUtility. Most actions end with a translated message tied to the child and a dust
 * puff on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LudeonTK;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public static class ChildLearningDebugActions
    {
        private const string Category = "Childhood Learning & Growth";
        /// <summary>
        /// Total learning that each debug action adds. When several skills are given, AddLearning
        /// splits it evenly, so the nature action gives 50 to Plants and 50 to Animals.
        /// </summary>
        private const float DebugLearningAmount = 100f;

        /// <summary>
        /// These attributes make each action require Biotech and appear in the debug menu only
        /// while playing on a map.
        /// </summary>
        [DebugAction(Category, "Add nature learning to selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void AddNatureLearningToSelected()
        {
            AddLearningToSelected(new[] { SkillDefOf.Plants, SkillDefOf.Animals }, "ALRIVIK_DebugAddedLearning");
        }

        [DebugAction(Category, "Add radio learning to selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void AddRadioLearningToSelected()
        {
            AddLearningToSelected(new[] { SkillDefOf.Social, SkillDefOf.Intellectual }, "ALRIVIK_DebugAddedLearning");
        }

        [DebugAction(Category, "Add drawing learning to selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void AddDrawingLearningToSelected()
        {
            AddLearningToSelected(new[] { SkillDefOf.Construction, SkillDefOf.Crafting }, "ALRIVIK_DebugAddedLearning");
        }

        [DebugAction(Category, "Add learning by skill...", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void AddLearningBySkill()
        {
            // Builds one menu option per skill def, sorted by defName. Unlike the paired actions,
            // each option passes a single skill, so the chosen skill receives the full 100.
            List<DebugMenuOption> options = DefDatabase<SkillDef>.AllDefsListForReading
                .OrderBy(s => s.defName)
                .Select(skill => new DebugMenuOption(skill.defName, DebugMenuOptionMode.Action, () =>
                {
                    AddLearningToSelected(new[] { skill }, "ALRIVIK_DebugAddedLearning");
                }))
                .ToList();
            Find.WindowStack.Add(new Dialog_DebugOptionListLister(options, TranslationUtility.TranslateSafe("ALRIVIK_DebugSkillListTitle")));
        }

        [DebugAction(Category, "Settle next growth for selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void SettleNextGrowthForSelected()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // NextSettlementAge returns 0 when the child has reached no growth age or has already
            // settled every reached one, as for a three-year-old.
            int age = NextSettlementAge(child);
            if (age == 0)
            {
                Message(TranslationUtility.TranslateSafe("ALRIVIK_DebugNoGrowthAge"), MessageTypeDefOf.RejectInput);
                return;
            }

            // The settle result decides both the message text and its type: success reports the
            // child and the age, and failure shows a caution.
            bool success = GrowthSettlementUtility.TrySettleGrowthMoment(child, age, true);
            Message(success ? "ALRIVIK_DebugSettled".Translate(child.Named("PAWN"), age.Named("AGE")).Resolve() : TranslationUtility.TranslateSafe("ALRIVIK_DebugSettleSkipped"),
                success ? MessageTypeDefOf.TaskCompletion : MessageTypeDefOf.CautionInput,
                child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        [DebugAction(Category, "Max growth rating for selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void MaxGrowthRatingForSelected()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // Sets growth points, rather than adding to them, to the requirement of the last entry
            // in GrowthUtility.GrowthTiers.
            child.ageTracker.growthPoints = GrowthUtility.GrowthTiers[GrowthUtility.GrowthTiers.Length - 1].pointsRequirement;
            Message("ALRIVIK_DebugMaxGrowthRating".Translate(child.Named("PAWN")).Resolve(), MessageTypeDefOf.TaskCompletion, child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        [DebugAction(Category, "Add inspiration growth rating to selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void AddInspirationGrowthRatingForSelected()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // Hands 10 to the inspiration growth routine. No message is shown here, only the dust
            // puff.
            GrowthSettlementUtility.AddGrowthPointsFromInspiration(child, PersonalityShockUtility.InspirationGrowthPoints);
            DebugActionsUtility.DustPuffFrom(child);
        }

        [DebugAction(Category, "Force personality shift for selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void ForcePersonalityShiftForSelected()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            bool success = PersonalityShockUtility.TryPersonalityShift(child, TranslationUtility.TranslateSafe("ALRIVIK_ShockReasonDebug"), 1f);
            Message(success ? "ALRIVIK_DebugPersonalityShift".Translate(child.Named("PAWN")).Resolve() : TranslationUtility.TranslateSafe("ALRIVIK_DebugPersonalityShiftFailed"),
                success ? MessageTypeDefOf.TaskCompletion : MessageTypeDefOf.CautionInput,
                child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        [DebugAction(Category, "Settle all due growth for selected child", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void SettleAllDueGrowthForSelected()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            int count = 0;
            // Walks the growth ages in ascending order and tries only those the child has already
            // reached, counting each successful settlement. An eight-year-old tries 4 and 7, and
            // the count decides whether a completion or a caution message appears.
            foreach (int age in new[] { 4, 7, 10, 13 })
            {
                if (age <= child.ageTracker.AgeBiologicalYears && GrowthSettlementUtility.TrySettleGrowthMoment(child, age))
                    count++;
            }

            Message("ALRIVIK_DebugSettledCount".Translate(child.Named("PAWN"), count.Named("COUNT")).Resolve(),
                count > 0 ? MessageTypeDefOf.TaskCompletion : MessageTypeDefOf.CautionInput,
                child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        [DebugAction(Category, "Log selected child learning record", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void LogSelectedRecord()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // Passes create false so that logging never adds a record for a child that has none.
            LearningRecord record = ChildLearningGameComponent.Current?.RecordFor(child, false);
            if (record == null)
            {
                Log.Message($"[ALRIVIK.ChildLearningGrowth] {child.LabelShort}: no learning record.");
                Message(TranslationUtility.TranslateSafe("ALRIVIK_DebugLogged"), MessageTypeDefOf.TaskCompletion);
                return;
            }

            // Lists skills from the highest value down, each as defName=value with one decimal,
            // e.g. Plants=50.0.
            string skills = record.SkillValues()
                .OrderByDescending(p => p.Value)
                .Select(p => $"{p.Key.defName}={p.Value:F1}")
                .ToCommaList(false);
            // A null settled list is treated as an empty one.
            string ages = (record.settledAges ?? new List<int>())
                .Select(age => age.ToString())
                .ToCommaList(false);
            Log.Message($"[ALRIVIK.ChildLearningGrowth] {child.LabelShort} total={record.Total:F1} settled=[{ages}] skills=[{skills}]");
            Message(TranslationUtility.TranslateSafe("ALRIVIK_DebugLogged"), MessageTypeDefOf.TaskCompletion);
        }

        [DebugAction(Category, "Clear selected child learning record", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.PlayingOnMap)]
        private static void ClearSelectedRecord()
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // Empties the record's lists in place instead of removing the record, so the child
            // keeps its entry in the component. A child without a record still gets the cleared
            // message.
            LearningRecord record = ChildLearningGameComponent.Current?.RecordFor(child, false);
            if (record != null)
            {
                record.skills?.Clear();
                record.values?.Clear();
                record.settledAges?.Clear();
            }

            Message("ALRIVIK_DebugCleared".Translate(child.Named("PAWN")).Resolve(), MessageTypeDefOf.TaskCompletion, child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        /// <summary>
        /// Unlike the other actions, this one needs no map or selected pawn, only a running game.
        /// </summary>
        [DebugAction(Category, "Rescan trait age classifier", requiresBiotech: true, actionType = DebugActionType.Action, allowedGameStates = AllowedGameStates.Playing)]
        private static void RescanTraitClassifier()
        {
            TraitAgeClassifier.RebuildAutomaticCache();
            Message(TranslationUtility.TranslateSafe("ALRIVIK_DebugRescanned"), MessageTypeDefOf.TaskCompletion);
        }

        private static void AddLearningToSelected(IEnumerable<SkillDef> skills, string messageKey)
        {
            Pawn child = SelectedChild();
            if (child == null)
            {
                RejectNoTarget();
                return;
            }

            // When ChildLearningGameComponent.Current is null, the ?. call adds no learning.
            ChildLearningGameComponent.Current?.AddLearning(child, skills, DebugLearningAmount);
            // The message names every non-null skill given, joined with "and" before the last
            // item.
            string skillNames = skills.Where(s => s != null).Select(s => s.LabelCap.Resolve()).ToCommaList(true);
            Message(messageKey.Translate(child.Named("PAWN"), skillNames.Named("SKILLS")).Resolve(), MessageTypeDefOf.TaskCompletion, child);
            DebugActionsUtility.DustPuffFrom(child);
        }

        private static Pawn SelectedChild()
        {
            // Returns the first selected pawn that ShouldTrack accepts, meaning a humanlike child
            // aged 1 to 12 with skills while Biotech is active. Other selected pawns are ignored,
            // and null means no selected pawn qualified.
            return Find.Selector?.SelectedPawns.FirstOrDefault(ChildLearningGameComponent.ShouldTrack);
        }

        private static int NextSettlementAge(Pawn pawn)
        {
            // Looks up the record with create set to true, so calling this for a child without a
            // record adds an empty one to the component.
            LearningRecord record = ChildLearningGameComponent.Current?.RecordFor(pawn, true);
            int[] ages = { 4, 7, 10, 13 };
            for (int i = 0; i < ages.Length; i++)
            {
                // A missing record counts as nothing settled, because the comparison with true
                // fails for null. A child aged 8 with age 4 already settled gets 7.
                if (ages[i] <= pawn.ageTracker.AgeBiologicalYears && record?.HasSettledAge(ages[i]) != true)
                    return ages[i];
            }

            return 0;
        }

        private static void RejectNoTarget()
        {
            Message(TranslationUtility.TranslateSafe("ALRIVIK_DebugNoTarget"), MessageTypeDefOf.RejectInput);
        }

        /// <summary>
        /// With a pawn, the message targets that pawn so clicking it jumps to the child. The false
        /// argument keeps the message out of the message history.
        /// </summary>
        private static void Message(string text, MessageTypeDef def, Pawn pawn = null)
        {
            if (pawn != null)
                Messages.Message(text, pawn, def, false);
            else
                Messages.Message(text, def, false);
        }
    }
}
