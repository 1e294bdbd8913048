/*
 * Computes a 32-bit FNV-1a style hash over a string's UTF-16 chars. Each char is XORed into the
 * state, then multiplied by Prime. Null hashes to 0.
 */
namespace Spectating
{
    internal sealed class Fnv1aHasher
    {
        private const uint OffsetBasis = 2166136261u;
        private const uint Prime = 16777619u;

        internal static uint ComputeHash(string value)
        {
            uint hash = 0;
            if (value != null)
            {
                hash = OffsetBasis;
                for (int i = 0; i < value.Length; i++)
                {
                    hash = (value[i] ^ hash) * Prime;
                }
            }

            return hash;
        }
    }
}
