// Stand-in for Unity's immediate-mode GUI, screen and keyboard (GUI, GUIStyle, Screen, Input).
// Nothing is drawn: each frame's labels and buttons are recorded in Engine.Drawn, and a button is
// clicked when the host clicked its text (Engine.Click).
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum KeyCode { None = 0, F6 = 287 }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => (alignment, fontSize, fontStyle, normal.textColor) = (other.alignment, other.fontSize, other.fontStyle, other.normal.textColor);
    }

    public class GUISkin { public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } }; }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Drawn.Add("label: " + text);

        public static bool Button(Rect position, string text)
        {
            Engine.Drawn.Add("button: " + text);
            return Engine.Clicks.Remove(text);
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        /// <summary>True in the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Engine.Down.Contains(key);
    }
}
