/*
 * Watches health changes for personality shocks, reading the tracker's private pawn field by
 * reflection. When a hediff is added to a tracked pawn, a meaningful missing part causes a
 * personality shift. Both added and changed hediffs are then passed to
 * TryMajorIllnessPersonalityShiftOnce.
 */
using HarmonyLib;
using Verse;

namespace ChildhoodLearningGrowth
{
	/// <summary>
	/// The explicit parameter types pick the four-argument AddHediff overload for patching.
	/// </summary>
	[HarmonyPatch(typeof(Pawn_HealthTracker), "AddHediff", new System.Type[] { typeof(Hediff), typeof(BodyPartRecord), typeof(DamageInfo?), typeof(DamageWorker.DamageResult) })]
	public static class PawnHealthTracker_AddHediff_Patch
	{
		public static void Postfix(Pawn_HealthTracker __instance, Hediff hediff)
		{
			if (hediff == null)
			{
				return;
			}

			Pawn pawn = PawnField?.GetValue(__instance) as Pawn;
			if (!ChildLearningGameComponent.ShouldTrack(pawn))
			{
				return;
			}

			if (PersonalityShockUtility.IsMeaningfulMissingPart(hediff))
			{
				PersonalityShockUtility.TryPersonalityShift(pawn, "ALRIVIK_ShockReasonMissingPart".TranslateSafe(), PersonalityShockUtility.MissingPartChance);
			}

			PersonalityShockUtility.TryMajorIllnessPersonalityShiftOnce(pawn, hediff);
		}

		private static readonly System.Reflection.FieldInfo PawnField = AccessTools.Field(typeof(Pawn_HealthTracker), "pawn");
	}

	[HarmonyPatch(typeof(Pawn_HealthTracker), "Notify_HediffChanged")]
	public static class PawnHealthTracker_NotifyHediffChanged_Patch
	{
		public static void Postfix(Pawn_HealthTracker __instance, Hediff hediff)
		{
			if (hediff == null)
			{
				return;
			}

			// Unlike the add patch, this one makes no ShouldTrack check; the pawn, possibly null,
			// goes straight to the illness check.
			PersonalityShockUtility.TryMajorIllnessPersonalityShiftOnce(PawnField?.GetValue(__instance) as Pawn, hediff);
		}

		private static readonly System.Reflection.FieldInfo PawnField = AccessTools.Field(typeof(Pawn_HealthTracker), "pawn");
	}
}
