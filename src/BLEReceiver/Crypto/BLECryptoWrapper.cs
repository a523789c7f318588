using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BLEReceiver.Crypto
{
    /// <summary>
    /// Crypto of the encrypted Zwift protocol. Each device gets a context with its own P-256 key
    /// pair; once the device's public key is set, the context holds the AES-CCM key and the nonce
    /// prefix derived from the ECDH secret with HKDF-SHA256. A message is a big-endian counter
    /// (4 bytes), the ciphertext and a 4-byte tag; the nonce is the prefix followed by the counter.
    /// </summary>
    internal static class BLECryptoWrapper
    {
        public const byte NO_CONTEXT = 255;
        private const int MAX_CONTEXTS = 16;
        private const int PUBLIC_KEY_LENGTH = 64;
        private const int COUNTER_LENGTH = 4;
        private const int TAG_LENGTH = 4;

        private class CryptoContext
        {
            public ECDiffieHellman LocalKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            public AesCcm Aes;
            public byte[] NoncePrefix;
            public uint Counter;
        }

        private static readonly CryptoContext[] _contexts = new CryptoContext[MAX_CONTEXTS];

        /// <summary>
        /// Returns NO_CONTEXT when every context is in use.
        /// </summary>
        public static byte GetDeviceCryptoContext()
        {
            lock (_contexts)
            {
                for (byte id = 0; id < MAX_CONTEXTS; id++)
                {
                    if (_contexts[id] == null)
                    {
                        _contexts[id] = new CryptoContext();
                        return id;
                    }
                }
            }
            return NO_CONTEXT;
        }

        public static void FreeDeviceCryptoContext(byte id)
        {
            lock (_contexts)
            {
                var context = GetContext(id);
                if (context != null)
                {
                    context.LocalKey.Dispose();
                    context.Aes?.Dispose();
                    _contexts[id] = null;
                }
            }
        }

        /// <summary>
        /// Writes the local public key as an uncompressed point: 0x04, X and Y (65 bytes).
        /// </summary>
        public static bool GetLocalPublicKeyMaterial(byte id, byte[] buffer, int length)
        {
            var context = GetContext(id);
            if (context == null || length < PUBLIC_KEY_LENGTH + 1)
                return false;

            buffer[0] = 0x04;
            PublicKey(context.LocalKey).CopyTo(buffer, 1);
            return true;
        }

        /// <summary>
        /// Takes the device's uncompressed point and derives the session keys; the HKDF salt is
        /// the device key followed by the local key.
        /// </summary>
        public static bool SetRemotePublicKeyMaterial(byte id, byte[] key, int length)
        {
            var context = GetContext(id);
            if (context == null || length != PUBLIC_KEY_LENGTH + 1 || key[0] != 0x04)
                return false;

            byte[] remoteKey = key[1..length];
            try
            {
                using var remote = ECDiffieHellman.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = remoteKey[..32], Y = remoteKey[32..] }
                });
                byte[] secret = context.LocalKey.DeriveRawSecretAgreement(remote.PublicKey);
                byte[] keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 36, [.. remoteKey, .. PublicKey(context.LocalKey)]);
                context.Aes = new AesCcm(keys[..32]);
                context.NoncePrefix = keys[32..];
                context.Counter = 0;
                return true;
            }
            catch (CryptographicException e)
            {
                Log.Error("BLECryptoWrapper could not use the remote public key: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the bytes written to output (length + 8), or -1 before the keys are set.
        /// </summary>
        public static int Encrypt(byte id, byte[] plain, int length, byte[] output)
        {
            var context = GetContext(id);
            if (context?.Aes == null || output.Length < length + COUNTER_LENGTH + TAG_LENGTH)
                return -1;

            BinaryPrimitives.WriteUInt32BigEndian(output, context.Counter++);
            context.Aes.Encrypt(Nonce(context, output), plain.AsSpan(0, length), output.AsSpan(COUNTER_LENGTH, length), output.AsSpan(COUNTER_LENGTH + length, TAG_LENGTH));
            return length + COUNTER_LENGTH + TAG_LENGTH;
        }

        /// <summary>
        /// Returns the plaintext length, or -1 when the keys are not set or the tag does not verify.
        /// </summary>
        public static int Decrypt(byte id, byte[] data, int length, byte[] output)
        {
            var context = GetContext(id);
            int plainLength = length - COUNTER_LENGTH - TAG_LENGTH;
            if (context?.Aes == null || plainLength <= 0)
                return -1;

            try
            {
                context.Aes.Decrypt(Nonce(context, data), data.AsSpan(COUNTER_LENGTH, plainLength), data.AsSpan(COUNTER_LENGTH + plainLength, TAG_LENGTH), output.AsSpan(0, plainLength));
            }
            catch (CryptographicException)
            {
                return -1;
            }
            return plainLength;
        }

        private static CryptoContext GetContext(byte id)
        {
            return id < MAX_CONTEXTS ? _contexts[id] : null;
        }

        private static byte[] PublicKey(ECDiffieHellman key)
        {
            var q = key.ExportParameters(false).Q;
            return [.. q.X, .. q.Y];
        }

        private static byte[] Nonce(CryptoContext context, byte[] message)
        {
            return [.. context.NoncePrefix, .. message[..COUNTER_LENGTH]];
        }
    }
}
