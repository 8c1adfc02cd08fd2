/*
 * Def data that pairs trait defs with child age stages as a list of entries.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public class ChildTraitAgeSetDef : Def
    {
        public List<ChildTraitAgeEntry> entries = new List<ChildTraitAgeEntry>();
    }

    public class ChildTraitAgeEntry
    {
        public TraitDef trait;
        public ChildAgeStage stage;
    }
}
