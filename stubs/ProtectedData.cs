/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the test
 * build only: DPAPI exists only on Windows, and the program itself keeps the real one. Data is
 * encrypted with AES-GCM under a key derived from the user name and the entropy, so Unprotect
 * fails, as DPAPI does, for other entropy, another user or damaged data.
 */
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] cipher = new byte[userData.Length];
            byte[] tag = new byte[TagSize];
            using (var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize))
            {
                aes.Encrypt(nonce, userData, cipher, tag);
            }

            byte[] output = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(output, 0);
            tag.CopyTo(output, NonceSize);
            cipher.CopyTo(output, NonceSize + TagSize);
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is invalid.");
            }

            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
            }
            return plain;
        }

        private static byte[] DeriveKey(byte[] entropy, DataProtectionScope scope)
        {
            string owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName;
            byte[] ownerBytes = Encoding.UTF8.GetBytes(owner);
            byte[] material = new byte[ownerBytes.Length + (entropy?.Length ?? 0)];
            ownerBytes.CopyTo(material, 0);
            entropy?.CopyTo(material, ownerBytes.Length);
            return SHA256.HashData(material);
        }
    }
}
