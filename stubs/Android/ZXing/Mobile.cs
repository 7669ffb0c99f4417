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
			var bitmap = new Bitmap(matrix.Width, matrix.Height);
			for (var y = 0; y < matrix.Height; y++)
				for (var x = 0; x < matrix.Width; x++)
					bitmap.pixels[y * matrix.Width + x] = matrix[x, y] ? Black : White;
			return bitmap;
		}
	}
}
