// Stand-in for the host game: the developer debug menu and the def-of classes the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

namespace LudeonTK
{
    public enum DebugActionType { Action }

    [Flags]
    public enum AllowedGameStates { Invalid = 0, Playing = 1, IsCurrentlyOnMap = 2, PlayingOnMap = 3 }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category;
        public string name;
        public bool requiresBiotech;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates = AllowedGameStates.Playing;

        public DebugActionAttribute(string category = null, string name = null, bool requiresBiotech = false)
        {
            this.category = category;
            this.name = name;
            this.requiresBiotech = requiresBiotech;
        }

        public bool IsAllowedNow
        {
            get
            {
                if (requiresBiotech && !ModsConfig.BiotechActive)
                    return false;
                if ((allowedGameStates & AllowedGameStates.Playing) != 0 && Current.ProgramState != ProgramState.Playing)
                    return false;
                return (allowedGameStates & AllowedGameStates.IsCurrentlyOnMap) == 0 || Find.CurrentMap != null;
            }
        }
    }

    public enum DebugMenuOptionMode { Action }

    public class DebugMenuOption
    {
        public string label;
        public DebugMenuOptionMode mode;
        public Action method;

        public DebugMenuOption(string label, DebugMenuOptionMode mode, Action method)
        {
            this.label = label;
            this.mode = mode;
            this.method = method;
        }
    }

    /// <summary>A list of debug options; choosing one runs it and closes the list.</summary>
    public class Dialog_DebugOptionListLister : Window
    {
        public readonly List<DebugMenuOption> options;
        public readonly string title;

        public Dialog_DebugOptionListLister(IEnumerable<DebugMenuOption> options, string title = null)
        {
            this.options = options.ToList();
            this.title = title;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30f), title);
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(inRect.x, inRect.y + 34f + i * 30f, inRect.width, 28f), options[i].label))
                {
                    Close();
                    options[i].method();
                    return;
                }
            }
        }
    }

    /// <summary>The debug menu: every [DebugAction] method allowed now, by category, as a button that runs it.</summary>
    public class Dialog_Debug : Window
    {
        public static IEnumerable<(MethodInfo method, DebugActionAttribute attribute)> AllActions =>
            from type in GenTypes.AllTypes
            from method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            let attribute = method.GetCustomAttribute<DebugActionAttribute>()
            where attribute != null
            select (method, attribute);

        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y;
            foreach (var group in AllActions.Where(a => a.attribute.IsAllowedNow).GroupBy(a => a.attribute.category))
            {
                Widgets.Label(new Rect(inRect.x, y, inRect.width, 30f), group.Key);
                y += 30f;
                foreach (var (method, attribute) in group)
                {
                    if (Widgets.ButtonText(new Rect(inRect.x, y, inRect.width, 28f), attribute.name ?? method.Name))
                        method.Invoke(null, null);
                    y += 30f;
                }
            }
        }
    }

    /// <summary>
    /// DustPuffFrom has an empty body in this stub and shows nothing, while the game throws a dust
    /// puff effect at the thing.
    /// </summary>
    public static class DebugActionsUtility
    {
        /// <summary>Puffs dust at the pawn; with nothing rendered there is nothing to show.</summary>
        public static void DustPuffFrom(Thing thing) { }
    }
}

namespace RimWorld
{
    using Verse;

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Construction, Plants, Intellectual, Mining, Shooting, Melee, Social, Animals, Cooking, Medicine, Artistic, Crafting;
    }

    [DefOf]
    public static class TraitDefOf
    {
        public static TraitDef Gay, Bisexual, Asexual;
    }

    [DefOf]
    public static class BodyPartTagDefOf
    {
        public static BodyPartTagDef ManipulationLimbCore, MovingLimbCore, SightSource, HearingSource, TalkingSource;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent, PositiveEvent, RejectInput, TaskCompletion, CautionInput;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent, ChildBirthday;
    }
}
