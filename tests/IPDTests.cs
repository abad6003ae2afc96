// The key help, IPD mode, debug view and setting of the IPD through src/, joined as example/
// joins it, on stereo pairs made here. LEAP_IMAGES and the console are one for the whole process,
// so all the tests stay in this class.
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using UnityEngine;
using Xunit;

public class IPDTests : IDisposable
{
	readonly GameObject displayCamera = new GameObject(), displayPlane = new GameObject();
	readonly IPDCalcurator calcurator;
	readonly StringWriter console = new StringWriter();
	readonly string folder = Directory.CreateTempSubdirectory().FullName;
	// Two level eyes 65 mm apart, 100 mm in front, the right one a pixel higher in the images.
	static readonly float[] eyes = { -32.5f, 0, 100, 32.5f, 10 / 3f, 100 };

	public IPDTests()
	{
		calcurator = new IPDCalcurator { displayCamera = displayCamera, displayPlane = displayPlane };
		Console.SetOut(console);
		Environment.SetEnvironmentVariable("LEAP_IMAGES", folder);
	}

	public void Dispose() { Directory.Delete(folder, true); }

	// A bright region with a small dark pupil at each point (x, y, z in mm), as the pinhole
	// cameras of the Leap stand-in see it, the left one at x = -20 mm.
	void Pupils(float[] points)
	{
		foreach ((string name, float offset) in new[] { ("left.pgm", 20f), ("right.pgm", -20f) }) {
			byte[] image = new byte[640 * 240];
			for (int v = 60; v < 180; v++)
				for (int u = 200; u < 480; u++)
					image[v * 640 + u] = (byte)(points.Chunk(3).Any(p => Math.Abs(u - ((p[0] + offset) / p[2] / 8 + 0.5f) * 640) < 3.5f && Math.Abs(v - (p[1] / p[2] / 8 + 0.5f) * 240) < 2.5f) ? 20 : 200);
			File.WriteAllBytes(Path.Combine(folder, name), [.. "P5\n640 240\n255\n"u8, .. image]);
		}
	}

	void Frame(string keys)
	{
		Input.keysDown.Clear();
		foreach (char key in keys)
			Input.keysDown.Add((KeyCode)key);
		calcurator.SendMessage("Update");
	}

	Color32 Shown(int x, int y) { return displayPlane.renderer.material.mainTexture.shown[y * 320 + x]; }

	[Fact]
	public void NoticeTurnsTheObjectAndShowsTheKeys()
	{
		notice help = new notice { rotateObject = new GameObject() };
		Time.deltaTime = 0.5f;
		help.SendMessage("Update");
		help.SendMessage("OnGUI");
		Assert.Equal(Quaternion.CreateFromYawPitchRoll(10 * Mathf.Deg2Rad, 0, 5 * Mathf.Deg2Rad), help.rotateObject.transform.rotation);
		Assert.Equal("[I] : IPD mode\n[D] : Debug mode\n", console.ToString());
	}

	// Otsu's threshold finds its own level: a thresholdValue of 0 would lose the pupils. Level eyes
	// match each other's images on their row too.
	[Theory, InlineData(false, 80, 32.5f, 10 / 3f), InlineData(true, 0, 32.5f, 10 / 3f), InlineData(false, 80, 31f, 0f)]
	public void IPDModeMeasuresTheEyesAndMarksThem(bool otsu, int threshold, float x, float y)
	{
		Pupils(new[] { -x, 0, 100, x, y, 100 });
		calcurator.isThresholdOtsu = otsu;
		calcurator.thresholdValue = threshold;
		Frame("i");
		Assert.True(displayCamera.activeSelf && displayPlane.activeSelf);
		double ipd = Math.Sqrt(4 * x * x + y * y);
		Assert.InRange(calcurator.currentIPD, ipd - 2, ipd + 2);
		Assert.Equal(new Color32(200, 200, 200, 255), Shown(120, 80));
		Assert.Equal(new Color32(255, 0, 0, 0), Shown(155, 120 - 3));
	}

	[Fact]
	public void DebugViewShowsTheThresholdedImageWithCandidateDots()
	{
		Pupils(eyes);
		Frame("i");
		Frame("d");
		Assert.Equal(new Color32(255, 255, 255, 255), Shown(120, 80));
		Assert.Contains(new Color32(0, 0, 255, 0), displayPlane.renderer.material.mainTexture.shown);
	}

	[Fact]
	public void SecondISetsTheIPDAndHidesTheDisplay()
	{
		Pupils(eyes);
		Frame("i");
		Frame("i");
		Assert.NotEqual(65f, calcurator.currentIPD);
		Assert.Equal("Set IPD to " + calcurator.currentIPD + "\n", console.ToString());
		Assert.False(displayCamera.activeSelf || displayPlane.activeSelf);
		Frame("i");
		calcurator.SendMessage("OnDestroy");
		Assert.False(displayCamera.activeSelf || displayPlane.activeSelf);
	}

	// A third pupil deeper in (any two of the three would pass), eyes 110 mm apart, and an eye
	// line 38 degrees from level.
	[Theory]
	[InlineData(new[] { -32.5f, 0, 100, 32.5f, 10 / 3f, 100, 0, 16, 160 })]
	[InlineData(new[] { -55f, 0, 100, 55, 10 / 3f, 100 })]
	[InlineData(new[] { -32.5f, 0, 100, 32.5f, 50, 100 })]
	public void OnlyTwoLevelEyesFrom50To100mmApartSetTheIPD(float[] pupils)
	{
		Pupils(pupils);
		Frame("i");
		Assert.Equal(65f, calcurator.currentIPD);
	}

	[Fact]
	public void WithoutDeviceImagesIPDModeOpensAndCloses()
	{
		Frame("i");
		Assert.True(displayPlane.activeSelf);
		Frame("i");
		Assert.False(displayPlane.activeSelf);
		Assert.Equal(65f, calcurator.currentIPD);
	}
}
