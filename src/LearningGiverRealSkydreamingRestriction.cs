/*
 * Shuts off skydreaming as a learning activity: it never raises a learning desire, never reports
 * that it can be done and never hands out a job.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(LearningGiver), "get_CanGiveDesire")]
	public static class LearningGiver_CanGiveDesire_Patch
	{
		public static void Postfix(LearningGiver __instance, ref bool __result)
		{
			if (__instance is LearningGiver_Skydreaming)
			{
				__result = false;
			}
		}
	}

	[HarmonyPatch(typeof(LearningGiver_Skydreaming), "CanDo")]
	public static class LearningGiverSkydreaming_CanDo_Patch
	{
		/// <summary>
		/// Returning false skips the original method, so the forced false result holds for every
		/// pawn.
		/// </summary>
		public static bool Prefix(ref bool __result)
		{
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(LearningGiver_Skydreaming), "TryGiveJob")]
	public static class LearningGiverSkydreaming_TryGiveJob_Patch
	{
		public static bool Prefix(ref Job __result)
		{
			__result = null;
			return false;
		}
	}
}
