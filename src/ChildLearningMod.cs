/*
 * Starts the add-on and draws its settings page, where each trait def can be given a manual child
 * age stage. The constructor publishes the instance and settings statically and applies every
 * Harmony patch in the assembly. Each frame, the window redraws a header with search and source
 * text filters, a toolbar of rescan, reset, export, import and stage-filter controls, and a
 * scrolling list built fresh from TraitAgeClassifier using the current filters. Every manual
 * change is written at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace ChildhoodLearningGrowth
{
    public class ChildLearningMod : Mod
    {
        public static ChildLearningMod Instance;
        public static ChildLearningSettings Settings;
        private Vector2 scrollPosition;
        /// <summary>
        /// Filter state lives only on the mod instance and is not part of the saved settings.
        /// </summary>
        private ChildAgeStage stageFilter = ChildAgeStage.Automatic;
        private string searchText = string.Empty;
        private string sourceFilter = string.Empty;

        public ChildLearningMod(ModContentPack content) : base(content)
        {
            Instance = this;
            Settings = GetSettings<ChildLearningSettings>();
            new Harmony("ALRIVIK.ChildLearningGrowth").PatchAll();
        }

        public override string SettingsCategory()
        {
            return TranslationUtility.TranslateSafe("ALRIVIK_ModName");
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Makes sure the classifier is set up before any row asks it for stages or reasons.
            TraitAgeClassifier.EnsureInitialized();
            Listing_Standard listing = new Listing_Standard();
            // The page is laid out in fixed bands: 92 px for the intro and filters, a 32 px
            // toolbar starting at 92, and the list from 132 down.
            Rect top = new Rect(inRect.x, inRect.y, inRect.width, 92f);
            listing.Begin(top);
            listing.Label(TranslationUtility.TranslateSafe("ALRIVIK_SettingsIntro"));
            Rect filterRect = listing.GetRect(30f);
            Widgets.Label(new Rect(filterRect.x, filterRect.y, 80f, filterRect.height), TranslationUtility.TranslateSafe("ALRIVIK_Search"));
            searchText = Widgets.TextField(new Rect(filterRect.x + 84f, filterRect.y, 220f, filterRect.height), searchText ?? string.Empty);
            Widgets.Label(new Rect(filterRect.x + 316f, filterRect.y, 80f, filterRect.height), TranslationUtility.TranslateSafe("ALRIVIK_Source"));
            sourceFilter = Widgets.TextField(new Rect(filterRect.x + 400f, filterRect.y, 220f, filterRect.height), sourceFilter ?? string.Empty);
            listing.End();

            Rect toolbar = new Rect(inRect.x, inRect.y + 92f, inRect.width, 32f);
            if (Widgets.ButtonText(new Rect(toolbar.x, toolbar.y, 130f, 30f), TranslationUtility.TranslateSafe("ALRIVIK_RescanTraits")))
                TraitAgeClassifier.RebuildAutomaticCache();
            if (Widgets.ButtonText(new Rect(toolbar.x + 138f, toolbar.y, 130f, 30f), TranslationUtility.TranslateSafe("ALRIVIK_ResetManual")))
            {
                // Writes right after resetting, so the cleared manual stages persist without
                // waiting for the window to close.
                Settings.ResetManualStages();
                Settings.Write();
            }
            if (Widgets.ButtonText(new Rect(toolbar.x + 276f, toolbar.y, 120f, 30f), TranslationUtility.TranslateSafe("ALRIVIK_Export")))
                TraitAgeConfigIO.Export();
            if (Widgets.ButtonText(new Rect(toolbar.x + 404f, toolbar.y, 120f, 30f), TranslationUtility.TranslateSafe("ALRIVIK_Import")))
                TraitAgeConfigIO.Import();
            DrawStageFilter(new Rect(toolbar.x + 540f, toolbar.y, 170f, 30f));

            Rect outRect = new Rect(inRect.x, inRect.y + 132f, inRect.width, inRect.height - 132f);
            List<TraitDef> traits = TraitAgeClassifier.AllTraitsForSettings(searchText, sourceFilter, stageFilter).ToList();
            // Content height is 34 px per trait plus 8, so 10 traits give 348. 16 px of width is
            // left for the scrollbar.
            Rect viewRect = new Rect(0f, 0f, outRect.width - 16f, traits.Count * 34f + 8f);
            Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);
            float y = 4f;
            foreach (TraitDef trait in traits)
            {
                DrawTraitRow(new Rect(4f, y, viewRect.width - 8f, 30f), trait);
                y += 34f;
            }
            Widgets.EndScrollView();
        }

        private void DrawStageFilter(Rect rect)
        {
            if (Widgets.ButtonText(rect, TranslationUtility.TranslateSafe("ALRIVIK_Filter") + ": " + stageFilter.Label()))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                // Offers every ChildAgeStage value, Automatic and Forbidden included. The copy in
                // captured gives each option's closure its own stage.
                foreach (ChildAgeStage stage in Enum.GetValues(typeof(ChildAgeStage)))
                {
                    ChildAgeStage captured = stage;
                    options.Add(new FloatMenuOption(captured.Label(), () => stageFilter = captured));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }

        private static void DrawTraitRow(Rect rect, TraitDef trait)
        {
            Widgets.DrawHighlightIfMouseover(rect);
            ChildAgeStage effective = TraitAgeClassifier.EffectiveStageFor(trait);
            ChildAgeStage manual = Settings.ManualStageFor(trait.defName);
            // Traits whose def has no content pack show the translated core label instead of a mod
            // name.
            string source = trait.modContentPack?.Name ?? TranslationUtility.TranslateSafe("ALRIVIK_SourceCore");
            // Columns take 32%, 18% and 28% of the row with 4 px gaps, and the button gets the
            // rest, so a 600 px row leaves 120 px.
            Rect nameRect = new Rect(rect.x, rect.y, rect.width * 0.32f, rect.height);
            Rect sourceRect = new Rect(nameRect.xMax + 4f, rect.y, rect.width * 0.18f, rect.height);
            Rect reasonRect = new Rect(sourceRect.xMax + 4f, rect.y, rect.width * 0.28f, rect.height);
            Rect buttonRect = new Rect(reasonRect.xMax + 4f, rect.y, rect.xMax - reasonRect.xMax - 4f, rect.height);

            string label = TraitAgeClassifier.DisplayLabelFor(trait);
            // The name cell shows the label and defName truncated to fit its width, with the full
            // pair in the tooltip.
            Widgets.Label(nameRect, (label + " (" + trait.defName + ")").Truncate(nameRect.width));
            TooltipHandler.TipRegion(nameRect, label + "\n" + trait.defName);
            Widgets.Label(sourceRect, source.Truncate(sourceRect.width));
            Widgets.Label(reasonRect, TraitAgeClassifier.ReasonFor(trait).Truncate(reasonRect.width));

            // Automatic shows the auto prefix with the stage the classifier reports. Any other
            // choice shows only that stage's label.
            string buttonLabel = manual == ChildAgeStage.Automatic
                ? TranslationUtility.TranslateSafe("ALRIVIK_AutoStage") + ": " + effective.Label()
                : manual.Label();
            if (Widgets.ButtonText(buttonRect, buttonLabel))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (ChildAgeStage stage in Enum.GetValues(typeof(ChildAgeStage)))
                {
                    ChildAgeStage captured = stage;
                    options.Add(new FloatMenuOption(captured.Label(), () =>
                    {
                        // The choice is keyed by defName and written immediately, like the reset
                        // button.
                        Settings.SetManualStage(trait.defName, captured);
                        Settings.Write();
                    }));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }
    }
}
