/*
 * For newly generated humanlike children aged 4 to 12, earlier growth birthdays are settled at
 * once. Growth-moment letters that offer no passions, traits or passion gains are dropped.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(PawnGenerator), nameof(PawnGenerator.GeneratePawn), new System.Type[] { typeof(PawnGenerationRequest) })]
	public static class PawnGenerator_GeneratePawn_Patch
	{
		public static void Postfix(Pawn __result)
		{
			if (__result == null || __result.RaceProps?.Humanlike != true || __result.ageTracker == null || __result.story?.traits == null)
			{
				return;
			}

			int age = __result.ageTracker.AgeBiologicalYears;
			if (age < 4 || age >= 13)
			{
				return;
			}

			// Walks each age from 4 up to the current age, so a generated 8-year-old is settled
			// for every growth birthday in that range; false is passed here, unlike the birthday
			// patch.
			for (int settledAge = 4; settledAge <= age; settledAge++)
			{
				if (ChildAgeStageUtility.IsGrowthBirthday(settledAge))
				{
					GrowthSettlementUtility.TrySettleGrowthMoment(__result, settledAge, false);
				}
			}
		}
	}

	[HarmonyPatch(typeof(LetterStack), nameof(LetterStack.ReceiveLetter), new System.Type[] { typeof(Letter), typeof(string), typeof(int), typeof(bool) })]
	public static class LetterStack_ReceiveLetter_Patch
	{
		private static readonly FieldInfo PassionChoiceCountField = AccessTools.Field(typeof(ChoiceLetter_GrowthMoment), "passionChoiceCount");

		public static bool Prefix(Letter let)
		{
			if (let is ChoiceLetter_GrowthMoment choiceLetter && choiceLetter.pawn != null)
			{
				// The private passion count is read by reflection; if the field is not found, the
				// count is taken as 0.
				int passionChoiceCount = (int?)PassionChoiceCountField?.GetValue(choiceLetter) ?? 0;
				if (passionChoiceCount == 0 && choiceLetter.traitChoiceCount == 0 && choiceLetter.passionGainsCount == 0)
				{
					// The letter is never shown, so growth-point gain is switched back on here
					// before it is dropped.
					choiceLetter.pawn.ageTracker.canGainGrowthPoints = true;
					return false;
				}
			}

			return true;
		}
	}
}
