using System;
using System.Security.Cryptography;
using System.Text;

namespace L1_Firmware_Update_Tool.App_Code.Configuration
{
    /// <summary>
    /// AES-GCM for the device session (nonce iv, associated data tag, Base64 of ciphertext
    /// followed by the GCM tag) and the SHA-256 checksum of a firmware package.
    /// </summary>
    static class AesCipher
    {
        private const int TagSize = 16;


        public static string Encrypt(byte[] data, byte[] key, byte[] iv, byte[] tag)
        {
            byte[] sealedData = new byte[data.Length + TagSize];

            using (AesGcm aes = new AesGcm(key, TagSize))
            {
                aes.Encrypt(iv, data, sealedData.AsSpan(0, data.Length), sealedData.AsSpan(data.Length), tag);
            }

            return Convert.ToBase64String(sealedData);
        }


        public static string Decrypt(byte[] data, byte[] key, byte[] iv, byte[] tag)
        {
            byte[] plainData = new byte[data.Length - TagSize];

            using (AesGcm aes = new AesGcm(key, TagSize))
            {
                aes.Decrypt(iv, data.AsSpan(0, plainData.Length), data.AsSpan(plainData.Length), plainData, tag);
            }

            return Encoding.UTF8.GetString(plainData);
        }


        public static string Checksum(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data));
        }
    }
}
