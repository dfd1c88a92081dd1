/*
 * Stand-in for the game's immediate-mode windows (namespace Verse): a window stack that draws its
 * windows on each pass, and widgets that record what the top window drew (kind, text or value,
 * rect on screen). Input waits in Widgets until the next pass: a click is taken by the first
 * button drawn whose rect holds it, typed text is what the first text field returns, and a drag
 * sets the first float range.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public abstract class Window
    {
        public const float Margin = 18f;

        public bool doCloseX;
        /// <summary>
        /// The stub never reads closeOnAccept or closeOnCancel and handles no keys, unlike the
        /// game, where Enter or Escape closes a window whose flag allows it.
        /// </summary>
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        /// <summary>
        /// This removes the window from the list directly. The game's Close goes through the window
        /// stack, which also calls the window's PreClose and PostClose; this stub has neither hook.
        /// </summary>
        public void Close() => Find.WindowStack.Windows.Remove(this);
    }

    public class WindowStack
    {
        /// <summary>
        /// This is a fixed screen size, where the game centers windows on the real screen size.
        /// </summary>
        public const float ScreenWidth = 1920f, ScreenHeight = 1080f;

        public readonly List<Window> Windows = new List<Window>();

        public Window Top => Windows.LastOrDefault();

        public void Add(Window window)
        {
            Vector2 size = window.InitialSize;
            window.windowRect = new Rect((ScreenWidth - size.x) / 2f, (ScreenHeight - size.y) / 2f, size.x, size.y);
            Windows.Add(window);
        }

        /// <summary>One GUI pass: every open window draws, and only the top one takes input.</summary>
        public void Draw()
        {
            Window top = Top;
            Widgets.Drawn = new List<Widgets.Control>();
            foreach (var window in Windows.ToList())
            {
                Widgets.BeginWindow(window, window == top);
                Rect inner = new Rect(0f, 0f, window.windowRect.width - 2 * Window.Margin, window.windowRect.height - 2 * Window.Margin);
                window.DoWindowContents(inner);
                if (window.doCloseX && Widgets.ButtonText(new Rect(inner.width + Window.Margin - 26f, 4f - Window.Margin, 22f, 22f), "Close"))
                    window.Close();
            }
            Widgets.BeginWindow(null, false);
            Widgets.PendingClick = null;
            Widgets.PendingText = null;
            Widgets.PendingRange = null;
        }
    }

    public static class Widgets
    {
        public class Control
        {
            public string Kind, Text;
            public Rect Rect;

            public override string ToString() => $"{Kind} \"{Text}\" {Rect}";
        }

        /// <summary>What the top window drew on the last pass.</summary>
        public static List<Control> Drawn = new List<Control>();
        public static Vector2? PendingClick;
        public static string PendingText;
        public static FloatRange? PendingRange;

        private static List<Control> recording;
        private static bool takesInput;
        private static Vector2 origin;
        private static readonly Stack<Vector2> scrollOrigins = new Stack<Vector2>();

        internal static void BeginWindow(Window window, bool top)
        {
            takesInput = top;
            recording = top ? Drawn : null;
            origin = window == null ? Vector2.zero : window.windowRect.position + new Vector2(Window.Margin, Window.Margin);
            scrollOrigins.Clear();
        }

        private static Rect Record(string kind, Rect rect, string text)
        {
            var onScreen = new Rect(rect.x + origin.x, rect.y + origin.y, rect.width, rect.height);
            recording?.Add(new Control { Kind = kind, Text = text, Rect = onScreen });
            return onScreen;
        }

        public static void Label(Rect rect, string label)
        {
            Record(GUI.color.Equals(Color.white) ? "Label" : "Label " + GUI.color, rect, label);
        }

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            Rect onScreen = Record("Button", rect, label);
            if (!takesInput || PendingClick == null || !onScreen.Contains(PendingClick.Value)) return false;
            PendingClick = null;
            return true;
        }

        public static string TextField(Rect rect, string text)
        {
            if (takesInput && PendingText != null)
            {
                text = PendingText;
                PendingText = null;
            }
            Record("TextField", rect, text);
            return text;
        }

        public static void FloatRange(Rect rect, int id, ref FloatRange range, float min = 0f, float max = 1f, string labelKey = null, ToStringStyle valueStyle = ToStringStyle.FloatTwo)
        {
            if (takesInput && PendingRange != null)
            {
                FloatRange dragged = PendingRange.Value;
                range = new FloatRange(System.Math.Max(min, dragged.min), System.Math.Min(max, dragged.max));
                PendingRange = null;
            }
            Record("FloatRange", rect, range.min.ToString("0.00", CultureInfo.InvariantCulture) + "~" + range.max.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// This only records the texture's name and ignores scale, while the game draws the texture
        /// scaled by it.
        /// </summary>
        public static void DrawTextureFitted(Rect rect, Texture texture, float scale)
        {
            Record("Texture", rect, texture.name);
        }

        /// <summary>What is drawn until EndScrollView is offset by the view rect and the scroll position.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            scrollOrigins.Push(origin);
            origin = origin + outRect.position - viewRect.position - scrollPosition;
        }

        public static void EndScrollView()
        {
            origin = scrollOrigins.Pop();
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public System.Action action;

        public FloatMenuOption(string label, System.Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>Shows its options as buttons; choosing one closes the menu and runs its action.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 2 * Margin);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 28f), options[i].Label))
                {
                    Close();
                    options[i].action();
                }
            }
        }
    }
}
