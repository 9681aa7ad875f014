/*
 * Looks up runtime types by simple or full name across every loaded assembly, trying game and
 * wrapper assemblies before engine assemblies and the rest, and returns the first match that fits
 * an optional base type. Find limits results to Component subclasses and logs each first hit,
 * while FindAny takes any base and keys its cache on both name and base. Only successful lookups
 * are cached, so a miss scans all assemblies again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;

namespace Weapons
{
    internal static class Il2CppTypeFinder
    {
        private static readonly Dictionary<string, Type> _cache = new Dictionary<string, Type>();
        private static readonly Dictionary<string, Type> _anyCache = new Dictionary<string, Type>();

        public static Type Find(string className)
        {
            if (_cache.TryGetValue(className, out Type hit)) return hit;
            Type found = FindInternal(className, typeof(UnityEngine.Component));
            if (found != null)
            {
                _cache[className] = found;
                MelonLogger.Msg("[InteropType] " + className + " = " + found.AssemblyQualifiedName);
            }
            return found;
        }

        public static Type FindAny(string nameOrFullName, Type requiredBase = null)
        {
            // The base type is part of the key, so one name can resolve differently per base;
            // AudioClip with base UnityEngine.Object gives key "AudioClip|UnityEngine.Object".
            string key = nameOrFullName + "|" + (requiredBase == null ? "" : requiredBase.FullName);
            if (_anyCache.TryGetValue(key, out Type hit)) return hit;
            Type found = FindInternal(nameOrFullName, requiredBase);
            if (found != null) _anyCache[key] = found;
            return found;
        }

        // nameOrFullName: простое (`AudioClip`) или полное (`UnityEngine.AudioClip`) имя;
        // имя с точкой сравнивается с FullName, иначе с Name.
        // requiredBase — необязательный базовый тип, отсеивающий типы с тем же именем.
        private static Type FindInternal(string nameOrFullName, Type requiredBase)
        {
            bool full = nameOrFullName.IndexOf('.') >= 0;
            var asms = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            // Сначала игровая сборка, затем Il2Cpp-обёртки, затем UnityEngine, затем остальное.
            asms.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
            foreach (Assembly a in asms)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                catch { continue; }
                foreach (Type t in types)
                {
                    if (t == null) continue;
                    bool match = full ? t.FullName == nameOrFullName : t.Name == nameOrFullName;
                    if (!match) continue;
                    // A name match with the wrong base does not end the search; later types and
                    // assemblies are still checked.
                    if (requiredBase == null || requiredBase.IsAssignableFrom(t)) return t;
                }
            }
            return null;
        }

        // 0 — игровой код, 1 — Il2Cpp-обёртки и сетевые сборки, 2 — UnityEngine,
        // 3 — всё остальное.
        private static int Rank(Assembly a)
        {
            string n = a.GetName().Name ?? "";
            if (n == "Assembly-CSharp" || n == "Il2CppAssembly-CSharp") return 0;
            // Any name starting with Il2Cpp lands here, except the game assembly, which already
            // returned 0.
            if (n.StartsWith("Il2Cpp") || n.Contains("Mirror") || n.Contains("Network")) return 1;
            if (n.StartsWith("UnityEngine") || n.StartsWith("Unity.")) return 2;
            return 3;
        }
    }
}
