using System;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Encryption and hashing of the passwords typed into the admin and proxy dialogs.
    /// </summary>
    public interface IPasswordService
    {
        IObservable<string> EncryptAes(string text);
        IObservable<string> DecryptAes(string text);
        IObservable<string> GetShaHash(string text);
        IObservable<string> GetSha256HashAsHexString(string text);
    }
}
