/*
 * Turns a tracked child's current activity, or a nearby skilled adult, into learning amounts for
 * specific skills and passes them to ChildLearningGameComponent.Current.AddLearning.
 * RecordCurrentLearningJob dispatches on the job def name to one Record* helper per activity. Each
 * helper picks its skills from a fixed pair, the book being read, the teacher's lesson, or the
 * watched adult's job, then calls a Record overload. Those overloads scale the tick delta by the
 * pawn's learning rate factor. RecordRoleModelInfluence instead applies a flat 0.2 scale. No state
 * is kept here; all accumulation happens in the game component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace ChildhoodLearningGrowth
{
    public static class LearningTrackerUtility
    {
        /// <summary>
        /// Multiplier on every activity learning value; at 1.0 the value is just delta times the
        /// learning rate factor.
        /// </summary>
        private const float ActivityScale = 1.0f;
        /// <summary>
        /// Role-model learning is delta times 0.2 and ignores the learning rate factor, so a delta
        /// of 250 always adds 50.
        /// </summary>
        private const float RoleModelScale = 0.2f;
        /// <summary>
        /// A colonist needs a skill at this level or higher to act as a role model for it.
        /// </summary>
        private const int RoleModelMinSkill = 12;
        /// <summary>
        /// Horizontal radius in cells within which a colonist can act as a role model.
        /// </summary>
        private const float RoleModelRadius = 8f;

        /// <summary>
        /// Job def names not matched below fall through and record nothing, as do untracked pawns
        /// and pawns with no job.
        /// </summary>
        public static void RecordCurrentLearningJob(Pawn pawn, int delta)
        {
            if (!ChildLearningGameComponent.ShouldTrack(pawn))
            {
                return;
            }

            if (pawn.CurJobDef == null)
            {
                return;
            }

            switch (pawn.CurJobDef.defName)
            {
                case "NatureRunning":
                    RecordNatureRunning(pawn, delta);
                    break;
                case "Radiotalking":
                    RecordRadiotalking(pawn, delta);
                    break;
                case "Floordrawing":
                    RecordFloordrawing(pawn, delta);
                    break;
                case "Reading":
                    RecordReading(pawn, delta);
                    break;
                case "Lessontaking":
                    RecordLessontaking(pawn, delta);
                    break;
                case "Workwatching":
                {
                    // The watched adult is the job's A target; a missing job or target yields
                    // null, and RecordWorkwatching then returns without recording.
                    Pawn adult = pawn.CurJob?.GetTarget(TargetIndex.A).Pawn;
                    RecordWorkwatching(pawn, adult, delta);
                    break;
                }
            }
        }

        public static void RecordNatureRunning(Pawn pawn, int delta)
        {
            Record(pawn, new[] { SkillDefOf.Plants, SkillDefOf.Animals }, delta);
        }

        public static void RecordRadiotalking(Pawn pawn, int delta)
        {
            Record(pawn, new[] { SkillDefOf.Social, SkillDefOf.Intellectual }, delta);
        }

        public static void RecordFloordrawing(Pawn pawn, int delta)
        {
            Record(pawn, new[] { SkillDefOf.Construction, SkillDefOf.Crafting }, delta);
        }

        /// <summary>
        /// Uses the skills from the book's skill-experience outcome; with no book, or a book
        /// granting none, Intellectual is credited instead.
        /// </summary>
        public static void RecordReading(Pawn pawn, int delta)
        {
            Book book = null;
            // The driver is a JobDriver_Reading only while reading is the current job; otherwise
            // book stays null and SkillsFromBook returns an empty list.
            if (pawn?.jobs?.curDriver is JobDriver_Reading driver)
            {
                book = driver.Book;
            }

            List<SkillDef> skills = SkillsFromBook(book);
            if (!skills.NullOrEmpty())
            {
                Record(pawn, skills, delta);
            }
            else
            {
                Record(pawn, SkillDefOf.Intellectual, delta);
            }
        }

        /// <summary>
        /// The skill comes from the teacher (target B of the lesson job), and only while the
        /// teacher is running the lesson-giving driver; otherwise nothing is recorded.
        /// </summary>
        public static void RecordLessontaking(Pawn pawn, int delta)
        {
            SkillDef skill = null;
            if (pawn?.jobs?.curDriver is JobDriver_Lessontaking lessonDriver)
            {
                Pawn teacher = lessonDriver.job.GetTarget(TargetIndex.B).Pawn;
                if (teacher?.jobs?.curDriver is JobDriver_Lessongiving giving)
                {
                    skill = giving.taughtSkill;
                }
            }

            if (skill != null)
            {
                Record(pawn, skill, delta);
            }
        }

        /// <summary>
        /// Tries four sources in priority order and records only the first that yields a skill: the
        /// recipe's work skill, the work type's relevant skills, the driver's active skill, then
        /// keywords in the job name. For example, a bill whose recipe uses Cooking credits only
        /// Cooking, even if the work type lists other skills.
        /// </summary>
        public static void RecordWorkwatching(Pawn pawn, Pawn adult, int delta)
        {
            if (pawn == null || adult?.CurJob == null)
            {
                return;
            }

            SkillDef recipeSkill = adult.CurJob.RecipeDef?.workSkill;
            if (recipeSkill != null)
            {
                Record(pawn, recipeSkill, delta);
                return;
            }

            List<SkillDef> workGiverSkills =
                adult.CurJob.workGiverDef?.workType?.relevantSkills;
            if (!workGiverSkills.NullOrEmpty())
            {
                Record(pawn, workGiverSkills, delta);
                return;
            }

            SkillDef driverSkill = adult.jobs?.curDriver?.ActiveSkill;
            if (driverSkill != null)
            {
                Record(pawn, driverSkill, delta);
                return;
            }

            List<SkillDef> jobNameSkills = SkillsFromJobDef(adult.CurJobDef);
            if (!jobNameSkills.NullOrEmpty())
            {
                Record(pawn, jobNameSkills, delta);
            }
        }

        /// <summary>
        /// Credits one skill from the single best nearby colonist, scored as skill level divided by
        /// distance.
        /// </summary>
        public static void RecordRoleModelInfluence(Pawn pawn, int delta)
        {
            if (pawn?.MapHeld == null || delta <= 0)
            {
                return;
            }

            Pawn bestModel = null;
            SkillRecord bestSkill = null;
            float bestScore = 0f;

            foreach (Pawn other in pawn.MapHeld.mapPawns.FreeColonistsSpawned)
            {
                // Excludes the child itself, other juveniles, pawns without skills, and downed or
                // dead pawns.
                if (other == pawn || other.DevelopmentalStage.Juvenile() ||
                    other.skills == null || other.Downed || other.Dead)
                {
                    continue;
                }

                if (!other.Position.InHorDistOf(pawn.Position, RoleModelRadius))
                {
                    continue;
                }

                // Each candidate offers only its highest eligible skill; with equal levels the
                // stable sort keeps the first in list order.
                SkillRecord candidateSkill = other.skills.skills
                    .Where(s => s != null && !s.TotallyDisabled && s.Level >= RoleModelMinSkill)
                    .OrderByDescending(s => s.Level)
                    .FirstOrDefault();

                if (candidateSkill == null)
                {
                    continue;
                }

                // If the child cannot learn that top skill, the candidate is dropped entirely
                // rather than offering its next-best skill.
                if (pawn.skills.GetSkill(candidateSkill.def).TotallyDisabled)
                {
                    continue;
                }

                // Clamping distance to 1 keeps the score finite for adjacent pawns. A level 15
                // model 3 cells away scores 5, while a level 12 model 1 cell away scores 12 and
                // wins.
                float distance = Mathf.Max(1f, pawn.Position.DistanceTo(other.Position));
                float score = candidateSkill.Level / distance;

                // The strict comparison means an equal score keeps the earlier colonist. Any
                // eligible model beats the starting 0, since its level is at least 12.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestModel = other;
                    bestSkill = candidateSkill;
                }
            }

            if (bestModel != null && bestSkill != null)
            {
                float value = delta * RoleModelScale;
                ChildLearningGameComponent.Current?.AddLearning(pawn, bestSkill.def, value);
            }
        }

        /// <summary>
        /// Returns the distinct non-null skills from the book's skill-gain outcome, or an empty
        /// list if it has none.
        /// </summary>
        private static List<SkillDef> SkillsFromBook(Book book)
        {
            List<SkillDef> skills = new List<SkillDef>();

            if (book?.BookComp != null &&
                book.BookComp.TryGetDoer<BookOutcomeDoerGainSkillExp>(out BookOutcomeDoerGainSkillExp gainSkill) &&
                gainSkill.Values != null)
            {
                skills.AddRange(gainSkill.Values.Keys.Where(s => s != null));
            }

            return skills.Distinct().ToList();
        }

        /// <summary>
        /// Matches keyword fragments as case-insensitive substrings of the job def name, so one
        /// name can map to several skills. A name containing both "Craft" and "Meal" yields Cooking
        /// then Crafting, in the order of the calls below.
        /// </summary>
        private static List<SkillDef> SkillsFromJobDef(JobDef jobDef)
        {
            List<SkillDef> skills = new List<SkillDef>();
            string defName = jobDef?.defName ?? string.Empty;
            if (defName.NullOrEmpty())
            {
                return skills;
            }

            AddIfNameContains(skills, defName, SkillDefOf.Shooting, "Shoot", "Ranged", "Turret", "Mortar");
            AddIfNameContains(skills, defName, SkillDefOf.Melee, "Melee", "AttackMelee", "Duel", "Spar");
            AddIfNameContains(skills, defName, SkillDefOf.Mining, "Mine", "Drill", "Quarry");
            AddIfNameContains(skills, defName, SkillDefOf.Cooking, "Cook", "Butcher", "Brew", "Meal");
            AddIfNameContains(skills, defName, SkillDefOf.Medicine, "Tend", "Surgery", "Operate", "Doctor", "Medical");
            AddIfNameContains(skills, defName, SkillDefOf.Artistic, "Art", "Sculpt", "Paint");
            AddIfNameContains(skills, defName, SkillDefOf.Crafting, "Craft", "Smith", "Tailor", "Make", "Fabricat");
            AddIfNameContains(skills, defName, SkillDefOf.Construction, "Build", "Construct", "Repair", "Deconstruct");
            AddIfNameContains(skills, defName, SkillDefOf.Plants, "Plant", "Sow", "Harvest", "CutPlant", "Grow");
            AddIfNameContains(skills, defName, SkillDefOf.Animals, "Tame", "Train", "Milk", "Shear", "Rope", "Animal");
            AddIfNameContains(skills, defName, SkillDefOf.Social, "Trade", "Recruit", "Convert", "Chat", "Social", "Negotiate");
            AddIfNameContains(skills, defName, SkillDefOf.Intellectual, "Research", "Study", "Hack", "Analyze");

            return skills.Distinct().ToList();
        }

        /// <summary>
        /// Adds the skill at most once, stopping at the first matching fragment. A null SkillDefOf
        /// entry is skipped.
        /// </summary>
        private static void AddIfNameContains(List<SkillDef> skills, string defName, SkillDef skill,
            params string[] fragments)
        {
            if (skill == null)
            {
                return;
            }

            foreach (string fragment in fragments)
            {
                if (defName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    skills.Add(skill);
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores a null skill and a non-positive delta; otherwise credits delta times the pawn's
        /// learning rate factor.
        /// </summary>
        public static void Record(Pawn pawn, SkillDef skill, int delta)
        {
            if (skill == null || delta <= 0)
            {
                return;
            }

            float value = LearningValue(pawn, delta);
            ChildLearningGameComponent.Current?.AddLearning(pawn, skill, value);
        }

        /// <summary>
        /// Passes one value with the whole skill list; how it is applied across skills is left to
        /// AddLearning.
        /// </summary>
        public static void Record(Pawn pawn, IEnumerable<SkillDef> skills, int delta)
        {
            if (skills == null || delta <= 0)
            {
                return;
            }

            float value = LearningValue(pawn, delta);
            ChildLearningGameComponent.Current?.AddLearning(pawn, skills, value);
        }

        /// <summary>
        /// Looks up the rate factor only when the pawn has a job, and falls back to 1 if that
        /// lookup throws. A delta of 60 with factor 1.5 gives 90.
        /// </summary>
        private static float LearningValue(Pawn pawn, int delta)
        {
            float factor = 1f;

            try
            {
                if (pawn?.CurJob != null)
                {
                    factor = LearningUtility.LearningRateFactor(pawn);
                }
            }
            catch
            {
                factor = 1f;
            }

            return delta * factor * ActivityScale;
        }
    }
}
