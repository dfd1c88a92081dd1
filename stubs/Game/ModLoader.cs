/*
 * Stand-in for the game's start-up: loads the stand-in's Core defs and the given mod folders
 * (About, keyed translations, assemblies, defs), resolves def references, then runs the static
 * constructors of the mods' [StaticConstructorOnStartup] classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using UnityEngine;
using Verse;

namespace StandIn
{
    public static class ModLoader
    {
        private static readonly Dictionary<string, Assembly> modAssemblies = new Dictionary<string, Assembly>();
        private static readonly List<Action> pendingReferences = new List<Action>();

        public static void Start(IEnumerable<string> modFolders)
        {
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                modAssemblies.TryGetValue(new AssemblyName(e.Name).Name, out var loaded) ? loaded : null;

            var roots = modFolders.Select(Path.GetFullPath).ToList();
            var newAssemblies = new List<Assembly>();
            foreach (var root in roots)
            {
                var about = XDocument.Load(Path.Combine(root, "About", "About.xml")).Root;
                LoadedModManager.RunningMods.Add(new ModContentPack { PackageId = about.Element("packageId")?.Value, RootDir = root });
                // Keyed strings come only from the English folder, whereas the game reads the
                // Languages folder of the active language.
                foreach (var file in XmlFiles(Path.Combine(root, "Languages", "English", "Keyed")))
                    foreach (var entry in XDocument.Load(file).Root.Elements())
                        Translator.Keyed[entry.Name.LocalName] = entry.Value;
                foreach (var dll in Files(Path.Combine(root, "Assemblies"), "*.dll"))
                {
                    string name = AssemblyName.GetAssemblyName(dll).Name;
                    if (modAssemblies.ContainsKey(name)) continue;
                    modAssemblies[name] = Assembly.LoadFrom(dll);
                    newAssemblies.Add(modAssemblies[name]);
                }
            }

            // Defs are read once every assembly is loaded, since a mod's defs may be of another mod's types.
            LoadDefs(roots.Select(root => Path.Combine(root, "Defs")).Prepend(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Core", "Defs")));

            // Only [StaticConstructorOnStartup] classes are run here, whereas the game also
            // creates an instance of each mod's Mod subclass, before defs are loaded.
            foreach (var assembly in newAssemblies)
                foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>A type by full name from the game or a loaded mod.</summary>
        public static Type FindType(string name) => GameAndMods.Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

        private static IEnumerable<Assembly> GameAndMods => modAssemblies.Values.Prepend(typeof(Def).Assembly);

        private static IEnumerable<string> XmlFiles(string folder) => Files(folder, "*.xml", SearchOption.AllDirectories);

        private static IEnumerable<string> Files(string folder, string pattern, SearchOption option = SearchOption.TopDirectoryOnly) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, pattern, option).OrderBy(f => f) : Enumerable.Empty<string>();

        /// <summary>Reads every def file under the folders, then resolves the references by defName.</summary>
        private static void LoadDefs(IEnumerable<string> folders)
        {
            // Defs are read straight from the Defs folders, so no XML patches are applied and no
            // version or load folders are chosen, as the game does before parsing.
            var defTypes = GameAndMods.SelectMany(a => a.GetTypes()).Where(t => typeof(Def).IsAssignableFrom(t)).ToList();
            foreach (var file in folders.SelectMany(XmlFiles))
            {
                // XML attributes are not read, so Name/ParentName inheritance is not applied as in
                // the game, and a def marked Abstract is added like any other.
                foreach (var element in XDocument.Load(file).Root.Elements())
                {
                    string typeName = element.Name.LocalName;
                    Type type = defTypes.FirstOrDefault(t => t.Name == typeName || t.FullName == typeName);
                    if (type == null)
                    {
                        Log.Error($"Could not find a def type named {typeName} in {file}");
                        continue;
                    }
                    var def = Parse(type, element);
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { def });
                }
            }
            pendingReferences.ForEach(resolve => resolve());
            pendingReferences.Clear();
        }

        private static object Parse(Type type, XElement element)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            string text = element.Value.Trim();
            if (type == typeof(string)) return element.Value;
            if (type == typeof(FloatRange)) return FloatRange.FromString(text);
            if (type == typeof(Vector2))
            {
                var xy = text.Trim('(', ')').Split(',');
                return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            }
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type itemType = type.GetGenericArguments()[0];
                var items = element.Elements("li").ToList();
                if (typeof(Def).IsAssignableFrom(itemType))
                    pendingReferences.Add(() => items.Select(li => Resolve(itemType, li.Value.Trim())).Where(d => d != null).ToList().ForEach(d => list.Add(d)));
                else
                    items.ForEach(li => list.Add(Parse(itemType, li)));
                return list;
            }

            var obj = Activator.CreateInstance(type);
            foreach (var child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                    Log.Error($"{type.Name} has no field {child.Name.LocalName}");
                else if (typeof(Def).IsAssignableFrom(field.FieldType))
                    pendingReferences.Add(() => field.SetValue(obj, Resolve(field.FieldType, child.Value.Trim())));
                else
                    field.SetValue(obj, Parse(field.FieldType, child));
            }
            return obj;
        }

        private static object Resolve(Type defType, string defName)
        {
            var def = typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });
            if (def == null) Log.Error($"Could not resolve a reference to {defType.Name} named {defName}");
            return def;
        }
    }
}
