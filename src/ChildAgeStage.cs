/*
 * Lists a trait's stage choices: automatic, four three-year age bands, or forbidden.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace ChildhoodLearningGrowth
{
    public enum ChildAgeStage
    {
        Automatic = 0,
        Age1To3 = 1,
        Age4To6 = 2,
        Age7To9 = 3,
        Age10To12 = 4,
        Forbidden = 5
    }
}
