// Stand-in of the CSPLibNET crypto library: GOST 34.311 hashing and GOST 28147 gamming and MAC,
// done with BouncyCastle's GOST 34.11-94 digest and GOST 28147 cipher ("Default" S-box).
using System;
using System.Buffers.Binary;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace CSPLibNET {
	/// <summary> Хэш ГОСТ 34.311; параметры (узлы замены, стартовый вектор) - по умолчанию. </summary>
	public class Gost34311 {
		private readonly Gost3411Digest digest = new Gost3411Digest();
		/// <summary>
		/// The sbox and iv arguments are ignored, so hashing always uses BouncyCastle's built-in
		/// GOST 34.11-94 parameters.
		/// </summary>
		public Gost34311(object sbox, object iv) { }
		public void Update(byte[] data, int off, int len) { digest.BlockUpdate(data, off, len); }
		public byte[] Final() {
			var ret = new byte[digest.GetDigestSize()];
			digest.DoFinal(ret, 0);
			return ret;
		}
	}

	public class Gost34311Hasher {
		public byte[] EvalHash(byte[] data) {
			var h = new Gost34311(null, null);
			h.Update(data, 0, data.Length);
			return h.Final();
		}
	}

	/// <summary> Гаммирование ГОСТ 28147 (шифрование и расшифрование на месте). </summary>
	public class Gost28147Gamming {
		private readonly GOfbBlockCipher cipher = new GOfbBlockCipher(new Gost28147Engine());
		/// <summary>
		/// The sbox argument is ignored, so the engine keeps its default S-box.
		/// </summary>
		public Gost28147Gamming(object sbox, byte[] key, byte[] iv) {
			cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
		}
		public void processBuffer(byte[] buf, int off, int len) {
			var block = new byte[8];
			for (int i = 0; i < len; i += 8) {
				int n = Math.Min(8, len - i);
				Array.Clear(block);
				Array.Copy(buf, off + i, block, 0, n);
				cipher.ProcessBlock(block, 0, block, 0);
				Array.Copy(block, 0, buf, off + i, n);
			}
		}
	}

	/// <summary> Имитовставка ГОСТ 28147 (16 тактов на блок), полные 8 байт. </summary>
	public class Gost28147MAC {
		private readonly byte[] sbox = Gost28147Engine.GetSBox("Default");
		private readonly uint[] key = new uint[8];
		private readonly byte[] block = new byte[8];
		private int fill;
		private uint n1, n2;

		/// <summary>
		/// The sbox argument is ignored, so rounds use the "Default" S-box read above.
		/// </summary>
		public Gost28147MAC(object sbox, byte[] key32) {
			for (int i = 0; i < 8; i++) key[i] = BinaryPrimitives.ReadUInt32LittleEndian(key32.AsSpan(i * 4));
		}

		public void processBuffer(byte[] data, int off, int len) {
			for (int i = 0; i < len; i++) {
				block[fill++] = data[off + i];
				if (fill == 8) Step();
			}
		}

		public int[] getMAC() {
			if (fill > 0) {
				Array.Clear(block, fill, 8 - fill);
				Step();
			}
			return new[] { (int)n1, (int)n2 };
		}

		private void Step() {
			n1 ^= BinaryPrimitives.ReadUInt32LittleEndian(block);
			n2 ^= BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(4));
			for (int k = 0; k < 2; k++)
				for (int j = 0; j < 8; j++) {
					uint t = n1;
					n1 = n2 ^ F(key[j] + n1);
					n2 = t;
				}
			fill = 0;
		}

		private uint F(uint cm) {
			uint om = 0;
			for (int i = 0; i < 8; i++) om |= (uint)sbox[i * 16 + (int)((cm >> (4 * i)) & 0xF)] << (4 * i);
			return (om << 11) | (om >> 21);
		}
	}
}
