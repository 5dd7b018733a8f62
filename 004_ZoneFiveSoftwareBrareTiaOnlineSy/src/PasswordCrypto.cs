using System;
using System.Security.Cryptography;
using System.Text;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Keeps the account password out of plain sight in the logbook's extension data.
    /// </summary>
    class PasswordCrypto
    {
        private static readonly byte[] key = new Guid("a3f1c2d4-6e5b-4a7c-8d9e-0f1b2c3d4e5f").ToByteArray();
        private static readonly byte[] iv = new Guid("7b2e9c41-d5a8-4f36-b1e0-c4d7a2f9e863").ToByteArray();

        public static string Encrypt(string text)
        {
            if (text == null || text.Length == 0)
                return "";
            using (SymmetricAlgorithm aes = Aes.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string text)
        {
            if (text == null || text.Length == 0)
                return "";
            using (SymmetricAlgorithm aes = Aes.Create())
            {
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(aes.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
