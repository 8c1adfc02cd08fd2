/*
 * Holds one pawn's learning record and saves and loads it with the game's scribe system. Skills
 * and their accumulated values are kept in two parallel lists that share an index, and settled
 * ages are kept beside them. Adding to a skill already present merges into its entry; readers skip
 * null skills and values that are not positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace ChildhoodLearningGrowth
{
	public class LearningRecord : IExposable
	{
		public int pawnId;
		public List<RimWorld.SkillDef> skills = new List<RimWorld.SkillDef>();
		public List<float> values = new List<float>();
		public List<int> settledAges = new List<int>();

		public LearningRecord() { }

		public LearningRecord(Pawn pawn)
		{
			pawnId = pawn.thingIDNumber;
		}

		/// <summary>
		/// Sums every value, including zero entries that SkillValues leaves out.
		/// </summary>
		public float Total => values?.Sum() ?? 0f;

		public void Add(RimWorld.SkillDef skill, float value)
		{
			// Null skills and amounts of zero or less are ignored, so stored values can only grow.
			if (skill == null || value <= 0f)
			{
				return;
			}

			skills ??= new List<RimWorld.SkillDef>();
			values ??= new List<float>();
			int index = skills.IndexOf(skill);
			if (index < 0)
			{
				skills.Add(skill);
				values.Add(value);
				return;
			}

			// For example, Add(x, 2) followed by Add(x, 3) leaves a single entry for x with value
			// 5.
			values[index] += value;
		}

		public float ValueFor(RimWorld.SkillDef skill)
		{
			if (skill == null || skills == null || values == null)
			{
				return 0f;
			}

			int index = skills.IndexOf(skill);
			return index >= 0 && index < values.Count ? values[index] : 0f;
		}

		public IEnumerable<KeyValuePair<RimWorld.SkillDef, float>> SkillValues()
		{
			if (skills == null || values == null)
			{
				yield break;
			}

			for (int i = 0; i < skills.Count && i < values.Count; i++)
			{
				if (skills[i] != null && values[i] > 0f)
				{
					yield return new KeyValuePair<RimWorld.SkillDef, float>(skills[i], values[i]);
				}
			}
		}

		public bool HasSettledAge(int age)
		{
			return settledAges != null && settledAges.Contains(age);
		}

		public void MarkSettled(int age)
		{
			settledAges ??= new List<int>();
			// Duplicates are ignored, so each age is stored at most once.
			if (!settledAges.Contains(age))
			{
				settledAges.Add(age);
			}
		}

		public void ExposeData()
		{
			Scribe_Values.Look(ref pawnId, "pawnId");
			Scribe_Collections.Look(ref skills, "skills", LookMode.Def);
			Scribe_Collections.Look(ref values, "values", LookMode.Value);
			Scribe_Collections.Look(ref settledAges, "settledAges", LookMode.Value);

			if (Scribe.mode == LoadSaveMode.PostLoadInit)
			{
				skills ??= new List<RimWorld.SkillDef>();
				values ??= new List<float>();
				settledAges ??= new List<int>();
				// After loading, values is padded with zeros or trimmed until its length matches
				// skills, so the two lists stay paired by index.
				while (values.Count < skills.Count)
				{
					values.Add(0f);
				}
				while (values.Count > skills.Count)
				{
					values.RemoveAt(values.Count - 1);
				}
			}
		}
	}
}
