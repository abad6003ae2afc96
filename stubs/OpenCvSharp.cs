// Stand-in for the OpenCvSharp 2 wrapper (not served by any registry): only the members that src/
// calls, bound to the OpenCV 4.6 C API of Debian's libopencv-core406 and libopencv-imgproc406.
// Enum values are OpenCV's own; struct offsets are those of its headers on a 64-bit machine.
using System;
using System.Runtime.InteropServices;

namespace OpenCvSharp
{
	public enum BitDepth { U8 = 8 }
	public enum Interpolation { Linear = 1 }
	public enum ColorConversion { GrayToBgra = 9 }
	public enum ThresholdType { Binary = 0, Otsu = 8 }
	public enum ContourRetrieval { Tree = 3 }
	public enum FontFace { HersheySimplex = 0 }

	[StructLayout(LayoutKind.Sequential)]
	public struct CvSize
	{
		public int Width, Height;
		public CvSize(int width, int height) { Width = width; Height = height; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CvPoint
	{
		public int X, Y;
		public CvPoint(int x, int y) { X = x; Y = y; }
	}

	public struct CvPoint2D32f
	{
		public float X, Y;
		public CvPoint2D32f(double x, double y) { X = (float)x; Y = (float)y; }
		public static implicit operator CvPoint(CvPoint2D32f p) { return new CvPoint((int)Math.Round(p.X), (int)Math.Round(p.Y)); }
	}

	// Laid out as OpenCV's CvScalar: blue, green, red, alpha.
	[StructLayout(LayoutKind.Sequential)]
	public struct CvColor
	{
		public double B, G, R, A;
		public CvColor(double r, double g, double b) { B = b; G = g; R = r; A = 0; }
		public static readonly CvColor Red = new CvColor(255, 0, 0);
		public static readonly CvColor Blue = new CvColor(0, 0, 255);
		public static readonly CvColor Yellow = new CvColor(255, 255, 0);
	}

	// The first three of CvMoments' 18 doubles.
	[StructLayout(LayoutKind.Sequential, Size = 18 * 8)]
	public struct CvMoments
	{
		public double M00, M10, M01;
	}

	public static class CvContour { public const int SizeOf = 128; }

	/// <summary>
	/// This stub's IplImage has no Dispose and no finalizer, so its native memory is freed only by
	/// Cv.ReleaseImage. OpenCvSharp's IplImage is disposable and frees itself when disposed.
	/// </summary>
	public class IplImage
	{
		internal IntPtr ptr;
		readonly int step;

		internal IplImage(IntPtr ptr, CvSize size, BitDepth depth, int channels)
		{
			this.ptr = ptr;
			step = size.Width * channels * ((int)depth / 8);
		}

		public IplImage(CvSize size, BitDepth depth, int channels) : this(Cv.cvCreateImage(size, depth, channels), size, depth, channels) { }

		public static implicit operator IntPtr(IplImage image) { return image.ptr; }

		public IntPtr ImageData {
			get { IntPtr data; Cv.cvGetRawData(ptr, out data, IntPtr.Zero, IntPtr.Zero); return data; }
			set { Cv.cvSetData(ptr, value, step); }
		}
	}

	/// <summary>
	/// As with IplImage, this storage is freed only by Cv.ReleaseMemStorage, while OpenCvSharp's
	/// CvMemStorage is disposable.
	/// </summary>
	public class CvMemStorage
	{
		internal IntPtr ptr;
		internal CvMemStorage(IntPtr ptr) { this.ptr = ptr; }
	}

	public class CvSeq<T>
	{
		internal readonly IntPtr ptr;
		internal CvSeq(IntPtr ptr) { this.ptr = ptr; }

		public static implicit operator IntPtr(CvSeq<T> seq) { return seq.ptr; }
		internal static CvSeq<T> At(IntPtr ptr) { return ptr == IntPtr.Zero ? null : new CvSeq<T>(ptr); }

		// The h_next and v_next pointers follow two ints and one or three other pointers.
		public CvSeq<T> HNext { get { return At(Marshal.ReadIntPtr(ptr, 8 + IntPtr.Size)); } }
		public CvSeq<T> VNext { get { return At(Marshal.ReadIntPtr(ptr, 8 + 3 * IntPtr.Size)); } }
	}

	public class CvFont
	{
		internal readonly byte[] data = new byte[96];

		public CvFont(FontFace face, double hscale, double vscale)
		{
			Cv.cvInitFont(data, face, hscale, vscale, 0, 1, 8);
		}
	}

	public static class Cv
	{
		const string Core = "libopencv_core.so.406", Imgproc = "libopencv_imgproc.so.406";

		[DllImport(Core)] internal static extern IntPtr cvCreateImage(CvSize size, BitDepth depth, int channels);
		[DllImport(Core)] static extern IntPtr cvCreateImageHeader(CvSize size, BitDepth depth, int channels);
		[DllImport(Core)] internal static extern void cvSetData(IntPtr arr, IntPtr data, int step);
		[DllImport(Core)] internal static extern void cvGetRawData(IntPtr arr, out IntPtr data, IntPtr step, IntPtr roiSize);
		[DllImport(Core)] static extern void cvReleaseImage(ref IntPtr image);
		[DllImport(Core)] static extern IntPtr cvCreateMemStorage(int blockSize);
		[DllImport(Core)] static extern IntPtr cvCreateChildMemStorage(IntPtr parent);
		[DllImport(Core)] static extern void cvReleaseMemStorage(ref IntPtr storage);
		[DllImport(Imgproc, EntryPoint = "cvResize")] public static extern void Resize(IntPtr src, IntPtr dst, Interpolation interpolation);
		[DllImport(Imgproc, EntryPoint = "cvCvtColor")] public static extern void CvtColor(IntPtr src, IntPtr dst, ColorConversion code);
		[DllImport(Imgproc, EntryPoint = "cvThreshold")] public static extern double Threshold(IntPtr src, IntPtr dst, double threshold, double maxValue, ThresholdType type);
		[DllImport(Imgproc)] static extern int cvFindContours(IntPtr image, IntPtr storage, out IntPtr first, int headerSize, ContourRetrieval mode, int method, CvPoint offset);
		// The slice is a pair of ints, start and end index, passed here as a CvPoint.
		[DllImport(Imgproc)] static extern double cvContourArea(IntPtr contour, CvPoint slice, int oriented);
		[DllImport(Imgproc, EntryPoint = "cvMoments")] public static extern void Moments(IntPtr arr, out CvMoments moments, bool binary);
		[DllImport(Imgproc, EntryPoint = "cvCircle")] public static extern void DrawCircle(IntPtr img, CvPoint center, int radius, CvColor color, int thickness, int lineType = 8, int shift = 0);
		[DllImport(Imgproc, EntryPoint = "cvLine")] public static extern void DrawLine(IntPtr img, CvPoint pt1, CvPoint pt2, CvColor color, int thickness, int lineType = 8, int shift = 0);
		[DllImport(Imgproc)] internal static extern void cvInitFont(byte[] font, FontFace face, double hscale, double vscale, double shear, int thickness, int lineType);
		[DllImport(Imgproc)] static extern void cvPutText(IntPtr img, string text, CvPoint org, byte[] font, CvColor color);

		const int ChainApproxSimple = 2, WholeSeqEnd = 0x3fffffff;

		public static CvSize Size(int width, int height) { return new CvSize(width, height); }

		public static IplImage CreateImageHeader(CvSize size, BitDepth depth, int channels)
		{
			return new IplImage(cvCreateImageHeader(size, depth, channels), size, depth, channels);
		}

		public static void ReleaseImage(IplImage image) { cvReleaseImage(ref image.ptr); }
		public static CvMemStorage CreateMemStorage(int blockSize) { return new CvMemStorage(cvCreateMemStorage(blockSize)); }
		public static CvMemStorage CreateChildMemStorage(CvMemStorage parent) { return new CvMemStorage(cvCreateChildMemStorage(parent.ptr)); }
		public static void ReleaseMemStorage(CvMemStorage storage) { cvReleaseMemStorage(ref storage.ptr); }

		/// <summary>
		/// This stub does not check for null arguments, so a null storage fails with a
		/// NullReferenceException, where OpenCvSharp throws ArgumentNullException.
		/// </summary>
		public static int FindContours(IplImage image, CvMemStorage storage, out CvSeq<CvPoint> firstContour, int headerSize, ContourRetrieval mode)
		{
			IntPtr first;
			int count = cvFindContours(image, storage.ptr, out first, headerSize, mode, ChainApproxSimple, new CvPoint(0, 0));
			firstContour = CvSeq<CvPoint>.At(first);
			return count;
		}

		public static double ContourArea(CvSeq<CvPoint> contour) { return cvContourArea(contour, new CvPoint(0, WholeSeqEnd), 0); }

		public static void PutText(IplImage img, string text, CvPoint2D32f org, CvFont font, CvColor color)
		{
			cvPutText(img, text, org, font.data, color);
		}

		// No window is ever opened, so there is none to close.
		public static void DestroyAllWindows() { }
	}
}
