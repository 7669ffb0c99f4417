// Stand-in for Android.Graphics.Bitmap and BitmapFactory of Mono.Android: a bitmap holds real ARGB pixels, Compress
// writes them as a PNG file, and DecodeByteArray reads 8-bit RGB/RGBA PNG files (what Compress writes).
using System;
using System.IO;
using System.IO.Compression;

namespace Android.Graphics
{
	public class Bitmap : Java.Lang.Object
	{
		/// <summary>
		/// Only PNG is offered here, while Android's CompressFormat also has JPEG and the WEBP
		/// formats.
		/// </summary>
		public enum CompressFormat
		{
			Png
		}

		internal int[] pixels;

		internal Bitmap(int width, int height)
		{
			Width = width;
			Height = height;
			pixels = new int[width * height];
		}

		public int Width { get; }
		public int Height { get; }

		public void Recycle()
		{
			// Only the pixels are dropped and Width and Height keep their values, so a later
			// Compress of a non-empty bitmap throws NullReferenceException here, where Android
			// throws IllegalStateException for a recycled bitmap.
			pixels = null;
		}

		/// <summary>Writes the pixels as an 8-bit RGBA PNG; quality means nothing for a lossless format.</summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			var raw = new MemoryStream();
			for (var y = 0; y < Height; y++)
			{
				raw.WriteByte(0);
				for (var x = 0; x < Width; x++)
				{
					var c = pixels[y * Width + x];
					raw.Write(new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24) }, 0, 4);
				}
			}
			var idat = new MemoryStream();
			using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true))
				raw.WriteTo(z);

			stream.Write(Png.Signature, 0, Png.Signature.Length);
			var ihdr = new byte[13];
			Png.PutInt(ihdr, 0, Width);
			Png.PutInt(ihdr, 4, Height);
			ihdr[8] = 8;
			ihdr[9] = 6;
			Png.WriteChunk(stream, "IHDR", ihdr);
			Png.WriteChunk(stream, "IDAT", idat.ToArray());
			Png.WriteChunk(stream, "IEND", new byte[0]);
			return true;
		}

		internal static Bitmap FromPng(byte[] data, int offset, int length, int sample)
		{
			int width, height, colorType;
			var chunks = Png.Read(data, offset, length, out width, out height, out colorType);
			var bpp = colorType == 6 ? 4 : 3;
			var stride = width * bpp;
			var raw = new MemoryStream();
			using (var z = new ZLibStream(chunks, CompressionMode.Decompress))
				z.CopyTo(raw);
			var buf = raw.ToArray();
			var prev = new byte[stride];
			var full = new Bitmap(width, height);
			for (var y = 0; y < height; y++)
			{
				var line = new byte[stride];
				Array.Copy(buf, y * (stride + 1) + 1, line, 0, stride);
				Png.Unfilter(buf[y * (stride + 1)], line, prev, bpp);
				for (var x = 0; x < width; x++)
				{
					var a = bpp == 4 ? line[x * 4 + 3] : 255;
					full.pixels[y * width + x] = a << 24 | line[x * bpp] << 16 | line[x * bpp + 1] << 8 | line[x * bpp + 2];
				}
				prev = line;
			}
			if (sample <= 1)
				return full;
			var res = new Bitmap((width + sample - 1) / sample, (height + sample - 1) / sample);
			for (var y = 0; y < res.Height; y++)
				for (var x = 0; x < res.Width; x++)
					res.pixels[y * res.Width + x] = full.pixels[y * sample * width + x * sample];
			return res;
		}
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}

		/// <summary>Null when the data is no PNG this reads, and when only the bounds are asked for.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
		{
			// Only 8-bit non-interlaced RGB or RGBA PNG decodes here, where Android also reads
			// JPEG, GIF, WebP and the other PNG kinds; any other input gives null with OutWidth
			// and OutHeight set to -1, as Android reports a failed decode. A null opts, which
			// Android accepts, throws NullReferenceException here, because the catch writes to it
			// as well.
			try
			{
				int width, height, colorType;
				Png.Read(data, offset, length, out width, out height, out colorType);
				opts.OutWidth = width;
				opts.OutHeight = height;
				if (opts.InJustDecodeBounds)
					return null;
				// Android rounds the sample size down to a power of two.
				var sample = 1;
				while (sample * 2 <= opts.InSampleSize)
					sample *= 2;
				var bmp = Bitmap.FromPng(data, offset, length, sample);
				opts.OutWidth = bmp.Width;
				opts.OutHeight = bmp.Height;
				return bmp;
			}
			catch (Exception)
			{
				opts.OutWidth = opts.OutHeight = -1;
				return null;
			}
		}
	}

	static class Png
	{
		internal static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		static readonly uint[] crcTable = MakeCrcTable();

		static uint[] MakeCrcTable()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				var c = n;
				for (var k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		internal static void PutInt(byte[] buf, int at, int v)
		{
			buf[at] = (byte)(v >> 24);
			buf[at + 1] = (byte)(v >> 16);
			buf[at + 2] = (byte)(v >> 8);
			buf[at + 3] = (byte)v;
		}

		static int GetInt(byte[] buf, int at)
		{
			return buf[at] << 24 | buf[at + 1] << 16 | buf[at + 2] << 8 | buf[at + 3];
		}

		internal static void WriteChunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			PutInt(head, 0, data.Length);
			for (var i = 0; i < 4; i++)
				head[4 + i] = (byte)type[i];
			var crc = 0xFFFFFFFF;
			foreach (var b in head[4..])
				crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			foreach (var b in data)
				crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			var tail = new byte[4];
			PutInt(tail, 0, (int)~crc);
			s.Write(head, 0, 8);
			s.Write(data, 0, data.Length);
			s.Write(tail, 0, 4);
		}

		/// <summary>Reads the header and returns the joined image data; only 8-bit, non-interlaced RGB/RGBA.</summary>
		internal static MemoryStream Read(byte[] data, int offset, int length, out int width, out int height, out int colorType)
		{
			for (var i = 0; i < Signature.Length; i++)
				if (data[offset + i] != Signature[i])
					throw new InvalidDataException("not a PNG");
			width = height = colorType = 0;
			var idat = new MemoryStream();
			for (var at = offset + 8; at + 8 <= offset + length;)
			{
				var len = GetInt(data, at);
				var type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
				if (type == "IHDR")
				{
					width = GetInt(data, at + 8);
					height = GetInt(data, at + 12);
					colorType = data[at + 17];
					if (data[at + 16] != 8 || (colorType != 2 && colorType != 6) || data[at + 20] != 0)
						throw new InvalidDataException("unsupported PNG");
				}
				else if (type == "IDAT")
					idat.Write(data, at + 8, len);
				at += len + 12;
			}
			idat.Position = 0;
			return idat;
		}

		internal static void Unfilter(byte filter, byte[] line, byte[] prev, int bpp)
		{
			for (var i = 0; i < line.Length; i++)
			{
				int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
				int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
				switch (filter)
				{
					case 1: line[i] += (byte)a; break;
					case 2: line[i] += (byte)b; break;
					case 3: line[i] += (byte)((a + b) / 2); break;
					case 4: line[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c); break;
				}
			}
		}
	}
}
