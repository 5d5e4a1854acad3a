using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using Newtonsoft.Json;
using Rxns;
using Rxns.Interfaces;
using System;
using System.IO.Compression;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// Extraction outcomes; NotError marks success.
    /// </summary>
    public enum ExtractError
    {
        NotError,
        IncorrectSessionToken,
        HasConnectedRemote,
        NoStudentData,
        TokenNotMatch,
        NoDirectory,
        NoSavedFile,
        None = NotError,
        EchoFail = HasConnectedRemote,
        NoStudentDataFound = NoStudentData,
        ZipCreationWarning = NoDirectory,
        ZipCreationFailed = NoSavedFile
    }

    public interface IExtractWorkflow
    {
        /// <summary>
        /// Emits one outcome; the path is the target location and the token is the session
        /// token.
        /// </summary>
        IObservable<ExtractError> StartExtract(string path, string token);
    }
}
