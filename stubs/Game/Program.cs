/*
 * Stand-in for the game's console start: `Game.exe <mod folder>...` loads the mods, then reads one
 * command a line from standard input. After a window command the game draws an input pass and a
 * display pass, and prints the top window's controls.
 */
using System;
using System.Globalization;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace StandIn
{
    public static class Program
    {
        public const int DefaultTileCount = 20000;

        public static void Main(string[] args)
        {
            ModLoader.Start(args);
            Console.WriteLine("Ready. Commands: open <type>, click <text> [#n], type <text>, range <min> <max>, world <seed> <pollution> [tiles], settle <faction>, newgame");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e);
                }
            }
        }

        public static void Run(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "open":
                    Type type = ModLoader.FindType(rest);
                    if (type == null)
                    {
                        Console.WriteLine("No type named " + rest);
                        return;
                    }
                    Find.WindowStack.Add((Window)Activator.CreateInstance(type));
                    break;
                case "click":
                    int n = 1;
                    if (words.Length > 2 && words.Last().StartsWith("#") && int.TryParse(words.Last().Substring(1), out n))
                        rest = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                    var button = Widgets.Drawn.Where(c => c.Kind == "Button" && c.Text == rest).Skip(n - 1).FirstOrDefault();
                    if (button == null)
                    {
                        Console.WriteLine($"No button \"{rest}\" #{n} on the top window");
                        return;
                    }
                    Widgets.PendingClick = button.Rect.center;
                    break;
                case "type":
                    Widgets.PendingText = rest;
                    break;
                case "range":
                    Widgets.PendingRange = new FloatRange(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "world":
                    WorldGenerator.GenerateWorld(words[1], float.Parse(words[2], CultureInfo.InvariantCulture), words.Length > 3 ? int.Parse(words[3]) : DefaultTileCount);
                    Find.WorldObjects.AllWorldObjects.OfType<MapParent>().ToList().ForEach(Print);
                    return;
                case "settle":
                    var faction = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.defName == rest);
                    var settlement = faction == null ? null : WorldGenerator.Settle(faction, false);
                    if (settlement == null) Console.WriteLine("No base founded for " + rest);
                    else Print(settlement);
                    return;
                case "newgame":
                    new Game().InitNewGame();
                    return;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    return;
            }
            Find.WindowStack.Draw();
            Find.WindowStack.Draw();
            var top = Find.WindowStack.Top;
            Console.WriteLine(top == null ? "(no window open)" : $"[{top.GetType().FullName}]");
            Widgets.Drawn.ForEach(control => Console.WriteLine("  " + control));
        }

        private static void Print(MapParent settlement)
        {
            var tile = Find.WorldGrid.Surface[settlement.Tile];
            Console.WriteLine($"Base {settlement.Faction.def.defName} tile {tile.tile} {tile.PrimaryBiome.defName} [{string.Join(", ", tile.Mutators)}]");
        }
    }
}
