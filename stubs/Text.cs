// Stand-in for the host game: keyed translations, tagged strings and the string and collection
// helpers that the mod's code calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string text) { rawText = text; }

        public string RawText => rawText ?? string.Empty;
        public static TaggedString Empty => new TaggedString(string.Empty);

        /// <summary>
        /// Resolve returns the raw text unchanged, so nothing here is colored or reformatted; in
        /// the game it turns the string's tags into rich-text markup.
        /// </summary>
        public string Resolve() => RawText;
        public override string ToString() => RawText;

        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>Reads every Keyed file of the English language folder under root.</summary>
        public static void LoadKeyed(string root)
        {
            string folder = Path.Combine(root, "Languages", "English", "Keyed");
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                    keyed[element.Name.LocalName] = element.Value;
            }
        }
    }

    public static class Translator
    {
        public static TaggedString Translate(this string key)
        {
            return key != null && LanguageDatabase.keyed.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>Fills {LABEL} and {index} with each argument; a pawn shows its short label.</summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = key.Translate().RawText;
            for (int i = 0; i < args.Length; i++)
            {
                string value = ArgText(args[i].arg);
                if (args[i].label != null)
                    text = Regex.Replace(text, "\\{" + Regex.Escape(args[i].label) + "\\}", value.Replace("$", "$$"), RegexOptions.IgnoreCase);
                text = text.Replace("{" + i + "}", value);
            }
            return text;
        }

        private static string ArgText(object arg)
        {
            switch (arg)
            {
                case null: return string.Empty;
                case Thing thing: return thing.LabelShort;
                case TaggedString tagged: return tagged.Resolve();
                default: return ParseHelper.ToText(arg);
            }
        }

        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class ColoredText
    {
        public static readonly Color TipSectionTitleColor = new Color(0.9f, 0.9f, 0.3f);

        public static TaggedString Colorize(this TaggedString text, Color color)
        {
            string hex = string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(c => Mathf.RoundToInt(c * 255f).ToString("X2")));
            return "<color=#" + hex + ">" + text.RawText + "</color>";
        }
    }

    public static class GenText
    {
        /// <summary>Width is measured as seven units a character; cut text ends with "...".</summary>
        public const float CharWidth = 7f;

        public static string Truncate(this string str, float width)
        {
            int max = Math.Max(0, (int)(width / CharWidth));
            if (str == null || str.Length <= max)
                return str;
            return max <= 3 ? str.Substring(0, max) : str.Substring(0, max - 3) + "...";
        }

        public static string ClampTextWithEllipsis(this Rect rect, string text) => text.Truncate(rect.width);

        public static string CapitalizeFirst(this string str)
        {
            return str.NullOrEmpty() ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);
        }

        public static bool NullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static string ToStringPercent(this float f) => f.ToStringPercent("F0");

        public static string ToStringPercent(this float f, string format)
        {
            return (f * 100f).ToString(format, CultureInfo.InvariantCulture) + "%";
        }

        public static string ToCommaList(this IEnumerable<string> items, bool useAnd = false)
        {
            List<string> list = items.Where(s => !s.NullOrEmpty()).ToList();
            if (list.Count == 0)
                return string.Empty;
            if (!useAnd || list.Count == 1)
                return string.Join(", ", list);
            return string.Join(", ", list.Take(list.Count - 1)) + " and " + list[list.Count - 1];
        }

        public static string ToLineList(this IEnumerable<string> items, string prefix)
        {
            return string.Join("\n", items.Select(s => prefix + s));
        }
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> list = source.ToList();
            return list[Rand.Range(0, list.Count)];
        }

        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            List<T> list = source?.ToList();
            return list.NullOrEmpty() ? fallback : list.RandomElement();
        }

        /// <summary>Draws one element with chance in proportion to its weight.</summary>
        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weightSelector)
        {
            List<T> list = source.ToList();
            float total = list.Sum(weightSelector);
            float roll = Rand.Value * total;
            foreach (T item in list)
            {
                roll -= weightSelector(item);
                if (roll < 0f)
                    return item;
            }
            return list[list.Count - 1];
        }
    }

    /// <summary>Random numbers from one seedable generator, so a run with the same seed repeats.</summary>
    public static class Rand
    {
        private static System.Random random = new System.Random(0);

        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : random.Next(min, maxExclusive);
        public static float Range(float min, float max) => min + Value * (max - min);
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Message(string text) => Messages.Add(text);
        /// <summary>
        /// Warnings and errors go to standard error and are not kept in Messages, while the game
        /// writes all three kinds to its own log.
        /// </summary>
        public static void Warning(string text) => Console.Error.WriteLine(text);
        public static void Error(string text) => Console.Error.WriteLine(text);
    }
}
