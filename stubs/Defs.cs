// Stand-in for the host game: defs, the def database, DefOf binding and the def XML loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public ModContentPack modContentPack;

        public TaggedString LabelCap => label.NullOrEmpty() ? (TaggedString)defName : (TaggedString)label.CapitalizeFirst();

        public virtual void ResolveReferences() { }

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static List<T> AllDefsListForReading => defs;
        public static IEnumerable<T> AllDefs => defs;

        /// <summary>
        /// A def whose defName is already stored silently replaces the old one here; the game
        /// instead logs a duplicate-name error and keeps both, renaming the newcomer.
        /// </summary>
        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out T old))
                defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
                Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    /// <summary>Non-generic access to the def databases, keyed by def type.</summary>
    public static class GenDefDatabase
    {
        public static Def GetDef(Type defType, string defName)
        {
            for (Type t = defType; t != null && typeof(Def).IsAssignableFrom(t); t = t.BaseType)
            {
                Type db = typeof(DefDatabase<>).MakeGenericType(t);
                if (db.GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName }) is Def def && defType.IsInstanceOfType(def))
                    return def;
            }
            return null;
        }

        public static void AddDef(Def def)
        {
            for (Type t = def.GetType(); t != typeof(object); t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
        }

        public static IEnumerable<Def> AllDefs(Type defType)
        {
            return ((System.Collections.IEnumerable)typeof(DefDatabase<>).MakeGenericType(defType).GetProperty("AllDefs").GetValue(null)).Cast<Def>();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        public static void RebindAllDefOfs()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    Def def = GenDefDatabase.GetDef(field.FieldType, field.Name);
                    if (def == null)
                        Log.Error("DefOf " + type.Name + "." + field.Name + " found no def");
                    field.SetValue(null, def);
                }
            }
        }
    }

    public static class GenTypes
    {
        public static IEnumerable<Assembly> AllAssemblies => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);

        public static IEnumerable<Type> AllTypes => AllAssemblies.SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        });

        public static Type GetTypeInAnyAssembly(string name)
        {
            return AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld" || t.Namespace == "Verse.AI"))
                ?? AllTypes.FirstOrDefault(t => t.Name == name);
        }
    }

    /// <summary>
    /// Reads def XML: each child of the root is a def whose element name is its type, each child
    /// element a field. Lists use li elements, a Class attribute picks a subclass, and def
    /// references are names resolved once every file is read.
    /// </summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadDefsFromFolder(string folder, ModContentPack pack)
        {
            if (!Directory.Exists(folder))
                return;
            // Name, ParentName and Abstract attributes get no handling here, so no def inherits
            // fields from another and abstract entries are loaded as ordinary defs, unlike the
            // game's loader, which resolves inheritance first and skips abstract nodes.
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    Type type = GenTypes.GetTypeInAnyAssembly(element.Name.LocalName);
                    if (type == null || !typeof(Def).IsAssignableFrom(type))
                    {
                        Log.Error("No def type " + element.Name.LocalName + " in " + file);
                        continue;
                    }
                    Def def = (Def)ObjectFromXml(element, type);
                    def.modContentPack = pack;
                    GenDefDatabase.AddDef(def);
                }
            }
        }

        public static void ResolveCrossReferences()
        {
            foreach (Action resolve in crossRefs)
                resolve();
            crossRefs.Clear();
        }

        public static object ObjectFromXml(XElement element, Type type)
        {
            XAttribute classAttr = element.Attribute("Class");
            if (classAttr != null)
                type = GenTypes.GetTypeInAnyAssembly(classAttr.Value) ?? type;
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error("No field " + child.Name.LocalName + " in " + type.Name);
                    continue;
                }
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    string name = child.Value.Trim();
                    crossRefs.Add(() => field.SetValue(obj, GenDefDatabase.GetDef(field.FieldType, name)));
                }
                else
                    field.SetValue(obj, ValueFromXml(child, field.FieldType));
            }
            return obj;
        }

        private static object ValueFromXml(XElement element, Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XElement li in element.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Count;
                        string name = li.Value.Trim();
                        list.Add(null);
                        crossRefs.Add(() => list[index] = GenDefDatabase.GetDef(itemType, name));
                    }
                    else
                        list.Add(ValueFromXml(li, itemType));
                }
                return list;
            }
            if (type == typeof(string) || type == typeof(Type) || type.IsPrimitive || type.IsEnum || Nullable.GetUnderlyingType(type) != null)
                return ParseHelper.FromString(element.Value.Trim(), type);
            return ObjectFromXml(element, type);
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string text, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return text.NullOrEmpty() ? null : FromString(text, underlying);
            if (type == typeof(string))
                return text;
            if (type == typeof(Type))
                return GenTypes.GetTypeInAnyAssembly(text);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string ToText(object value)
        {
            if (value is float f)
                return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is Def def)
                return def.defName;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
