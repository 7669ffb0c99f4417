// Stand-in for the Android part of ZXing.Net.Mobile: ZXing.Mobile.BarcodeWriter and BitmapRenderer (real barcode and
// QR images through ZXing.Net into an Android.Graphics.Bitmap).
using Android.Graphics;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Mobile
{
	public class BarcodeWriter : BarcodeWriter<Bitmap>
	{
	}

	/// <summary>Black modules on white.</summary>
	public class BitmapRenderer : IBarcodeRenderer<Bitmap>
	{
		const int Black = unchecked((int)0xFF000000);
		const int White = unchecked((int)0xFFFFFFFF);

		public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
		{
			return Render(matrix, format, content, null);
		}

		public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
		{
			var pixels = new int[matrix.Width * matrix.Height];
			for (var y = 0; y < matrix.Height; y++)
				for (var x = 0; x < matrix.Width; x++)
					pixels[y * matrix.Width + x] = matrix[x, y] ? Black : White;
			var bitmap = Bitmap.CreateBitmap(matrix.Width, matrix.Height, Bitmap.Config.Argb8888);
			bitmap.SetPixels(pixels, 0, matrix.Width, 0, 0, matrix.Width, matrix.Height);
			return bitmap;
		}
	}
}
