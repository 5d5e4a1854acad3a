/*
 * Receives extraction results that page script posts back and hands them to the extractor manager.
 * Under the name "ExtractData" it registers one method, "sendToExtractor", which matches the
 * "ExtractData.sendToExtractor" request that ExportDataManager's script sends. The JSON body is
 * turned into an ExportTask and given to DataFound.
 */
using System;
using System.Collections.Generic;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;

namespace SelmeNex.Domain.Services.CEF.BrowserApiHandlers
{
    public class DataExtractApiHandler : Browser.BrowserApiHandlers.Common.BrowserApiHandler
    {
        readonly IDataExtractorManager _extractManager;

        public DataExtractApiHandler(IDataExtractorManager extractManager)
        {
            // Fails at construction rather than on the first browser request.
            if (extractManager == null)
            {
                throw new ArgumentNullException(nameof(extractManager));
            }

            _extractManager = extractManager;
        }

        public override string Name => "ExtractData";

        protected override IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers()
        {
            return new Dictionary<string, IBrowserApiHandler>
            {
                ["sendToExtractor"] = new GenericResBrowserApiHandler<bool>(exportJson =>
                {
                    // An exception from DataFound, such as an export id mismatch, leaves this
                    // lambda instead of returning true.
                    var exportResult = exportJson.FromJson<ExportTask>();
                    _extractManager.DataFound(exportResult);
                    return true;
                })
            };
        }
    }
}
