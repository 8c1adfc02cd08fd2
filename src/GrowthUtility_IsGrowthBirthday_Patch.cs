/*
 * With Biotech active, the game's growth-birthday check also returns true for any age that
 * ChildAgeStageUtility marks as a growth birthday.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(GrowthUtility), nameof(GrowthUtility.IsGrowthBirthday))]
	public static class GrowthUtility_IsGrowthBirthday_Patch
	{
		public static void Postfix(int age, ref bool __result)
		{
			if (ModsConfig.BiotechActive && ChildAgeStageUtility.IsGrowthBirthday(age))
			{
				__result = true;
			}
		}
	}
}
