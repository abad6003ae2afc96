using System;
using UnityEngine;
using System.Runtime.InteropServices;
using OpenCvSharp;

class CvUnityTexture
{
	public readonly Texture2D unityTexture;
	private Color32[] unityTexturePixels;
	private GCHandle unityTextureHandle;
	private IntPtr unityTexturePtr = IntPtr.Zero;
	public readonly IplImage cvImage;
	
	private bool initialized;

	public CvUnityTexture(int width, int height)
	{
		unityTexture = new Texture2D(width, height, TextureFormat.BGRA32, false);
		unityTexturePixels = unityTexture.GetPixels32();
		// The pixel array is pinned so its address stays fixed while OpenCV writes through the
		// image header.
		unityTextureHandle = GCHandle.Alloc(unityTexturePixels, GCHandleType.Pinned);
		unityTexturePtr = unityTextureHandle.AddrOfPinnedObject();

		cvImage = Cv.CreateImageHeader(
			Cv.Size(width, height),
			BitDepth.U8,
			4
		);
		// The OpenCV image has no buffer of its own; drawing into cvImage writes straight into
		// unityTexturePixels.
		cvImage.ImageData = unityTexturePtr;
		initialized = true;
	}

	~CvUnityTexture()
	{
		Release();
	}
	
	public void Release()
	{
		if(initialized) {
			// Detach the header before unpinning so OpenCV never points at a buffer the GC may
			// move.
			cvImage.ImageData = IntPtr.Zero;
			unityTextureHandle.Free();
			unityTexturePtr = IntPtr.Zero;
			unityTexturePixels = null;
			initialized = false;
		}
	}

	/// <summary>
	/// Copies the pixels OpenCV drew into the texture and uploads them; call after each frame's
	/// drawing. OpenCV's blue, green, red order is turned into Color32's red, green, blue.
	/// </summary>
	public void Apply()
	{
		unityTexture.SetPixels32(Array.ConvertAll(unityTexturePixels, p => new Color32(p.b, p.g, p.r, p.a)));
		unityTexture.Apply ();
	}
}
