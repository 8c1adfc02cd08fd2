/*
 * Replaces the growth-tier gizmo of each tracked child with a learning-profile panel. The panel
 * draws two rows: the growth tier with a points bar, and a label built from the child's two
 * highest recorded skills. Its tooltip adds the next settlement age and each skill's share of all
 * recorded learning. Data comes from the game component's record for the child, which may be
 * missing.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace ChildhoodLearningGrowth
{
	[HarmonyPatch(typeof(Pawn), nameof(Pawn.GetGizmos))]
	public static class Pawn_GetGizmos_Patch
	{
		/// <summary>
		/// Gizmos are swapped one for one as they stream past, so the rest keep their order and
		/// untracked pawns keep the stock growth gizmo.
		/// </summary>
		public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
		{
			foreach (Gizmo gizmo in __result)
			{
				if (gizmo is Gizmo_GrowthTier && ChildLearningGameComponent.ShouldTrack(__instance))
				{
					yield return new LearningProfileGizmo(__instance);
					continue;
				}
				yield return gizmo;
			}
		}
	}

	public class LearningProfileGizmo : Gizmo
	{
		private const float Width = 300f;
		private const float Padding = 8f;
		private const float RowGap = 5f;

		private readonly Pawn child;
		private static readonly Texture2D EmptyBarTex = SolidColorMaterials.NewSolidColorTexture(GenUI.FillableBar_Empty);
		private static readonly Texture2D FillTex = SolidColorMaterials.NewSolidColorTexture(new Color(0.24f, 0.50f, 0.66f));

		public LearningProfileGizmo(Pawn child)
		{
			this.child = child;
			Order = -99.9f;
		}

		public override float GetWidth(float maxWidth)
		{
			return Mathf.Min(Width, maxWidth);
		}

		public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
		{
			// The panel is always 75 tall; only its width follows the space available.
			var rect = new Rect(topLeft.x, topLeft.y, GetWidth(maxWidth), 75f);
			Widgets.DrawWindowBackground(rect);

			LearningRecord record = ChildLearningGameComponent.Current?.RecordFor(child, false);
			// Holds the two skills with the highest values; a missing record gives an empty list,
			// which the summary row shows as no profile.
			var top = record?.SkillValues().OrderByDescending(p => p.Value).Take(2).ToList() ?? new List<KeyValuePair<SkillDef, float>>();
			var oldFont = Text.Font;
			var oldAnchor = Text.Anchor;
			// Text settings are global, so they are saved here and restored in the finally block
			// even if drawing throws.
			var oldWordWrap = Text.WordWrap;
			Text.Font = GameFont.Small;
			Text.WordWrap = false;
			try
			{
				Rect inner = rect.ContractedBy(Padding);
				float rowHeight = Mathf.Min(24f, Text.LineHeight + 2f);
				// Leftover height is split into three equal gaps. With 8 padding the inner height
				// is 59, so two rows 24 tall leave (59 - 48) / 3 ≈ 3.67; the second row then uses
				// at least the 5-unit RowGap.
				float rowGap = Mathf.Max(0f, (inner.height - rowHeight * 2f) / 3f);
				var growthRow = new Rect(inner.x, inner.y + rowGap, inner.width, rowHeight);
				var profileRow = new Rect(inner.x, growthRow.yMax + Mathf.Max(RowGap, rowGap), inner.width, rowHeight);
				DrawGrowthRow(growthRow);
				DrawLearningSummaryRow(profileRow, top, record);
			}
			finally
			{
				Text.Font = oldFont;
				Text.Anchor = oldAnchor;
				Text.WordWrap = oldWordWrap;
			}

			if (Mouse.IsOver(rect))
			{
				Widgets.DrawHighlight(rect);
				TooltipHandler.TipRegion(rect, TooltipFor(record));
			}

			return new GizmoResult(GizmoState.Clear);
		}

		private void DrawGrowthRow(Rect rect)
		{
			Rect labelRect = rect;
			// The label takes 116 units or 44% of the row, whichever is smaller, and the bar fills
			// what is left after a 6-unit gap.
			labelRect.width = Mathf.Min(116f, rect.width * 0.44f);
			string label = "StatsReport_GrowthTier".Translate() + ": " + child.ageTracker.GrowthTier;
			Text.Anchor = TextAnchor.MiddleLeft;
			Widgets.Label(labelRect, labelRect.ClampTextWithEllipsis(label));

			Rect barRect = rect;
			barRect.xMin = labelRect.xMax + 6f;
			barRect.yMin += 2f;
			barRect.yMax -= 2f;
			Widgets.FillableBar(barRect, child.ageTracker.PercentToNextGrowthTier, FillTex, EmptyBarTex, true);
			string pointsLabel;
			if (child.ageTracker.AtMaxGrowthTier)
			{
				// At the top tier the text shows the last tier's requirement on both sides instead
				// of the current points.
				float maxPoints = GrowthUtility.GrowthTiers[GrowthUtility.GrowthTiers.Length - 1].pointsRequirement;
				pointsLabel = maxPoints + " / " + maxPoints;
			}
			else
			{
				string current = Mathf.FloorToInt(child.ageTracker.growthPoints).ToString();
				// Below the top tier, the divisor is the requirement of the tier after the current
				// one.
				float nextRequirement = GrowthUtility.GrowthTiers[child.ageTracker.GrowthTier + 1].pointsRequirement;
				pointsLabel = current + " / " + nextRequirement;
			}
			Text.Anchor = TextAnchor.MiddleCenter;
			Widgets.Label(barRect, GenText.Truncate(pointsLabel, barRect.width));
			Text.Anchor = TextAnchor.UpperLeft;
		}

		private static void DrawLearningSummaryRow(Rect rect, List<KeyValuePair<SkillDef, float>> top, LearningRecord record)
		{
			Rect labelRect = rect;
			labelRect.width = Mathf.Min(136f, rect.width * 0.50f);
			Text.Anchor = TextAnchor.MiddleLeft;
			Widgets.Label(labelRect, labelRect.ClampTextWithEllipsis("ALRIVIK_LearningProfile".TranslateSafe()));

			Rect valueRect = rect;
			valueRect.xMin = labelRect.xMax + 6f;
			// The fallback text is used when there is no record or no skill with a positive value.
			string label = top.Count == 0 || record == null
				? "ALRIVIK_NoLearningProfile".TranslateSafe()
				: LearningTendencyLabel(top);
			Widgets.Label(valueRect, valueRect.ClampTextWithEllipsis(label));
			Text.Anchor = TextAnchor.UpperLeft;
		}

		private static string LearningTendencyLabel(List<KeyValuePair<SkillDef, float>> top)
		{
			if (top.NullOrEmpty())
			{
				return "ALRIVIK_NoLearningProfile".TranslateSafe();
			}

			string primary = top[0].Key.LabelCap.Resolve();
			// One skill uses the tendency text; two skills use the type text with primary and
			// secondary names.
			if (top.Count == 1)
			{
				return "ALRIVIK_LearningTendency".Translate(primary.Named("SKILL")).Resolve();
			}

			string secondary = top[1].Key.LabelCap.Resolve();
			return "ALRIVIK_LearningType".Translate(primary.Named("PRIMARY"), secondary.Named("SECONDARY")).Resolve();
		}

		private string TooltipFor(LearningRecord record)
		{
			TaggedString tip = "ALRIVIK_LearningProfileTooltipTitle".Translate(child.Named("PAWN")).Colorize(ColoredText.TipSectionTitleColor);
			tip += "\n" + "StatsReport_GrowthTier".Translate() + ": " + child.ageTracker.GrowthTier;
			tip += "\n" + "ALRIVIK_LearningProfileTooltipDesc".TranslateSafe();
			int nextAge = NextGrowthAge();
			if (nextAge > 0)
			{
				tip += "\n\n" + "ALRIVIK_NextSettlementAge".Translate(nextAge.Named("AGE"));
			}
			if (record == null || !record.SkillValues().Any())
			{
				return tip.Resolve();
			}

			// The divisor is at least 1, so there is no division by zero; for example, values 30
			// and 10 show as 75% and 25%.
			float total = Mathf.Max(1f, record.Total);
			tip += "\n\n" + record.SkillValues()
				.OrderByDescending(p => p.Value)
				.Select(p => p.Key.LabelCap.Resolve() + ": " + (p.Value / total).ToStringPercent("F0"))
				.ToLineList("  - ");
			return tip.Resolve();
		}

		private int NextGrowthAge()
		{
			int age = child.ageTracker.AgeBiologicalYears;
			// Returns the first fixed age above the current biological age, for example 10 for an
			// 8-year-old; from 13 on it returns 0, which the tooltip leaves out.
			foreach (int candidate in new[] { 4, 7, 10, 13 })
			{
				if (candidate > age)
				{
					return candidate;
				}
			}
			return 0;
		}
	}
}
