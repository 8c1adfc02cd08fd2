// Stand-in for the host game: letters, the letter stack and the growth-moment letter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse
{
    public class LetterDef : Def
    {
        public Type letterClass = typeof(StandardLetter);
    }

    public abstract class Letter : IExposable
    {
        public LetterDef def;
        public TaggedString label;
        public LookTargets lookTargets;

        public virtual TaggedString Label { get => label; set => label = value; }
        public virtual bool CanShowInLetterStack => true;
        public virtual bool CanDismissWithRightClick => true;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            string raw = label.RawText;
            Scribe_Values.Look(ref raw, "label");
            label = raw;
        }

        /// <summary>What the game does when the player clicks the letter.</summary>
        public abstract void OpenLetter();
    }

    public class LetterStack
    {
        public List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
            ReceiveLetter(LetterMaker.MakeLetter(label, text, textLetterDef, lookTargets));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true) => letters.Add(let);

        public void RemoveLetter(Letter let) => letters.Remove(let);

        /// <summary>The letters the player can see in the stack.</summary>
        public List<Letter> LettersListForReading => letters.Where(l => l.CanShowInLetterStack).ToList();
    }

    public static class LetterMaker
    {
        public static Letter MakeLetter(LetterDef def)
        {
            var letter = (Letter)Activator.CreateInstance(def.letterClass);
            letter.def = def;
            return letter;
        }

        public static ChoiceLetter MakeLetter(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets = null)
        {
            var letter = (ChoiceLetter)MakeLetter(def);
            letter.Label = label;
            letter.title = label;
            letter.Text = text;
            letter.lookTargets = lookTargets;
            return letter;
        }
    }

    /// <summary>A letter with a text and choices, shown in a node-tree dialog when opened.</summary>
    public abstract class ChoiceLetter : Letter
    {
        public string title;
        private TaggedString text;

        public virtual TaggedString Text { get => text; set => text = value; }

        public abstract IEnumerable<DiaOption> Choices { get; }

        protected DiaOption Option_Close => new DiaOption("Close".Translate()) { resolveTree = true };

        protected DiaOption Option_Postpone => new DiaOption("PostponeLetter".Translate()) { resolveTree = true };

        protected DiaOption Option_JumpToLocationAndPostpone => new DiaOption("JumpToLocation".Translate())
        {
            action = () => lookTargets.targets.ForEach(Find.Selector.Select),
            resolveTree = true,
        };

        public override void OpenLetter()
        {
            var node = new DiaNode(Text);
            node.options.AddRange(Choices);
            Find.WindowStack.Add(new Dialog_NodeTree(node));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref title, "title");
            string raw = text.RawText;
            Scribe_Values.Look(ref raw, "text");
            text = raw;
        }
    }

    public class StandardLetter : ChoiceLetter
    {
        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                if (lookTargets.IsValid())
                    yield return Option_JumpToLocationAndPostpone;
                yield return Option_Close;
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>The game's own growth-moment letter: how many passion and trait choices the child gets.</summary>
    public class ChoiceLetter_GrowthMoment : ChoiceLetter
    {
        public Pawn pawn;
        private int passionChoiceCount;
        public int traitChoiceCount;
        public int passionGainsCount;

        public void ConfigureGrowthLetter(Pawn pawn, int passionChoiceCount, int traitChoiceCount, int passionGainsCount)
        {
            this.pawn = pawn;
            this.passionChoiceCount = passionChoiceCount;
            this.traitChoiceCount = traitChoiceCount;
            this.passionGainsCount = passionGainsCount;
            Label = "BirthdayGrowthMoment".Translate(pawn.Named("PAWN"));
            Text = "BirthdayGrowthMomentText".Translate(pawn.Named("PAWN"), passionChoiceCount.Named("PASSIONS"), traitChoiceCount.Named("TRAITS"));
            lookTargets = pawn;
        }

        /// <summary>
        /// Only close and postpone are offered, so no passions or traits can be chosen here; the
        /// game's letter also opens a dialog for making those choices.
        /// </summary>
        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                yield return new DiaOption("Close".Translate())
                {
                    action = () => { pawn.ageTracker.canGainGrowthPoints = true; Find.LetterStack.RemoveLetter(this); },
                    resolveTree = true,
                };
                yield return Option_Postpone;
            }
        }
    }
}
