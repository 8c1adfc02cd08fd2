/*
 * Saves the mod settings' paired lists of trait def names and manual age stages as "defName=Stage"
 * lines in a text file in the game's config folder, and loads them back. Export writes one line
 * per name. Import resets the manual stages, applies each line that parses, writes the settings
 * and rebuilds the classifier's automatic cache. Both confirm with translated messages and log
 * exceptions as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RimWorld;
using Verse;

namespace ChildhoodLearningGrowth
{
    public static class TraitAgeConfigIO
    {
        private static string ConfigPath => Path.Combine(GenFilePaths.ConfigFolderPath, "ALRIVIK_ChildLearningGrowth_TraitStages.txt");

        public static void Export()
        {
            try
            {
                var lines = new List<string>();
                for (int i = 0; i < ChildLearningMod.Settings.manualTraitDefNames.Count; i++)
                {
                    string defName = ChildLearningMod.Settings.manualTraitDefNames[i];
                    // The stage list may be shorter than the name list: with three names and two
                    // stages, the third line is written as Automatic.
                    ChildAgeStage stage = (i < ChildLearningMod.Settings.manualTraitStages.Count) ? ChildLearningMod.Settings.manualTraitStages[i] : ChildAgeStage.Automatic;
                    lines.Add($"{defName}={stage.ToString()}");
                }
                File.WriteAllLines(ConfigPath, lines.ToArray());
                Messages.Message($"{"ALRIVIK_Exported".TranslateSafe()}: {ConfigPath}", MessageTypeDefOf.PositiveEvent, true);
            }
            catch (Exception e)
            {
                Log.Warning("[ALRIVIK.ChildLearningGrowth] Failed to export trait config: " + e);
            }
        }

        public static void Import()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    Messages.Message($"{"ALRIVIK_ImportMissing".TranslateSafe()}: {ConfigPath}", MessageTypeDefOf.RejectInput, true);
                    return;
                }

                ChildLearningMod.Settings.ResetManualStages();

                foreach (var line in File.ReadAllLines(ConfigPath))
                {
                    // Skipping lines without '=' ensures the Split below yields two parts, so
                    // parts[1] always exists.
                    if (line.NullOrEmpty() || !line.Contains("=")) continue;
                    // With a limit of 2, only the first '=' splits: "A=B=C" gives name "A" and
                    // value "B=C", which fails to parse and is ignored.
                    var parts = line.Split(new char[] { '=' }, 2);
                    // TryParse is case-sensitive here and also accepts numbers, so "3" maps to
                    // Age7To9.
                    if (Enum.TryParse(parts[1], out ChildAgeStage stage))
                    {
                        ChildLearningMod.Settings.SetManualStage(parts[0], stage);
                    }
                }
                ChildLearningMod.Settings.Write();
                TraitAgeClassifier.RebuildAutomaticCache();
                Messages.Message("ALRIVIK_Imported".TranslateSafe(), MessageTypeDefOf.PositiveEvent, true);
            }
            catch (Exception e)
            {
                Log.Warning("[ALRIVIK.ChildLearningGrowth] Failed to import trait config: " + e);
            }
        }
    }

    public static class TranslationUtility
    {
        public static string TranslateSafe(this string key)
        {
            var resolved = Verse.Translator.Translate(key).Resolve();
            return resolved == key ? key : resolved;
        }
    }
}
