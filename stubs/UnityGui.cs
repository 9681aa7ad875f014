/*
 * Stand-in for UnityEngine's immediate-mode GUI: fonts, styles and the drawing calls. Nothing is
 * drawn; each call is recorded in Drawn with the colour and font it had, so a host can show what an
 * OnGUI pass would have put on the screen.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1 }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        public sealed class Item
        {
            public string Kind, Text, Font;
            public Rect Rect;
            public Color Color;
        }

        public static readonly List<Item> Drawn = new List<Item>();
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture image)
            => Drawn.Add(new Item { Kind = "texture", Rect = position, Color = color, Text = image?.name });

        public static void Label(Rect position, string text, GUIStyle style)
            => Drawn.Add(new Item { Kind = "label", Rect = position, Color = new Color(color.r * style.normal.textColor.r, color.g * style.normal.textColor.g,
                color.b * style.normal.textColor.b, color.a * style.normal.textColor.a), Text = text, Font = style.font?.name ?? "default" });
    }
}
