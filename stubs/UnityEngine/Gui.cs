// Stand-in for the engine's immediate-mode GUI and keyboard: nothing is drawn. Each frame records
// what was laid out, and the host can say which labelled control the user clicks next, which
// slider the user drags next and to what value, or which keys are pressed this frame, as a mouse
// and keyboard would.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode { LeftAlt, RightAlt, F7 }

	public static class Input
	{
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
		public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) down.Add(k); }
		public static bool GetKey(KeyCode key) { return down.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
		internal static void EndFrame() { down.Clear(); }
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);
		static string click, drag;
		static float dragTo;
		public static bool enabled { get; set; } = true;
		// What the last OnGUI pass laid out, one line a control.
		public static readonly List<string> Drawn = new List<string>();

		// The next control drawn with this label, while enabled, takes a click.
		public static void Click(string label) { click = label; }

		// The next slider drawn, while enabled, just after a label that starts with this text is
		// dragged to this value, held within the slider's ends.
		public static void Drag(string label, float value) { drag = label; dragTo = value; }

		internal static void BeginFrame() { Drawn.Clear(); enabled = true; }

		internal static bool Clicked(string kind, string label)
		{
			Drawn.Add(kind + (enabled ? " " : " (greyed) ") + label);
			if (!enabled || click == null || click != label) return false;
			click = null;
			return true;
		}

		internal static float Dragged(float value, float min, float max)
		{
			string before = Drawn.Count > 0 ? Drawn[Drawn.Count - 1] : "";
			Drawn.Add("Slider " + value);
			if (!enabled || drag == null || !before.StartsWith("Label " + drag)) return value;
			drag = null;
			return Mathf.Clamp(dragTo, min, max);
		}
	}

	public static class GUILayout
	{
		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
		{
			GUI.Drawn.Add("Window " + text);
			func(id);
			return screenRect;
		}

		public static void Label(string text) { GUI.Drawn.Add("Label " + text); }
		public static bool Button(string text) { return GUI.Clicked("Button", text); }
		public static bool Toggle(bool value, string text) { return GUI.Clicked("Toggle " + (value ? "[x]" : "[ ]"), text) ? !value : value; }

		public static float HorizontalSlider(float value, float leftValue, float rightValue)
		{
			return GUI.Dragged(value, leftValue, rightValue);
		}

		public static int Toolbar(int selected, string[] texts)
		{
			for (int i = 0; i < texts.Length; i++)
				if (GUI.Clicked(i == selected ? "Option [x]" : "Option [ ]", texts[i])) selected = i;
			return selected;
		}
	}
}
