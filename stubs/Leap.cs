// Stand-in for the Leap Motion device and its SDK (a device, not rebuilt): only the members that
// src/ calls. The two camera images come from left.pgm and right.pgm (binary 8-bit PGM, P5) in the
// folder named by the environment variable LEAP_IMAGES; without both the device is not connected.
// The cameras are ideal pinholes: a pixel's ray slope is (pixel / size - 0.5) x 8 on each axis.
using System;
using System.IO;
using System.Text;

namespace Leap
{
	public struct Vector
	{
		public float x, y, z;
		public Vector(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	}

	public class Image
	{
		public int Width, Height;
		public byte[] Data;

		// Pixel to ray slope.
		public Vector Rectify(Vector pixel)
		{
			return new Vector((pixel.x / Width - 0.5f) * 8, (pixel.y / Height - 0.5f) * 8, 0);
		}

		// Ray slope to pixel, the inverse of Rectify.
		public Vector Warp(Vector slope)
		{
			return new Vector((slope.x / 8 + 0.5f) * Width, (slope.y / 8 + 0.5f) * Height, 0);
		}

		internal static Image Read(string folder, string name)
		{
			string path = folder == null ? null : Path.Combine(folder, name);
			if (path == null || !File.Exists(path))
				return null;
			byte[] file = File.ReadAllBytes(path);
			string[] header = new string[4];
			int pos = 0;
			for (int i = 0; i < 4; i++) {
				while (file[pos] == '#' || char.IsWhiteSpace((char)file[pos]))
					pos = file[pos] == '#' ? Array.IndexOf(file, (byte)'\n', pos) : pos + 1;
				int start = pos;
				while (!char.IsWhiteSpace((char)file[pos]))
					pos++;
				header[i] = Encoding.ASCII.GetString(file, start, pos - start);
			}
			if (header[0] != "P5" || header[3] != "255")
				throw new InvalidDataException(path + " is not a binary 8-bit PGM");
			Image image = new Image { Width = int.Parse(header[1]), Height = int.Parse(header[2]) };
			image.Data = new byte[image.Width * image.Height];
			Array.Copy(file, pos + 1, image.Data, 0, image.Data.Length);
			return image;
		}
	}

	public class Frame
	{
		public Image[] Images = new Image[0];
	}

	public class Listener
	{
		public virtual void OnInit(Controller controller) { }
		public virtual void OnConnect(Controller controller) { }
		public virtual void OnDisconnect(Controller controller) { }
		public virtual void OnExit(Controller controller) { }
		public virtual void OnFrame(Controller controller) { }
	}

	public class Controller
	{
		public enum PolicyFlag { POLICY_DEFAULT, POLICY_IMAGES }

		PolicyFlag policy = PolicyFlag.POLICY_DEFAULT;
		Image[] images;

		public void SetPolicyFlags(PolicyFlag flags) { policy = flags; }

		public Frame Frame()
		{
			return policy == PolicyFlag.POLICY_IMAGES && images != null ? new Frame { Images = images } : new Frame();
		}

		// The device sends one frame of its two still images when it connects.
		public void AddListener(Listener listener)
		{
			listener.OnInit(this);
			string folder = Environment.GetEnvironmentVariable("LEAP_IMAGES");
			Image left = Image.Read(folder, "left.pgm"), right = Image.Read(folder, "right.pgm");
			if (left == null || right == null)
				return;
			images = new[] { left, right };
			listener.OnConnect(this);
			listener.OnFrame(this);
		}

		public void RemoveListener(Listener listener) { listener.OnExit(this); }

		public void Dispose() { }
	}
}
