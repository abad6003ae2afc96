using UnityEngine;
using System.Collections;
using System;
using System.Runtime.InteropServices;
using OpenCvSharp;

public class IPDCalcurator : MonoBehaviour
{
	bool initialized = false;
	
	public bool isThresholdOtsu = false;
	public int thresholdValue = 80;
	public float outerAreaSize = 8000f;
	public float innerAreaMinSize = 2f;
	public float innerAreaMaxSize = 50f;
	public float eyeSlopeThreshold = 30f;
	/// <summary>
	/// matchEyes doubles this to get the camera baseline for the disparity formula, and UpdateFrame
	/// adds it to shift a midpoint back into the left camera's frame.
	/// </summary>
	public float cameraOffset = 20f;	//mm

	public int processWidth = 320;
	public int processHeight = 240;
	/// <summary>
	/// Ratios of the full image size to the process size, set on each findEyesFromLeapImage call; a
	/// 640-wide image with processWidth 320 gives 2.
	/// </summary>
	float processHratio = 1f;
	float processVratio = 1f;

	public float currentIPD = 65f;

	Leap.Controller controller = null;
	ImageGrabber listener = null;
	CvUnityTexture leapImage = null;
	CvMemStorage storage = null;

	public bool debugImage = false;
	public GameObject displayCamera;
	public GameObject displayPlane;
	
	void Initialize_all ()
	{
		// Releases any earlier resources first, so initializing again replaces them rather than
		// adding a second controller.
		Finalize_all ();

		listener = new ImageGrabber ();
		controller = new Leap.Controller ();
		leapImage = new CvUnityTexture(processWidth, processHeight);
		displayPlane.renderer.material.mainTexture = leapImage.unityTexture;
		storage = Cv.CreateMemStorage(0);

		controller.SetPolicyFlags (Leap.Controller.PolicyFlag.POLICY_IMAGES);
		controller.AddListener (listener);

		initialized = true;

		displayObjects(true);
	}
	
	void Finalize_all ()
	{
		displayObjects(false);
		
		if (initialized) {
			Cv.DestroyAllWindows();
			Cv.ReleaseMemStorage(storage);
			leapImage.Release ();

			controller.RemoveListener (listener);
			controller.Dispose ();

			storage = null;
			leapImage = null;
			listener = null;
			controller = null;
		}

		initialized = false;
	}

	ArrayList findEyesFromLeapImage(Leap.Image leapImage, IplImage drawImg)
	{
		ArrayList retEyes = new ArrayList();
		int imageWidth = leapImage.Width;
		int imageHeight = leapImage.Height;
		
		processHratio = (float)imageWidth / processWidth;
		processVratio = (float)imageHeight / processHeight;

		IplImage orgImg = new IplImage(
			Cv.Size(imageWidth, imageHeight),
			BitDepth.U8,
			1
		);
		
		// Copies width*height bytes, one per pixel, so the source must be 8-bit single-channel.
		Marshal.Copy(leapImage.Data, 0, orgImg.ImageData, imageWidth * imageHeight);

		IplImage detectImg = new IplImage(
			Cv.Size(processWidth, processHeight),
			BitDepth.U8,
			1
		);
		Cv.Resize(orgImg, detectImg, Interpolation.Linear);
		// Only the left image is drawn. Without debug it shows the scaled gray image; with debug
		// it shows the thresholded one plus blue candidate dots.
		if(drawImg != null && !debugImage) Cv.CvtColor(detectImg, drawImg, ColorConversion.GrayToBgra);

		if(isThresholdOtsu) {
			// With Otsu, OpenCV picks the threshold itself and thresholdValue has no effect.
			Cv.Threshold(detectImg, detectImg, thresholdValue, 255, ThresholdType.Otsu);			
		} else {
			Cv.Threshold(detectImg, detectImg, thresholdValue, 255, ThresholdType.Binary);
		}
		
		if(drawImg != null && debugImage) Cv.CvtColor(detectImg, drawImg, ColorConversion.GrayToBgra);
		
		CvMemStorage innerStorage = Cv.CreateChildMemStorage(storage);
		CvSeq<CvPoint> contours;
		Cv.FindContours(detectImg, innerStorage, out contours, CvContour.SizeOf, ContourRetrieval.Tree);

		// Walks top-level contours; for each one larger than outerAreaSize, it scans that
		// contour's direct children and keeps any hole whose area lies strictly between
		// innerAreaMinSize and innerAreaMaxSize.
		for(CvSeq<CvPoint> n = contours; n != null; n = n.HNext) {
			float outerArea = Mathf.Abs((float)Cv.ContourArea(n));

			if (outerArea > outerAreaSize) {
				for (CvSeq<CvPoint> c = n.VNext; c != null; c = c.HNext) {
					float innerArea = Mathf.Abs((float)Cv.ContourArea(c));
					if(innerArea > innerAreaMinSize && innerArea < innerAreaMaxSize) {
						CvMoments moments;
						Cv.Moments(c, out moments, true);
						CvPoint2D32f centroid = new CvPoint2D32f(moments.M10 / moments.M00, moments.M01 / moments.M00);
						if(drawImg != null && debugImage) Cv.DrawCircle(drawImg, centroid, 2, CvColor.Blue, 2);
						// The centroid is in process-size pixels; the ratios scale it back to
						// full-image coordinates, which Rectify expects.
						Vector2 eye = new Vector2(centroid.X * processHratio, centroid.Y * processVratio);
						retEyes.Add(eye);
					}
				}
			}
		}

		// The child storage is freed on every call, so contours do not pile up in the main
		// storage.
		Cv.ReleaseMemStorage(innerStorage);		
		Cv.ReleaseImage(detectImg);
		Cv.ReleaseImage(orgImg);
		return retEyes;
	}

	/// <summary>
	/// Pairs every left candidate with the farthest right candidate in front whose rectified row
	/// agrees, giving points with x, y and depth in camera units.
	/// </summary>
	ArrayList matchEyes(ArrayList lefteyes, ArrayList righteyes)
	{
		ArrayList retEyes = new ArrayList();
		foreach(Vector2 leye in lefteyes) {
			Leap.Vector leapleye = listener.leftImage.Rectify(new Leap.Vector(leye.x, leye.y, 0));
			Vector3 match = new Vector3(0, 0, 0);
			foreach(Vector2 reye in righteyes) {
				Leap.Vector leapreye = listener.rightImage.Rectify (new Leap.Vector(reye.x, reye.y, 0));
				float dx = leapleye.x - leapreye.x;
				float distance = 0f;
				if (dx != 0f) {
					distance = (cameraOffset * 2) / dx;
					float dy = leapleye.y * distance - leapreye.y * distance;
					// Pairs whose scaled vertical positions differ by 0.5 or more are treated as
					// different features; of those in front, the smallest disparity is the left
					// eye's own match, a larger one pairs it with the other eye.
					if (Mathf.Abs(dy) < 0.5f && distance > match.z) {
						float x = (leapreye.x * distance - leapleye.x * distance) / 2 + leapleye.x * distance;
						float y = (leapreye.y * distance - leapleye.y * distance) / 2 + leapleye.y * distance;
						match = new Vector3(x, y, distance);
					}
				}
			}
			if (match.z > 0f) retEyes.Add(match);
		}
		return retEyes;
	}

	float calcurateIPD(Vector3 leye, Vector3 reye)
	{
		float ret = Vector3.Distance(leye, reye);
		// For leye (0,0,300) and reye (64,5,300), the distance is about 64.2 and atan2(-5,-64) is
		// about -175.5°, so slope is 175.5, which lies outside 30–150 and is kept.
		float slope = Mathf.Abs (Mathf.Atan2(leye.y - reye.y, leye.x - reye.x) * Mathf.Rad2Deg % 180);
		
		// Distances outside 50–100 and steep lines are rejected by returning 0, which UpdateFrame
		// treats as no result.
		if(ret < 50f || ret > 100f || (slope > eyeSlopeThreshold && slope < (180f - eyeSlopeThreshold))) {
			ret = 0f;
		}
		
		return ret;		
	}

	void displayObjects(bool flag)
	{
		displayCamera.SetActive(flag);
		displayPlane.SetActive(flag);		
	}
	
	void UpdateFrame ()
	{
		if (!initialized)
			return;

		CvFont font = new CvFont(FontFace.HersheySimplex, 0.5, 0.5);

		// The listener's lock stops the callback from swapping either image while the pair is
		// processed.
		lock (listener)
		if (null != listener.leftImage && null != listener.rightImage) {

			ArrayList lefteyes = findEyesFromLeapImage(listener.leftImage, leapImage.cvImage);
			ArrayList righteyes = findEyesFromLeapImage(listener.rightImage, null);

			ArrayList eyes = matchEyes(lefteyes, righteyes);
			
			// Only exactly two matched points are measured; leye is whichever left candidate
			// matched first.
			if(eyes.Count == 2) {
				Vector3 leye = (Vector3)eyes[0];
				Vector3 reye = (Vector3)eyes[1];
				float ipd = calcurateIPD(leye, reye);
				
				if(ipd != 0f) {
					// Adding cameraOffset moves from the midpoint back to the left camera, and
					// dividing by depth gives a ray slope; Warp turns it into left-image pixels,
					// and the ratios shrink those pixels to the canvas.
					Leap.Vector warpleye = listener.leftImage.Warp(new Leap.Vector((leye.x + cameraOffset) / leye.z, leye.y / leye.z, 0));
					Leap.Vector warpreye = listener.leftImage.Warp(new Leap.Vector((reye.x + cameraOffset) / reye.z, reye.y / reye.z, 0));
					
					Cv.DrawCircle(leapImage.cvImage, new CvPoint2D32f(warpleye.x / processHratio, warpleye.y / processVratio), 3, CvColor.Red, 2);
					Cv.DrawCircle(leapImage.cvImage, new CvPoint2D32f(warpreye.x / processHratio, warpreye.y / processVratio), 3, CvColor.Red, 2);
					Cv.DrawLine(leapImage.cvImage, new CvPoint2D32f(warpleye.x / processHratio, warpleye.y / processVratio), new CvPoint2D32f(warpreye.x / processHratio, warpreye.y / processVratio), CvColor.Red, 2);
					Cv.PutText(leapImage.cvImage, String.Format("{0,6:F2}mm", ipd), new CvPoint2D32f(((warpreye.x - warpleye.x) / 2 + warpleye.x) / processHratio, ((warpreye.y - warpleye.y) / 2 + warpleye.y) / processVratio + 20), font, CvColor.Red);
					// Rounds to two decimals; for example, 64.237 becomes 64.24.
					currentIPD = Mathf.Round(ipd * 100f) / 100f;
				}
			}

			Cv.PutText(leapImage.cvImage, String.Format("Current IPD : {0,6:F2}mm", currentIPD), new CvPoint2D32f(4, processHeight - 4), font, CvColor.Yellow);

			leapImage.Apply ();
		}
	}

	void Start ()
	{
		
	}
	
	void Update ()
	{
		if (Input.GetKeyDown(KeyCode.I)) {
			if(initialized) {
				Debug.Log("Set IPD to " + currentIPD);				
				Finalize_all();
			} else {
				Initialize_all();
			}
		}

		// D only toggles while the pipeline is running.
		if(initialized && Input.GetKeyDown(KeyCode.D)) debugImage = !debugImage;

		UpdateFrame ();
	}

	void OnDestroy ()
	{
		Finalize_all ();
	}
}
