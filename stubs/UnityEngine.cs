// Stand-in for the Unity engine (a host program, not rebuilt): only the members that src/ and
// example/ call. The host (example/Program.cs or a test) creates the objects, marks the keys
// pressed each frame in Input.keysDown, sets Time.deltaTime and sends the messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public class MonoBehaviour
	{
		// Calls the named method, private ones too, as the engine calls Start, Update, OnGUI and
		// OnDestroy; a behaviour without that method ignores the message.
		public void SendMessage(string methodName)
		{
			GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
		}
	}

	public class GameObject
	{
		public bool activeSelf = true;
		public readonly Renderer renderer = new Renderer();
		public readonly Transform transform = new Transform();

		public void SetActive(bool value) { activeSelf = value; }
	}

	public class Renderer { public readonly Material material = new Material(); }

	public class Material { public Texture2D mainTexture; }

	public class Transform
	{
		public System.Numerics.Quaternion rotation = System.Numerics.Quaternion.Identity;

		// Turns by Euler angles in degrees about the object's own axes (z, then x, then y).
		public void Rotate(Vector3 eulers)
		{
			rotation *= System.Numerics.Quaternion.CreateFromYawPitchRoll(eulers.y * Mathf.Deg2Rad, eulers.x * Mathf.Deg2Rad, eulers.z * Mathf.Deg2Rad);
		}
	}

	public enum TextureFormat { BGRA32 }

	[StructLayout(LayoutKind.Sequential)]
	public struct Color32
	{
		public byte r, g, b, a;
		public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public class Texture2D
	{
		public readonly int width, height;
		Color32[] pixels;
		// What the screen shows: the pixels set before the last Apply, row 0 first.
		public readonly Color32[] shown;

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
			shown = new Color32[width * height];
		}

		public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
		public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, pixels.Length); }
		public void Apply() { Array.Copy(pixels, shown, shown.Length); }
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static float Distance(Vector3 a, Vector3 b)
		{
			return MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
		}
	}

	public struct Rect { public Rect(float x, float y, float width, float height) { } }

	public static class Mathf
	{
		public const float Rad2Deg = 180f / MathF.PI;
		public const float Deg2Rad = MathF.PI / 180f;
		public static float Abs(float f) { return MathF.Abs(f); }
		public static float Atan2(float y, float x) { return MathF.Atan2(y, x); }
		public static float Round(float f) { return MathF.Round(f); }
	}

	public enum KeyCode { D = 100, I = 105 }

	public static class Input
	{
		// The keys the host marks as pressed in this frame.
		public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

		public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
	}

	public static class Time { public static float deltaTime; }

	public static class Debug { public static void Log(object message) { Console.WriteLine(message); } }

	public static class GUI { public static void Label(Rect position, string text) { Console.WriteLine(text); } }
}
