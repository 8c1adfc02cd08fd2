// Stand-in for the host game: saving and loading IExposable objects as XML, in the game's three
// loading passes (LoadingVars, ResolvingCrossRefs, PostLoadInit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;
        private static readonly List<KeyValuePair<IExposable, XElement>> loaded = new List<KeyValuePair<IExposable, XElement>>();

        public static void SaveToFile(string path, string rootName, IExposable root)
        {
            mode = LoadSaveMode.Saving;
            try
            {
                curNode = new XElement(rootName);
                root.ExposeData();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XDocument(curNode).Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
            }
        }

        /// <summary>Loads into root and every deep object under it, pass by pass.</summary>
        public static void LoadFromFile(string path, IExposable root)
        {
            loaded.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                curNode = XDocument.Load(path).Root;
                RegisterLoaded(root);
                root.ExposeData();
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    for (int i = loaded.Count - 1; i >= 0; i--)
                    {
                        curNode = loaded[i].Value;
                        loaded[i].Key.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
                loaded.Clear();
            }
        }

        internal static void RegisterLoaded(IExposable obj) => loaded.Add(new KeyValuePair<IExposable, XElement>(obj, curNode));

        internal static void ExposeIn(XElement node, IExposable obj)
        {
            XElement parent = curNode;
            curNode = node;
            try
            {
                if (mode == LoadSaveMode.LoadingVars)
                    RegisterLoaded(obj);
                obj.ExposeData();
            }
            finally
            {
                curNode = parent;
            }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue))
                    Scribe.curNode.Add(new XElement(label, ParseHelper.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.curNode.Element(label);
                value = element == null ? defaultValue : (T)ParseHelper.FromString(element.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null)
                    Scribe.curNode.Add(new XElement(label, value.defName));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.curNode.Element(label);
                value = element == null ? null : (T)GenDefDatabase.GetDef(typeof(T), element.Value);
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>Saves the thing's id; the reference is found again among the maps' things.</summary>
        public static void Look<T>(ref T refee, string label) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null)
                    Scribe.curNode.Add(new XElement(label, refee.ThingID));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                string id = Scribe.curNode.Element(label)?.Value;
                // Only spawned pawns on the maps are searched here, while the game finds a
                // reference by its load ID among all registered referenceable objects.
                refee = id == null ? null : Find.Maps.SelectMany(m => m.mapPawns.AllPawnsSpawned).OfType<T>().FirstOrDefault(t => t.ThingID == id);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// LookMode.Reference has no branch of its own here. Such items are written and read as
        /// plain values, whereas the game saves their load IDs and resolves them in the
        /// cross-reference pass.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XElement element = new XElement(label);
                Scribe.curNode.Add(element);
                if (list == null)
                {
                    element.SetAttributeValue("IsNull", "True");
                    return;
                }
                foreach (T item in list)
                {
                    XElement li = new XElement("li");
                    element.Add(li);
                    if (lookMode == LookMode.Deep)
                    {
                        if (item.GetType() != typeof(T))
                            li.SetAttributeValue("Class", item.GetType().FullName);
                        Scribe.ExposeIn(li, (IExposable)item);
                    }
                    else
                        li.Value = item == null ? "null" : ParseHelper.ToText(item);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.curNode.Element(label);
                if (element == null || element.Attribute("IsNull") != null)
                {
                    list = null;
                    return;
                }
                list = new List<T>();
                foreach (XElement li in element.Elements("li"))
                {
                    if (lookMode == LookMode.Deep)
                    {
                        string className = li.Attribute("Class")?.Value;
                        Type type = className == null ? typeof(T) : GenTypes.GetTypeInAnyAssembly(className);
                        T item = (T)Activator.CreateInstance(type, ctorArgs);
                        Scribe.ExposeIn(li, (IExposable)item);
                        list.Add(item);
                    }
                    else if (lookMode == LookMode.Def)
                        list.Add((T)(object)GenDefDatabase.GetDef(typeof(T), li.Value));
                    else
                        list.Add((T)ParseHelper.FromString(li.Value, typeof(T)));
                }
            }
        }
    }
}
