/*
 * Turns game events into learning and personality effects. At the end of each learning tick the
 * current learning job is recorded. Each learning-need interval gives tracked children under seven
 * extra growth points and records role-model influence. A successful inspiration adds growth
 * points. A successful mental break pushes a personality shift whose strength depends on the
 * break's intensity.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(LearningUtility), nameof(LearningUtility.LearningTickCheckEnd))]
	public static class LearningUtility_LearningTickCheckEnd_Patch
	{
		public static void Postfix(Pawn pawn, int delta)
		{
			LearningTrackerUtility.RecordCurrentLearningJob(pawn, delta);
		}
	}

	[HarmonyPatch(typeof(Need_Learning), "NeedInterval")]
	public static class NeedLearning_NeedInterval_Patch
	{
		public static void Postfix(Need_Learning __instance, Pawn ___pawn)
		{
			Pawn pawn = ___pawn;
			// No bonus is given while the need is suspended or the child cannot gain points; for
			// example, 6 points per day times 0.0025 divided by 3 gives 0.005 per interval.
			if (ChildLearningGameComponent.ShouldTrack(pawn) && pawn.ageTracker.AgeBiologicalYears < 7 && pawn.ageTracker.canGainGrowthPoints && !__instance.Suspended)
			{
				pawn.ageTracker.growthPoints += pawn.ageTracker.GrowthPointsPerDay * 0.0025f / 3f;
			}
			// This call runs whether or not the tracking and age check above passed.
			LearningTrackerUtility.RecordRoleModelInfluence(pawn, 150);
		}
	}

	[HarmonyPatch(typeof(InspirationHandler), "TryStartInspiration")]
	public static class InspirationHandler_TryStartInspiration_Patch
	{
		public static void Postfix(InspirationHandler __instance, bool __result)
		{
			if (__result)
			{
				GrowthSettlementUtility.AddGrowthPointsFromInspiration(__instance.pawn, PersonalityShockUtility.InspirationGrowthPoints);
			}
		}
	}

	[HarmonyPatch(typeof(MentalBreaker), "TryDoMentalBreak")]
	public static class MentalBreaker_TryDoMentalBreak_Patch
	{
		public static void Postfix(MentalBreaker __instance, MentalBreakDef breakDef, bool __result)
		{
			if (!__result || breakDef == null)
			{
				return;
			}

			Pawn pawn = PawnField?.GetValue(__instance) as Pawn;
			// An extreme break pushes twice as hard (0.01) as a break of any other intensity
			// (0.005).
			float pressure = breakDef.intensity == MentalBreakIntensity.Extreme ? 0.01f : PersonalityShockUtility.MentalBreakChance;
			PersonalityShockUtility.TryPersonalityShift(pawn, "ALRIVIK_ShockReasonMentalBreak".TranslateSafe(), pressure);
		}

		private static readonly FieldInfo PawnField = AccessTools.Field(typeof(MentalBreaker), "pawn");
	}
}
