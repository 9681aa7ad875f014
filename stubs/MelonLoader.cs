/*
 * Stand-in for MelonLoader: the mod base class with the loader's callbacks, the logger (standard
 * output), the preferences read from the [category] tables of UserData/MelonPreferences.cfg with
 * Tomlet, the user-data folder and the assembly attributes by which the loader finds a mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    // Names the games a mod is for; with no names it fits any game.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }

        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();
        public HarmonyLib.Harmony HarmonyInstance { get; }

        protected MelonMod() { HarmonyInstance = new HarmonyLib.Harmony(GetType().Assembly.FullName); }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.Out.WriteLine(text);
        public static void Warning(string text) => Console.Out.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.Out.WriteLine("[Error] " + text);

        /// <summary>
        /// The instance logger here adds no mod name to its lines, whereas MelonLoader's instance
        /// logger tags each line with the mod's name.
        /// </summary>
        public sealed class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);
            public void Warning(string text) => MelonLogger.Warning(text);
            public void Error(string text) => MelonLogger.Error(text);
        }
    }

    /// <summary>
    /// Nothing is ever written back to MelonPreferences.cfg in this stub, whereas MelonLoader saves
    /// its created categories and entries to that file.
    /// </summary>
    public static class MelonPreferences
    {
        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // The file is read when a category is created, so each load sees the file as it is then.
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            TomlTable table = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    TomlDocument doc = TomlParser.ParseFile(FilePath);
                    if (doc.ContainsKey(identifier)) table = doc.GetSubTable(identifier);
                }
            }
            catch (Exception e) { MelonLogger.Warning("Preferences file could not be read: " + e.Message); }
            return new MelonPreferences_Category(identifier, table);
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly TomlTable _table;
        public string Identifier { get; }

        internal MelonPreferences_Category(string identifier, TomlTable table) { Identifier = identifier; _table = table; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            T value = defaultValue;
            if (_table != null && _table.TryGetValue(identifier, out TomlValue raw))
            {
                try { value = TomletMain.To<T>(raw); }
                catch (Exception e) { MelonLogger.Warning("Preference " + Identifier + "." + identifier + " keeps its default: " + e.Message); }
            }
            return new MelonPreferences_Entry<T> { Value = value };
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
