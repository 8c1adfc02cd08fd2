/*
 * Stores manual per-trait age-stage overrides as two parallel lists. The def name at index i pairs
 * with the stage at the same index in the other list. Lookups fall back to Automatic whenever a
 * name is absent or the lists are out of step. Setting Automatic deletes the pair instead of
 * storing it, so only real overrides are kept. ExposeData saves both lists and, after loading,
 * trims or pads the stage list so the index pairing holds again.
 */
using System.Collections.Generic;
using Verse;

namespace ChildhoodLearningGrowth
{
    public class ChildLearningSettings : ModSettings
    {
        /// <summary>
        /// Parallel to manualTraitStages, so both lists must be grown and shrunk together to keep
        /// each name beside its stage.
        /// </summary>
        public List<string> manualTraitDefNames = new List<string>();
        public List<ChildAgeStage> manualTraitStages = new List<ChildAgeStage>();

        /// <summary>
        /// Returns Automatic for an unknown name and for a name whose index has no stage, e.g. a
        /// name at index 3 when only 3 stages exist.
        /// </summary>
        public ChildAgeStage ManualStageFor(string defName)
        {
            if (manualTraitDefNames == null) return ChildAgeStage.Automatic;
            var index = manualTraitDefNames.IndexOf(defName);
            if (index < 0 || manualTraitStages == null || index >= manualTraitStages.Count) return ChildAgeStage.Automatic;
            return manualTraitStages[index];
        }

        public bool HasManualStage(string defName) => manualTraitDefNames != null && manualTraitDefNames.Contains(defName);

        public void SetManualStage(string defName, ChildAgeStage stage)
        {
            if (manualTraitDefNames == null) manualTraitDefNames = new List<string>();
            // Recreates null lists and pads stages with Automatic, so an index found in the name
            // list is valid in the stage list below.
            if (manualTraitStages == null) manualTraitStages = new List<ChildAgeStage>();
            while (manualTraitStages.Count < manualTraitDefNames.Count) manualTraitStages.Add(ChildAgeStage.Automatic);

            var index = manualTraitDefNames.IndexOf(defName);
            // Automatic is the fallback, so choosing it removes the pair; if the name had no
            // override, nothing changes.
            if (stage == ChildAgeStage.Automatic)
            {
                if (index >= 0)
                {
                    manualTraitDefNames.RemoveAt(index);
                    manualTraitStages.RemoveAt(index);
                }
                return;
            }

            // A new name is appended to both lists at the same index, and an existing name only
            // gets its stage replaced, so names stay unique.
            if (index < 0)
            {
                manualTraitDefNames.Add(defName);
                manualTraitStages.Add(stage);
            }
            else
            {
                manualTraitStages[index] = stage;
            }
        }

        /// <summary>
        /// Clearing both lists returns every trait to Automatic.
        /// </summary>
        public void ResetManualStages()
        {
            manualTraitDefNames?.Clear();
            manualTraitStages?.Clear();
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref manualTraitDefNames, "manualTraitDefNames", LookMode.Value);
            Scribe_Collections.Look(ref manualTraitStages, "manualTraitStages", LookMode.Value);

            // Loaded lists may be null or differ in length, e.g. 4 names and 2 stages gives the
            // third and fourth names Automatic; surplus stages are dropped from the end.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (manualTraitDefNames == null) manualTraitDefNames = new List<string>();
                if (manualTraitStages == null) manualTraitStages = new List<ChildAgeStage>();
                while (manualTraitStages.Count < manualTraitDefNames.Count) manualTraitStages.Add(ChildAgeStage.Automatic);
                while (manualTraitStages.Count > manualTraitDefNames.Count) manualTraitStages.RemoveAt(manualTraitStages.Count - 1);
            }
        }
    }
}
