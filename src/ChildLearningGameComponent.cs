/*
 * Keeps per-child learning records and the set of illness hediffs already handled, and saves both
 * with the game. The saved lists are the source of truth. A dictionary keyed by pawn id and a hash
 * set serve as lookups, rebuilt from the lists after load or whenever their counts drift apart.
 * Learning enters through AddLearning, which filters pawns with ShouldTrack and creates records on
 * demand through RecordFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public class ChildLearningGameComponent : GameComponent
    {
        private List<LearningRecord> records = new List<LearningRecord>();
        /// <summary>
        /// Lookup over records by thingIDNumber. It is not saved, and EnsureCache rebuilds it when
        /// its size differs from the list's.
        /// </summary>
        private Dictionary<int, LearningRecord> recordsByPawnId = new Dictionary<int, LearningRecord>();
        private List<int> checkedMajorIllnessHediffIds = new List<int>();
        /// <summary>
        /// Mirror of checkedMajorIllnessHediffIds for constant-time checks. The list is what gets
        /// saved.
        /// </summary>
        private HashSet<int> checkedMajorIllnessHediffIdSet = new HashSet<int>();

        public ChildLearningGameComponent(Game game)
        {
        }

        /// <summary>
        /// Null when no game is running or the game has no such component.
        /// </summary>
        public static ChildLearningGameComponent Current => Verse.Current.Game?.GetComponent<ChildLearningGameComponent>();

        /// <summary>
        /// With create false, a lookup never adds anything and returns null for an unknown pawn.
        /// Otherwise a new record is stored in both the list and the dictionary.
        /// </summary>
        public LearningRecord RecordFor(Pawn pawn, bool create = true)
        {
            if (pawn == null)
                return null;

            EnsureCache();
            if (recordsByPawnId.TryGetValue(pawn.thingIDNumber, out LearningRecord record))
                return record;

            if (!create)
                return null;

            record = new LearningRecord(pawn);
            records.Add(record);
            recordsByPawnId[pawn.thingIDNumber] = record;
            return record;
        }

        public void AddLearning(Pawn pawn, SkillDef skill, float value)
        {
            if (!ShouldTrack(pawn))
                return;

            RecordFor(pawn, true)?.Add(skill, value);
        }

        public void AddLearning(Pawn pawn, IEnumerable<SkillDef> skills, float value)
        {
            if (!ShouldTrack(pawn) || skills == null)
                return;

            // Duplicates and nulls are dropped before splitting, so the value is shared evenly.
            // 100 over Plants and Animals gives 50 each, and an empty list adds nothing.
            List<SkillDef> validSkills = skills.Where(s => s != null).Distinct().ToList();
            if (validSkills.Count == 0)
                return;

            float amount = value / validSkills.Count;
            foreach (SkillDef skill in validSkills)
                AddLearning(pawn, skill, amount);
        }

        /// <summary>
        /// Tracks pawns only while Biotech is active, and only humanlike pawns aged 1 through 12
        /// biological years that have a skills tracker.
        /// </summary>
        public static bool ShouldTrack(Pawn pawn)
        {
            return ModsConfig.BiotechActive
                && pawn?.RaceProps?.Humanlike == true
                && pawn.ageTracker != null
                && pawn.ageTracker.AgeBiologicalYears >= 1
                && pawn.ageTracker.AgeBiologicalYears < 13
                && pawn.skills != null;
        }

        /// <summary>
        /// Returns true only the first time a given hediff load id is seen, recording it in both
        /// the list and the set. Null hediffs and negative ids return false.
        /// </summary>
        public bool MarkMajorIllnessChecked(Hediff hediff)
        {
            if (hediff == null || hediff.loadID < 0)
                return false;

            EnsureMajorIllnessCache();
            if (checkedMajorIllnessHediffIdSet.Contains(hediff.loadID))
                return false;

            checkedMajorIllnessHediffIdSet.Add(hediff.loadID);
            checkedMajorIllnessHediffIds.Add(hediff.loadID);
            return true;
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref records, "records", LookMode.Deep);
            Scribe_Collections.Look(ref checkedMajorIllnessHediffIds, "checkedMajorIllnessHediffIds", LookMode.Value);
            // After loading, replaces missing lists, drops null records and records with pawn id
            // 0, then rebuilds both lookups.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (records == null)
                    records = new List<LearningRecord>();
                records.RemoveAll(r => r == null || r.pawnId == 0);
                RebuildCache();
                if (checkedMajorIllnessHediffIds == null)
                    checkedMajorIllnessHediffIds = new List<int>();
                RebuildMajorIllnessCache();
            }
        }

        private void EnsureCache()
        {
            if (records == null)
                records = new List<LearningRecord>();

            if (recordsByPawnId == null || recordsByPawnId.Count != records.Count)
                RebuildCache();
        }

        private void RebuildCache()
        {
            recordsByPawnId = new Dictionary<int, LearningRecord>();
            if (records == null)
                return;

            foreach (LearningRecord record in records)
            {
                if (record != null)
                    recordsByPawnId[record.pawnId] = record;
            }
        }

        private void EnsureMajorIllnessCache()
        {
            if (checkedMajorIllnessHediffIds == null)
                checkedMajorIllnessHediffIds = new List<int>();

            if (checkedMajorIllnessHediffIdSet == null || checkedMajorIllnessHediffIdSet.Count != checkedMajorIllnessHediffIds.Count)
                RebuildMajorIllnessCache();
        }

        private void RebuildMajorIllnessCache()
        {
            checkedMajorIllnessHediffIdSet = new HashSet<int>();
            if (checkedMajorIllnessHediffIds == null)
                return;

            // Negative ids are purged from the saved list as well, which keeps it in line with
            // MarkMajorIllnessChecked, since that method never stores them.
            checkedMajorIllnessHediffIds.RemoveAll(id => id < 0);
            foreach (int id in checkedMajorIllnessHediffIds)
                checkedMajorIllnessHediffIdSet.Add(id);
        }
    }
}
