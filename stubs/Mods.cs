// Stand-in for the host game: mod folders, mod classes and their settings, and the loader that
// reads the game's data and each mod's folder the way the game does at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly List<Assembly> assemblies;
        public string Name;

        /// <summary>A mod folder; its name comes from About/About.xml.</summary>
        public ModContentPack(string rootDir, params Assembly[] assemblies)
        {
            RootDir = Path.GetFullPath(rootDir);
            this.assemblies = assemblies.ToList();
            string about = Path.Combine(RootDir, "About", "About.xml");
            if (File.Exists(about))
            {
                XElement root = XDocument.Load(about).Root;
                Name = root.Element("name")?.Value;
            }
            Name = Name ?? Path.GetFileName(RootDir);
        }

        public string FolderName => Path.GetFileName(RootDir);
    }

    public static class ModsConfig
    {
        /// <summary>The child-growth expansion is always active in the stand-in.</summary>
        public static bool BiotechActive => true;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        public Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.FolderName, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();

        public virtual string SettingsCategory() => string.Empty;

        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.FolderName, Mod.GetType().Name, this);
    }

    public static class GenFilePaths
    {
        /// <summary>Where the game keeps configs and saves; a run may point it elsewhere.</summary>
        public static string SaveDataFolderPath = Path.Combine(Path.GetTempPath(), "GameStandIn");

        public static string ConfigFolderPath => Folder("Config");
        public static string SavedGamesFolderPath => Folder("Saves");

        private static string Folder(string name)
        {
            string path = Path.Combine(SaveDataFolderPath, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string SettingsFilePath(string modFolder, string modClass) =>
            Path.Combine(ConfigFolderPath, "Mod_" + modFolder + "_" + modClass + ".xml");
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        /// <summary>
        /// What the game does at start: reads the game's own data folder and each mod folder
        /// (defs, keyed strings), resolves def references, binds DefOf classes and then
        /// constructs every Mod subclass found in a mod's assemblies with its content pack.
        /// The game starts once a process, so later calls do nothing.
        /// </summary>
        public static void LoadAllPlayData(params ModContentPack[] mods)
        {
            if (RunningMods.Count > 0)
                return;
            string gameData = Path.Combine(Path.GetDirectoryName(typeof(Def).Assembly.Location), "Data");
            DirectXmlLoader.LoadDefsFromFolder(Path.Combine(gameData, "Defs"), null);
            LanguageDatabase.LoadKeyed(gameData);
            foreach (ModContentPack mod in mods)
            {
                RunningMods.Add(mod);
                DirectXmlLoader.LoadDefsFromFolder(Path.Combine(mod.RootDir, "Defs"), mod);
                LanguageDatabase.LoadKeyed(mod.RootDir);
            }
            DirectXmlLoader.ResolveCrossReferences();
            foreach (Type defType in GenTypes.AllTypes.Where(t => typeof(Def).IsAssignableFrom(t) && !t.IsAbstract))
            {
                foreach (Def def in GenDefDatabase.AllDefs(defType).Where(d => d.GetType() == defType))
                    def.ResolveReferences();
            }
            DefOfHelper.RebindAllDefOfs();
            foreach (ModContentPack mod in mods)
            {
                foreach (Type type in mod.assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                    ModHandles.Add((Mod)Activator.CreateInstance(type, mod));
            }
        }

        public static T ReadModSettings<T>(string modFolder, string modClass) where T : ModSettings, new()
        {
            T settings = new T();
            string path = GenFilePaths.SettingsFilePath(modFolder, modClass);
            if (File.Exists(path))
                Scribe.LoadFromFile(path, settings);
            return settings;
        }

        public static void WriteModSettings(string modFolder, string modClass, ModSettings settings)
        {
            Scribe.SaveToFile(GenFilePaths.SettingsFilePath(modFolder, modClass), "SettingsBlock", settings);
        }
    }
}
