// Plays the engine's part for the scripts in src/ and no more: it builds the scene,
// sends Start, then runs one frame per line of standard input, the line's letters being the keys
// pressed in that frame; after each frame that shows the display plane, it writes the plane's
// texture to the PPM file named by the first argument, if any. At the end of input: OnDestroy.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

GameObject displayCamera = new GameObject(), displayPlane = new GameObject();
IPDCalcurator calcurator = new IPDCalcurator { displayCamera = displayCamera, displayPlane = displayPlane };
MonoBehaviour[] behaviours = { calcurator, new notice { rotateObject = new GameObject() } };

foreach (MonoBehaviour behaviour in behaviours)
	behaviour.SendMessage("Start");
Stopwatch clock = Stopwatch.StartNew();
string line;
while ((line = Console.ReadLine()) != null) {
	Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
	clock.Restart();
	Input.keysDown.Clear();
	foreach (char key in line.ToLowerInvariant())
		Input.keysDown.Add((KeyCode)key);
	foreach (MonoBehaviour behaviour in behaviours)
		behaviour.SendMessage("Update");
	foreach (MonoBehaviour behaviour in behaviours)
		behaviour.SendMessage("OnGUI");
	Texture2D screen = displayPlane.renderer.material.mainTexture;
	if (displayPlane.activeSelf && screen != null && args.Length > 0) {
		using BinaryWriter ppm = new BinaryWriter(File.Create(args[0]));
		ppm.Write(System.Text.Encoding.ASCII.GetBytes($"P6\n{screen.width} {screen.height}\n255\n"));
		foreach (Color32 pixel in screen.shown)
			ppm.Write(new[] { pixel.r, pixel.g, pixel.b });
	}
}
foreach (MonoBehaviour behaviour in behaviours)
	behaviour.SendMessage("OnDestroy");
