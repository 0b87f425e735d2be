// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks (CacheService calls it).
// Just the members CacheService calls; the AES-GCM work is handed on to BouncyCastle.Cryptography.
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;

        public AesGcm(byte[] key) { _key = (byte[])key.Clone(); }

        /// <summary>Decrypts and checks the tag; throws CryptographicException when the tag does not match.</summary>
        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(false, new AeadParameters(new KeyParameter(_key), tag.Length * 8, nonce));
            var input = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
            var output = new byte[gcm.GetOutputSize(input.Length)];
            try
            {
                int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
                gcm.DoFinal(output, n);
            }
            catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message, e); }
            Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
        }

        public void Dispose() { Array.Clear(_key, 0, _key.Length); }
    }
}
