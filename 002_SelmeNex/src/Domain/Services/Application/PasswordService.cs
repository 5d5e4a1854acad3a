using System;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// Encrypts typed passwords with EncryptionProvider and hashes them with SHA-256.
    /// </summary>
    public class PasswordService : IPasswordService
    {
        public IObservable<string> EncryptAes(string text) => Observable.Return(EncryptionProvider.GetEncryptedValue(text));

        public IObservable<string> DecryptAes(string text) => Observable.Start(() => text.GetDecryptedValue());

        /// <summary>
        /// SHA-256 of the UTF-8 text, base64 encoded.
        /// </summary>
        public IObservable<string> GetShaHash(string text) => Observable.Return(Convert.ToBase64String(Sha256(text)));

        /// <summary>
        /// SHA-256 of the UTF-8 text as lower case hex.
        /// </summary>
        public IObservable<string> GetSha256HashAsHexString(string text) => Observable.Return(Convert.ToHexString(Sha256(text)).ToLowerInvariant());

        private static byte[] Sha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
    }
}
