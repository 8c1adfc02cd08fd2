/*
 * On growth birthdays, the game's child growth moment is replaced by the mod's own settlement,
 * which reads the private pawn field by reflection; other ages run the original method unchanged.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(Pawn_AgeTracker), "TryChildGrowthMoment")]
	public static class PawnAgeTracker_TryChildGrowthMoment_Patch
	{
		private static readonly FieldInfo PawnField = AccessTools.Field(typeof(Pawn_AgeTracker), "pawn");

		public static bool Prefix(Pawn_AgeTracker __instance, int birthdayAge, out int newPassionOptions, out int newTraitOptions, out int passionGainsCount)
		{
			// The out parameters stand in for the original method's results, so they are set to
			// zero before any return; a skipped original then reports no passion, trait or
			// passion-gain choices.
			newPassionOptions = 0;
			newTraitOptions = 0;
			passionGainsCount = 0;

			Pawn pawn = PawnField?.GetValue(__instance) as Pawn;
			if (ModsConfig.BiotechActive && ChildAgeStageUtility.IsGrowthBirthday(birthdayAge) && pawn != null)
			{
				GrowthSettlementUtility.TrySettleGrowthMoment(pawn, birthdayAge, true);
				return false;
			}

			return true;
		}
	}
}
