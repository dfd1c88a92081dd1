/*
 * Stand-in for the game's core (namespace Verse): defs and their database, logging, keyed
 * translations, the running mod list, the global finders, randomness, curves, the def XML saver
 * and player messages. Written from what the mods call; output goes to standard output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public class Def
    {
        public string defName;
        public string label;

        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);

        public override string ToString() => defName;
    }

    public class DefModExtension
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;
        public static IEnumerable<T> AllDefs => defs;

        /// <summary>A def with the same defName replaces the one before it.</summary>
        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public static class Translator
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static string Translate(this string key) => Keyed.TryGetValue(key, out var text) ? text : key;
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical) => Console.WriteLine($"Message ({def.defName}): {text}");
    }

    public enum ToStringStyle
    {
        FloatTwo
    }

    public struct FloatRange
    {
        public float min, max;

        public FloatRange(float min, float max) { this.min = min; this.max = max; }

        public bool Includes(float val) => val >= min && val <= max;

        /// <summary>Reads the "min~max" form that ToString writes.</summary>
        public static FloatRange FromString(string s)
        {
            var parts = s.Split('~');
            float min = float.Parse(parts[0], CultureInfo.InvariantCulture);
            return new FloatRange(min, parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : min);
        }

        public override string ToString() => min.ToString(CultureInfo.InvariantCulture) + "~" + max.ToString(CultureInfo.InvariantCulture);
    }

    public class ModContentPack
    {
        public string PackageId;
        public string RootDir;
    }

    public static class LoadedModManager
    {
        /// <summary>
        /// A public list so the loader can add to it, whereas the game hands out its running mods
        /// read-only.
        /// </summary>
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
    }

    public static class ModsConfig
    {
        // The expansion is paid content that this stand-in does not have, so it is never active.
        private static bool odysseyActive = false;

        public static bool OdysseyActive => odysseyActive;
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
        /// <summary>
        /// Settable so world generation can put its world in place, whereas the game's Find.World
        /// has no setter and reads the current game's world.
        /// </summary>
        public static World World { get; set; }
        public static WorldGrid WorldGrid => World?.grid;
        public static WorldObjectsHolder WorldObjects => World?.worldObjects;
        public static FactionManager FactionManager => World?.factionManager;
    }

    public class Game
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitNewGame()
        {
            // Only logs a line, whereas the game's InitNewGame generates the starting map and
            // starts play.
            Log.Message("New game started.");
        }
    }

    public static class Rand
    {
        /// <summary>
        /// Built on System.Random, so a given seed yields other numbers than the game's own
        /// generator gives for the same seed.
        /// </summary>
        private static System.Random random = new System.Random();

        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static int Range(int min, int maxExclusive) => random.Next(min, maxExclusive);
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IList<T> list) => list[Rand.Range(0, list.Count)];

        public static bool TryRandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weightSelector, out T result)
        {
            var weighted = source.Select(e => (e, w: weightSelector(e))).Where(p => p.w > 0f).ToList();
            result = default;
            if (weighted.Count == 0) return false;
            float pick = Rand.Value * weighted.Sum(p => p.w);
            foreach (var (e, w) in weighted)
            {
                result = e;
                if ((pick -= w) < 0f) break;
            }
            return true;
        }
    }

    /// <summary>Points as (x, y), sorted by x; evaluates linearly between them and flat beyond.</summary>
    public class SimpleCurve
    {
        public List<Vector2> points = new List<Vector2>();

        public float Evaluate(float x)
        {
            if (points.Count == 0) return 0f;
            if (x <= points[0].x) return points[0].y;
            for (int i = 1; i < points.Count; i++)
            {
                Vector2 a = points[i - 1], b = points[i];
                if (x <= b.x) return a.y + (b.y - a.y) * (x - a.x) / (b.x - a.x);
            }
            return points[points.Count - 1].y;
        }
    }

    /// <summary>Writes objects in the shape the def loader reads back.</summary>
    public static class DirectXmlSaver
    {
        public static XElement XElementFromObject(object obj, Type type) => Fields(new XElement(type.Name), obj);

        private static XElement Element(string name, object value)
        {
            var element = new XElement(name);
            switch (value)
            {
                case Def def:
                    element.Value = def.defName;
                    break;
                case string _:
                case FloatRange _:
                case IConvertible _:
                    element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
                case IEnumerable items:
                    foreach (var item in items)
                        if (item != null) element.Add(Element("li", item));
                    break;
                default:
                    Fields(element, value);
                    break;
            }
            return element;
        }

        /// <summary>A child per public field that has a value.</summary>
        private static XElement Fields(XElement element, object obj)
        {
            foreach (var field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var fieldValue = field.GetValue(obj);
                if (fieldValue != null) element.Add(Element(field.Name, fieldValue));
            }
            return element;
        }
    }
}
