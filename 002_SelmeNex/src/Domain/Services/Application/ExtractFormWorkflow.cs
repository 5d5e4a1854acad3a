/*
 * Turns data extracted for a token into a saved file and reports the outcome as an ExtractError.
 * The manager's output is parsed as a JSON dictionary whose marker keys signal failures; only when
 * none is present and the target directory exists is the raw JSON written to disk and then
 * checked.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.CEF.BrowserApiHandlers;
using Rxns;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.IO;

namespace SelmeNex.Domain.Services.Application
{
    public class ExtractFormWorkflow : IExtractWorkflow
    {
        readonly IReplayUIThread _uiThread;
        readonly IDataExtractorManager _dataExtractorManager;

        public ExtractFormWorkflow(IDataExtractorManager dataExtractorManager, IReplayUIThread uiThread)
        {
            _uiThread = uiThread;
            _dataExtractorManager = dataExtractorManager;
        }

        /// <summary>
        /// Each emission from ExtractData maps to one ExtractError; an empty dictionary throws
        /// inside Select, so the stream ends with an error rather than a value.
        /// </summary>
        public IObservable<ExtractError> StartExtract(string path, string token) => Rxn.DfrCreate<ExtractError>(() =>
            _dataExtractorManager.ExtractData(token)
            .Select(extractedData =>
            {
                var dataToExtract = extractedData.Data.FromJson<Dictionary<string, object>>();
                if (dataToExtract.Count == 0)
                {
                    throw new Exception("Error handle extract");
                }

                // Marker keys are tested in this order, so when several are present the first
                // wins, e.g. hasConnectedRemote over tokenNotMatch.
                if (dataToExtract.ContainsKey("hasConnectedRemote"))
                {
                    return ExtractError.HasConnectedRemote;
                }

                if (dataToExtract.ContainsKey("tokenNotMatch"))
                {
                    return ExtractError.TokenNotMatch;
                }

                if (dataToExtract.ContainsKey("noStudentData"))
                {
                    return ExtractError.NoStudentData;
                }

                if (!Directory.Exists(path))
                {
                    return ExtractError.NoDirectory;
                }

                // For deviceName "A" and timestamp 5 the file is A_5.dat, holding the unparsed
                // JSON string.
                var fileName = extractedData.deviceName + "_" + extractedData.timestamp + ".dat";

                File.WriteAllText(Path.Combine(path, fileName), extractedData.Data);

                if (!File.Exists(Path.Combine(path, fileName)))
                {
                    return ExtractError.NoSavedFile;
                }

                return ExtractError.NotError;
            })
        );
    }
}
