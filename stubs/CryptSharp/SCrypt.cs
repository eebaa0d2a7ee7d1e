// Stand-in for CryptSharp's SCrypt (not served by NuGet): hands the call on to BouncyCastle's scrypt.
namespace CryptSharp.Utility
{
    public static class SCrypt
    {
        /// <summary>
        /// Derives a key with scrypt. maxThreads is ignored: BouncyCastle computes on the calling thread.
        /// </summary>
        public static byte[] ComputeDerivedKey(byte[] key, byte[] salt, int cost, int blockSize, int parallel, int? maxThreads, int derivedKeyLength)
        {
            return Org.BouncyCastle.Crypto.Generators.SCrypt.Generate(key, salt, cost, blockSize, parallel, derivedKeyLength);
        }
    }
}
