// Stand-in for UnityEngine (Unity 6): the immediate-mode GUI types the project calls; nothing is drawn, GUI keeps the text drawn in the last frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // Height of the text laid out at this width: characters half the font size wide, lines 1.2 font sizes tall, 6 px padding top and bottom.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            float charWidth = size * 0.5f;
            int perLine = Math.Max(1, (int)((width - 12f) / charWidth));
            int lines = 0;
            foreach (string line in (content.text ?? "").Split('\n'))
            {
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            }
            return lines * size * 1.2f + 12f;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin { name = "Default" };

        // The texts drawn in this frame's OnGUI, in order; cleared before it.
        internal static readonly List<string> s_Drawn = new List<string>();

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            s_Drawn.Add(content.text);
        }
    }
}
