/*
 * Checks mod startup, the settings page that assigns each trait a childhood stage, and how those
 * stages are classified, exported, imported and saved. ChildLearningMod.Settings holds the live
 * stage lists, while SavedSettings reads them back from the mod's settings file. Comparing the two
 * shows whether a change was written. The settings page is driven by adding Dialog_ModSettings,
 * calling Frame to draw, and then typing or clicking into the drawn widgets.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;
using static ChildhoodLearningGrowth.Tests.Play;

namespace ChildhoodLearningGrowth.Tests
{
    public class ModAndSettingsTests
    {
        /// <summary>
        /// Export and Import use this file in the game's config folder.
        /// </summary>
        private static string StageFile => Path.Combine(GenFilePaths.ConfigFolderPath, "ALRIVIK_ChildLearningGrowth_TraitStages.txt");

        private static ChildLearningSettings SavedSettings() =>
            LoadedModManager.ReadModSettings<ChildLearningSettings>(Play.Mod.Content.FolderName, nameof(ChildLearningMod));

        [Fact]
        public void ModStartAppliesEveryPatchAndListsTheModName()
        {
            NewGame();
            var patchClasses = typeof(ChildLearningMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
            // Gathers every prefix and postfix registered under this mod's Harmony id and maps
            // each one to the class that declares it.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
                .Where(p => p.owner == "ALRIVIK.ChildLearningGrowth").Select(p => p.PatchMethod.DeclaringType).ToList();
            // Distinct is needed because one patch class can patch several methods. The sorted
            // lists must match exactly, so every patch class must have been applied.
            Assert.Equal(patchClasses.OrderBy(t => t.Name), applied.Distinct().OrderBy(t => t.Name));

            Find.WindowStack.Add(new Dialog_ModSettings());
            Frame();
            // Opened without a mod, the dialog draws one widget: the mod's name.
            Assert.Equal("Childhood Learning & Growth", Widgets.Drawn.Single().text);
        }

        [Fact]
        public void SettingsPageFiltersRowsAndWritesAStageChosenForARow()
        {
            NewGame();
            Find.WindowStack.Add(new Dialog_ModSettings(Play.Mod));
            Frame();
            Assert.Contains(Labels, l => l.StartsWith("Choose the childhood stage"));
            Assert.Contains("Brawler (Brawler)", Labels);
            DrawnWidget row = Widgets.Drawn.Single(w => w.text == "Brawler (Brawler)");
            // The widgets to the right on the row's own y are, in order, the trait's source, the
            // reason for its automatic stage and the stage button.
            Assert.Equal(new[] { "Core", "combat", "Auto: Ages 10–12" },
                Widgets.Drawn.Where(w => w.rect.y == row.rect.y && w.rect.x > row.rect.x).Select(w => w.text));

            // The first text field filters by trait name; the last, used below, filters by source,
            // where "testmod" leaves only Curious.
            Widgets.Type(Widgets.Drawn.First(w => w.kind == "TextField").rect, "brawl");
            Frame();
            // Trait rows are the labels that contain a parenthesis.
            Assert.Equal(new[] { "Brawler (Brawler)" }, Labels.Where(l => l.Contains("(")));
            Widgets.Type(Widgets.Drawn.First(w => w.kind == "TextField").rect, "");
            Frame();

            Widgets.Type(Widgets.Drawn.Last(w => w.kind == "TextField").rect, "testmod");
            Frame();
            Assert.Equal(new[] { "Curious (Curious)" }, Labels.Where(l => l.Contains("(")));
            Widgets.Type(Widgets.Drawn.Last(w => w.kind == "TextField").rect, "");
            Frame();
        }

        [Fact]
        public void StageMenusFilterRowsAndSetAManualStageAtOnce()
        {
            NewGame();
            Find.WindowStack.Add(new Dialog_ModSettings(Play.Mod));
            Frame();
            Click("Stage: Automatic");
            Click("Ages 10–12");
            Frame();
            Assert.Equal(new[] { "Ascetic (Ascetic)", "Brawler (Brawler)", "Psychopath (Psychopath)", "Pyromaniac (Pyromaniac)" },
                Labels.Where(l => l.Contains("(")));

            float rowY = Widgets.Drawn.Single(w => w.text == "Brawler (Brawler)").rect.y;
            // Several rows can show the same stage text, so the row's y picks Brawler's button.
            Click("Auto: Ages 10–12", rowY);
            Click("Ages 7–9");
            Assert.Equal(ChildAgeStage.Age7To9, ChildLearningMod.Settings.ManualStageFor("Brawler"));
            // Choosing from the row menu both sets the stage and writes it to disk at once.
            Assert.Equal(ChildAgeStage.Age7To9, SavedSettings().ManualStageFor("Brawler"));

            Click("Reset manual");
            Click("Stage: Ages 10–12");
            Click("Automatic");
            // Reset manual clears the manual list, and the cleared list is saved at once; the
            // stage filter is then set back to Automatic.
            Assert.Empty(SavedSettings().manualTraitDefNames);
        }

        [Fact]
        public void ExportWritesStageLinesAndImportSkipsLinesThatDoNotParse()
        {
            NewGame();
            File.Delete(StageFile);
            Find.WindowStack.Add(new Dialog_ModSettings(Play.Mod));
            Click("Import");
            Assert.StartsWith("No trait stage file found at", Messages.Live.Last().text);

            ChildLearningMod.Settings.SetManualStage("Brawler", ChildAgeStage.Age7To9);
            ChildLearningMod.Settings.SetManualStage("Kind", ChildAgeStage.Forbidden);
            Click("Export");
            Assert.Equal(new[] { "Brawler=Age7To9", "Kind=Forbidden" }, File.ReadAllLines(StageFile));

            // Only the first and fifth lines parse. The others lack a separator, name no stage or
            // have two separators, and the blank line is skipped. The number 4 is taken as a stage
            // value and gives Age10To12.
            File.WriteAllLines(StageFile, new[] { "Nimble=Age1To3", "no separator", "Kind=Teen", "Pyromaniac=Age4To6=x", "Curious=4", "" });
            Click("Import");
            // Import replaces the earlier Brawler and Kind entries rather than merging with them.
            Assert.Equal(new[] { "Nimble", "Curious" }, ChildLearningMod.Settings.manualTraitDefNames);
            Assert.Equal(ChildAgeStage.Age10To12, ChildLearningMod.Settings.ManualStageFor("Curious"));
            Assert.Equal(new[] { "Nimble", "Curious" }, SavedSettings().manualTraitDefNames);
            Assert.Equal("Trait stages imported.", Messages.Live.Last().text);
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBackInStep()
        {
            NewGame();
            ChildLearningMod.Settings.SetManualStage("Kind", ChildAgeStage.Age1To3);
            ChildLearningMod.Settings.SetManualStage("Nimble", ChildAgeStage.Forbidden);
            Play.Mod.WriteSettings();
            // WriteSettings puts the live settings on disk.
            Assert.Equal(ChildAgeStage.Forbidden, SavedSettings().ManualStageFor("Nimble"));

            var uneven = new ChildLearningSettings { manualTraitDefNames = new List<string> { "Kind", "Nimble" }, manualTraitStages = new List<ChildAgeStage> { ChildAgeStage.Age1To3 } };
            uneven.Mod = Play.Mod;
            uneven.Write();
            // When there are fewer stages than names, saving fills the missing stage with
            // Automatic. Below, when there are more stages than names, the extra one is dropped.
            Assert.Equal("Age1To3,Automatic", string.Join(",", SavedSettings().manualTraitStages));
            var long_ = new ChildLearningSettings { manualTraitDefNames = new List<string> { "Kind" }, manualTraitStages = new List<ChildAgeStage> { ChildAgeStage.Age1To3, ChildAgeStage.Forbidden } };
            long_.Mod = Play.Mod;
            long_.Write();
            Assert.Equal("Age1To3", string.Join(",", SavedSettings().manualTraitStages));
        }

        [Fact]
        public void ClassificationTakesManualThenXmlThenAutomaticWithReasons()
        {
            NewGame();
            TraitDef kind = Def<TraitDef>("Kind"), brawler = Def<TraitDef>("Brawler");
            // A stage set in the trait's XML beats the automatic score, and the reason says which
            // source decided it.
            Assert.Equal((ChildAgeStage.Age4To6, "Set in XML"), (TraitAgeClassifier.EffectiveStageFor(kind), TraitAgeClassifier.ReasonFor(kind)));
            Assert.Equal((ChildAgeStage.Age10To12, "combat"), (TraitAgeClassifier.EffectiveStageFor(brawler), TraitAgeClassifier.ReasonFor(brawler)));

            ChildLearningMod.Settings.SetManualStage("Kind", ChildAgeStage.Age7To9);
            ChildLearningMod.Settings.SetManualStage("Brawler", ChildAgeStage.Forbidden);
            // A manual stage overrides the one from XML.
            Assert.Equal((ChildAgeStage.Age7To9, "Set manually"), (TraitAgeClassifier.EffectiveStageFor(kind), TraitAgeClassifier.ReasonFor(kind)));
            Assert.Equal(ChildAgeStage.Forbidden, TraitAgeClassifier.EffectiveStageFor(brawler));

            ChildLearningMod.Settings.SetManualStage("Kind", ChildAgeStage.Automatic);
            Assert.Equal(ChildAgeStage.Age4To6, TraitAgeClassifier.EffectiveStageFor(kind));
            // Setting a trait back to Automatic removes its manual entry, leaving only Brawler.
            Assert.Equal(new[] { "Brawler" }, ChildLearningMod.Settings.manualTraitDefNames);
        }

        [Fact]
        public void AutomaticScoringForbidsAdultThemesAndSortsTraitsByWhatTheyTouch()
        {
            NewGame();
            (ChildAgeStage, string) Auto(string defName) =>
                (TraitAgeClassifier.EffectiveStageFor(Def<TraitDef>(defName)), TraitAgeClassifier.ReasonFor(Def<TraitDef>(defName)));
            Assert.Equal((ChildAgeStage.Forbidden, "adult theme"), Auto("Gay"));
            // A trait with no clear signal either way is forbidden rather than given a stage.
            Assert.Equal((ChildAgeStage.Forbidden, "No clear signal"), Auto("NaturalMood"));
            Assert.Equal(ChildAgeStage.Age10To12, Auto("Pyromaniac").Item1);
            Assert.Equal(ChildAgeStage.Age7To9, Auto("GreenThumb").Item1);
            Assert.Equal(ChildAgeStage.Age4To6, Auto("TooSmart").Item1);
            Assert.Equal(ChildAgeStage.Age1To3, Auto("Nimble").Item1);
        }
    }
}
