// Stand-in for the host game: the immediate-mode UI, windows, menus, gizmos and messages. Nothing is
// rendered: each widget call is recorded in Widgets.Drawn, and a click queued with Widgets.Click
// makes the matching button report that it was pressed, as the game's input would.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;
        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 30f;
    }

    public class DrawnWidget
    {
        public string kind;
        public string text;
        public Rect rect;
        public bool active = true;

        public override string ToString() => kind + ": " + text;
    }

    public static class Widgets
    {
        public static readonly List<DrawnWidget> Drawn = new List<DrawnWidget>();
        private static readonly List<(string label, float? y)> clicks = new List<(string, float?)>();
        private static readonly Dictionary<(float, float), string> typed = new Dictionary<(float, float), string>();

        /// <summary>Queues a click on the next button with this label (and, if given, at this y).</summary>
        public static void Click(string label, float? y = null) => clicks.Add((label, y));

        /// <summary>Types text into the text field drawn at this rect's place.</summary>
        public static void Type(Rect field, string text) => typed[(field.x, field.y)] = text;

        public static void ClearInput()
        {
            clicks.Clear();
            typed.Clear();
        }

        private static void Record(string kind, Rect rect, string text, bool active = true) =>
            Drawn.Add(new DrawnWidget { kind = kind, rect = rect, text = text, active = active });

        public static void Label(Rect rect, string label) => Record("Label", rect, label);

        public static string TextField(Rect rect, string text)
        {
            if (typed.TryGetValue((rect.x, rect.y), out string newText))
            {
                typed.Remove((rect.x, rect.y));
                text = newText;
            }
            Record("TextField", rect, text);
            return text;
        }

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            Record("Button", rect, label, active);
            int index = clicks.FindIndex(c => c.label == label && (c.y == null || c.y == rect.y));
            if (index < 0)
                return false;
            clicks.RemoveAt(index);
            return active;
        }

        public static void FillableBar(Rect rect, float fillPercent, Texture2D fillTex, Texture2D bgTex, bool doBorder) =>
            Drawn.Add(new DrawnWidget { kind = "FillableBar", rect = rect });

        public static void DrawWindowBackground(Rect rect) { }

        public static void DrawHighlight(Rect rect) { }

        public static void DrawHighlightIfMouseover(Rect rect) { }

        /// <summary>
        /// Scrolling does nothing here: contents keep their view-rect coordinates and
        /// scrollPosition never changes, while the game clips them and shifts them by the scroll
        /// position.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }

        public static void EndScrollView() { }
    }

    /// <summary>Lays widgets out top to bottom inside a rect.</summary>
    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        /// <summary>
        /// Rects are laid out in the given rect's own coordinates; the game's listing begins a GUI
        /// group, so its rects start at zero inside it.
        /// </summary>
        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = rect.y;
        }

        public Rect GetRect(float height)
        {
            var result = new Rect(rect.x, curY, rect.width, height);
            curY += height;
            return result;
        }

        /// <summary>
        /// Each label takes exactly one line height with no gap after it; the game measures the
        /// wrapped text and adds a small vertical spacing.
        /// </summary>
        public void Label(string label) => Widgets.Label(GetRect(Text.LineHeight), label);

        public void End() { }
    }

    public static class Mouse
    {
        public static Vector2 Position = new Vector2(-1f, -1f);
        public static bool IsOver(Rect rect) => rect.Contains(Position);
    }

    public static class TooltipHandler
    {
        public static readonly List<string> Tips = new List<string>();

        /// <summary>The tooltip shows while the mouse is over its region.</summary>
        public static void TipRegion(Rect rect, TaggedString tip)
        {
            if (Mouse.IsOver(rect))
                Tips.Add(tip.RawText);
        }
    }

    public static class GenUI
    {
        public static readonly Color FillableBar_Empty = new Color(0.03f, 0.035f, 0.05f);

        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class SolidColorMaterials
    {
        public static Texture2D NewSolidColorTexture(Color color) => new Texture2D { color = color };
    }

    public abstract class Window
    {
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(900f, 700f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreClose() { }

        public void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window)
        {
            // A window opens at the origin with its initial size and without the PreOpen and
            // PostOpen calls; the game makes those calls and centers the window.
            window.windowRect = new Rect(0f, 0f, window.InitialSize.x, window.InitialSize.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window)
        {
            if (!Windows.Remove(window))
                return false;
            window.PreClose();
            return true;
        }

        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().FirstOrDefault();

        /// <summary>One UI frame: clears what was drawn, draws every open window, then drops unused input.</summary>
        public void WindowStackOnGUI()
        {
            Widgets.Drawn.Clear();
            TooltipHandler.Tips.Clear();
            foreach (Window window in Windows.ToList())
                window.DoWindowContents(new Rect(0f, 0f, window.windowRect.width - 36f, window.windowRect.height - 36f));
            Widgets.ClearInput();
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>A small menu of options; choosing one runs it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 36f);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(inRect.x, inRect.y + i * 30f, inRect.width, 28f), options[i].Label))
                {
                    options[i].action?.Invoke();
                    Close();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The mod settings: without a mod it lists every mod that has a settings category by that
    /// name; with one it shows that mod's page and writes its settings when closed.
    /// </summary>
    public class Dialog_ModSettings : Window
    {
        private Mod mod;

        public Dialog_ModSettings(Mod mod = null) { this.mod = mod; }

        public override void DoWindowContents(Rect inRect)
        {
            if (mod == null)
            {
                float y = inRect.y;
                foreach (Mod handle in LoadedModManager.ModHandles.Where(m => !m.SettingsCategory().NullOrEmpty()))
                {
                    if (Widgets.ButtonText(new Rect(inRect.x, y, 300f, 30f), handle.SettingsCategory()))
                        mod = handle;
                    y += 34f;
                }
                return;
            }
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(inRect.x, inRect.y + 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose() => mod?.WriteSettings();
    }

    public class DiaNode
    {
        public TaggedString text;
        public List<DiaOption> options = new List<DiaOption>();

        public DiaNode(TaggedString text) { this.text = text; }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaNode link;
        public Func<DiaNode> linkLateBind;
        public bool disabled;
        public string disabledReason;

        public DiaOption(string text) { this.text = text; }

        public void Disable(string newDisabledReason)
        {
            disabled = true;
            disabledReason = newDisabledReason;
        }

        public string Label => disabled && !disabledReason.NullOrEmpty() ? text + " (" + disabledReason + ")" : text;
    }

    /// <summary>A dialog of text and choices: a choice runs its action, then goes to its node or closes.</summary>
    public class Dialog_NodeTree : Window
    {
        public DiaNode curNode;

        public Dialog_NodeTree(DiaNode node) { curNode = node; }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 200f), curNode.text);
            float y = inRect.y + 210f;
            foreach (DiaOption option in curNode.options.ToList())
            {
                if (Widgets.ButtonText(new Rect(inRect.x, y, inRect.width, 30f), option.Label, active: !option.disabled))
                {
                    option.action?.Invoke();
                    DiaNode next = option.link ?? option.linkLateBind?.Invoke();
                    if (next != null)
                        curNode = next;
                    else if (option.resolveTree)
                        Close();
                    return;
                }
                y += 34f;
            }
        }
    }

    public enum GizmoState { Clear }

    public struct GizmoRenderParms { }

    public struct GizmoResult
    {
        public GizmoResult(GizmoState state) { }
    }

    public abstract class Gizmo
    {
        public float Order;

        public virtual float GetWidth(float maxWidth) => 75f;

        public abstract GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms);
    }

    /// <summary>Draws the gizmos of the selected pawns in a row, in their order.</summary>
    public static class InspectGizmoGrid
    {
        public static List<Gizmo> DrawInspectGizmoGridFor(IEnumerable<object> selectedObjects)
        {
            Widgets.Drawn.Clear();
            TooltipHandler.Tips.Clear();
            List<Gizmo> gizmos = selectedObjects.OfType<Pawn>().SelectMany(p => p.GetGizmos()).OrderBy(g => g.Order).ToList();
            float x = 0f;
            foreach (Gizmo gizmo in gizmos)
            {
                gizmo.GizmoOnGUI(new Vector2(x, 0f), 1200f, default);
                // Gizmos go in one unbroken row; the game's grid wraps them onto further rows when
                // space runs out.
                x += gizmo.GetWidth(1200f) + 5f;
            }
            return gizmos;
        }
    }

    public class MessageTypeDef : Def { }

    public class LookTargets
    {
        public readonly List<Thing> targets = new List<Thing>();

        public LookTargets(Thing thing)
        {
            if (thing != null)
                targets.Add(thing);
        }

        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
    }

    public static class LookTargetsUtility
    {
        public static bool IsValid(this LookTargets targets) => targets != null && targets.targets.Any(t => !t.DestroyedOrNull());
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
        public bool historical;
    }

    public static class Messages
    {
        public static readonly List<Message> Live = new List<Message>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            Live.Add(new Message { text = text, def = def, lookTargets = lookTargets, historical = historical });

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>The growth tier box a child shows when selected.</summary>
    public class Gizmo_GrowthTier : Gizmo
    {
        private readonly Pawn child;

        public Gizmo_GrowthTier(Pawn child)
        {
            this.child = child;
            Order = -100f;
        }

        public override float GetWidth(float maxWidth) => 190f;

        public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
        {
            var rect = new Rect(topLeft.x, topLeft.y, GetWidth(maxWidth), 75f);
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, 24f), "StatsReport_GrowthTier".Translate() + ": " + child.ageTracker.GrowthTier);
            Widgets.FillableBar(new Rect(rect.x, rect.y + 30f, rect.width, 24f), child.ageTracker.PercentToNextGrowthTier, null, null, true);
            return new GizmoResult(GizmoState.Clear);
        }
    }
}
