using System;
using System.Security.Cryptography;
using System.Text;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Keeps the account password out of plain sight in the logbook's extension data: it is
    /// protected with the system's key of the current user, so only that user reads it back.
    /// </summary>
    class PasswordCrypto
    {
        public static string Encrypt(string text)
        {
            if (text == null || text.Length == 0)
                return "";
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string text)
        {
            if (text == null || text.Length == 0)
                return "";
            byte[] data = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
        }
    }
}
