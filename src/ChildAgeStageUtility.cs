/*
 * Translates between growth birthday ages and the childhood stage each one closes, and gives each
 * stage a translated label for display.
 */
using Verse;

namespace ChildhoodLearningGrowth
{
    public static class ChildAgeStageUtility
    {
        /// <summary>
        /// Returns the stage that has just ended at a growth birthday. Birthday 7 gives Age4To6,
        /// and any age other than 4, 7, 10 or 13, such as 5, gives Forbidden.
        /// </summary>
        public static ChildAgeStage StageForGrowthBirthday(int birthdayAge)
        {
            switch (birthdayAge)
            {
                case 4:
                    return ChildAgeStage.Age1To3;
                case 7:
                    return ChildAgeStage.Age4To6;
                case 10:
                    return ChildAgeStage.Age7To9;
                case 13:
                    return ChildAgeStage.Age10To12;
                default:
                    return ChildAgeStage.Forbidden;
            }
        }

        /// <summary>
        /// Uses the same four ages as StageForGrowthBirthday, so the two must be changed together.
        /// </summary>
        public static bool IsGrowthBirthday(int age)
        {
            return age == 4 || age == 7 || age == 10 || age == 13;
        }

        public static string Label(this ChildAgeStage stage)
        {
            switch (stage)
            {
                case ChildAgeStage.Automatic:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageAutomatic");
                case ChildAgeStage.Age1To3:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageAge1To3");
                case ChildAgeStage.Age4To6:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageAge4To6");
                case ChildAgeStage.Age7To9:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageAge7To9");
                case ChildAgeStage.Age10To12:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageAge10To12");
                case ChildAgeStage.Forbidden:
                    return TranslationUtility.TranslateSafe("ALRIVIK_StageForbidden");
                // Values without a translation key fall back to the enum name.
                default:
                    return stage.ToString();
            }
        }
    }
}
