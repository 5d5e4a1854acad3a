using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// Keeps a typed password encrypted while it is passed between a dialog and its user. AES with
    /// the app's config key; the IV is stored in front of the cipher text, all base64 encoded.
    /// </summary>
    public static class EncryptionProvider
    {
        public static string GetEncryptedValue(string value)
        {
            if (value == null) return null;

            using (var aes = Aes.Create())
            {
                aes.Key = AppConfigExtensions.Key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(value);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    var result = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(result, 0);
                    cipher.CopyTo(result, aes.IV.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        public static string GetDecryptedValue(this string value)
        {
            if (value == null) return null;

            var all = Convert.FromBase64String(value);
            using (var aes = Aes.Create())
            {
                aes.Key = AppConfigExtensions.Key;
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
            }
        }
    }
}
