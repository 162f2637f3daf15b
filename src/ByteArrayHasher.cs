/*
 * Each byte is XORed into a 64-bit state, which is then multiplied by a fixed prime; empty input
 * returns the starting constant.
 */
namespace DeltaUpdate
{
    internal static class ByteArrayHasher
    {
        //64-bit FNV-1a over the array's content
        public static ulong ComputeHash(byte[] data)
        {
            var hash = 14695981039346656037ul;
            for (var i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= 1099511628211ul;
            }
            return hash;
        }
    }
}
