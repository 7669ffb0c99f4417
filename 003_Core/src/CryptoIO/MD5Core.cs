/*
 * Returns the 16-byte MD5 digest of a byte array using the BCL's one-shot MD5.HashData.
 */
namespace CryptoIO
{
    public static class MD5Core
    {
        public static byte[] GetHash(byte[] data)
        {
            return System.Security.Cryptography.MD5.HashData(data);
        }
    }
}
