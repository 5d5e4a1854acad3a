/*
 * Signs and verifies config objects as JSON. ToSignedJson stores an HMAC-SHA256 of the object's
 * indented JSON in Sign before serializing it. FromSignedJson deserializes, recomputes the same
 * HMAC and rejects a mismatch with ConfigSecurityException. Both paths run through CalculateSign,
 * so its serializer settings and the excluded DeviceName property must stay identical for
 * signatures to match. Sign is left cleared on the object after either call.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using Newtonsoft.Json;

namespace SelmeNex.Domain.Services.Application.App
{
    public static class AppConfigExtensions
    {
        private static readonly string hexkey = "0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00";
        /// <summary>
        /// Rebuilt on every read: each comma-separated entry is trimmed, its two-character prefix
        /// is dropped and the rest is parsed as hex, giving one byte per entry.
        /// </summary>
        public static byte[] Key => hexkey
            .Split(',')
            .Select(hex => byte.Parse(hex.Trim().Substring(2), NumberStyles.HexNumber)).ToArray();


        private static string CalculateSign<T>(T obj) where T : ISignedConfig
        {
            var objectToSignJson = obj;
            // Sign must be null while hashing so the signature never covers itself, which is why
            // FromSignedJson copies the stored value before calling this.
            objectToSignJson.Sign = null;
            // When T itself declares DeviceName, it is left out of the hashed JSON, so it can
            // change without breaking the signature.
            var resolver = new IgnoresPropertyResolver<T>(nameof(AppConfig.DeviceName));
            var forSigning = JsonConvert.SerializeObject(objectToSignJson, Formatting.Indented,
                new JsonSerializerSettings() {ContractResolver = resolver});

            var hmac = new System.Security.Cryptography.HMACSHA256(Key);
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(forSigning)));
        }

        public static string ToSignedJson<T>(this T obj) where T : ISignedConfig
        {
            try
            {
                obj.Sign = CalculateSign(obj);
                return obj.ToJson();
            }
            finally
            {
                obj.Sign = null;
            }
        }

        public static T FromSignedJson<T>(this string json) where T : class, ISignedConfig
        {
            var obj = json.FromJson<T>();



#pragma warning disable 618
            // Only the macOS case with a blank Sign gets through unsigned, and then only as a
            // fresh AppConfig; any other unsigned input throws in the else branch.
            if (ReplayApp.Platform == ReplayPlatform.MacOS && obj.Sign.IsNullOrWhitespace())
#pragma warning restore 618
            {
                // macos does not have any signed configs so far. We'll keep the config (because it has the username)
                // but delete everything else
                obj = new AppConfig() {DeviceName = (obj as AppConfig)?.DeviceName, WasCleaned = true} as T;
                if (obj == null)
                {
                    throw new ConfigSecurityException("Configuration is not signed");
                }

            }
            else
            {
                if (string.IsNullOrEmpty(obj.Sign))
                {
                    throw new ConfigSecurityException("Configuration is not signed");
                }

                var cachedSign = obj.Sign;

          
                var sign = CalculateSign(obj);
                if (sign != cachedSign)
                {

                    throw new ConfigSecurityException("Invalid configuration signature");
                }
            }

           

            obj.Sign = null;
           
            return obj;
        }
    }
}
