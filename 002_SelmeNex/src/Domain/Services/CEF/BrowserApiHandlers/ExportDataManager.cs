/*
 * Asks the page in the replay browser for data and delivers the reply as an observable.
 * ExtractData runs a script that calls the page's extraction service and posts the result back
 * through the host object, tagged with a fresh export id. DataFound receives it through the
 * ExtractData handler, checks the id and completes the replay subject. The export id and the
 * subject are shared state replaced on each subscription, so DataFound accepts only the reply to
 * the latest extraction.
 */
using System;
using System.Reactive.Subjects;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Rxns;

namespace SelmeNex.Domain.Services.CEF.BrowserApiHandlers
{
    public class ExportDataManager : IDataExtractorManager
    {
        /// <summary>
        /// Replays the single result so a subscriber arriving after the browser answers still
        /// receives it. Each extraction gets a new one.
        /// </summary>
        ISubject<ExportTask> _exportTask = new ReplaySubject<ExportTask>(1);
        readonly IReplayBrowser _browser;
        readonly IReplayAppConfigManager _appConfigManager;
        string exportId;

        IObservable<ExportTask> ExportData => _exportTask;

        public ExportDataManager(IReplayBrowser browser, IReplayAppConfigManager replayAppConfigManager)
        {
            _browser = browser;
            _appConfigManager = replayAppConfigManager;
        }

        public void DataFound(ExportTask exportResult)
        {
            // Requires an extraction to have started, since exportId is only assigned inside
            // ExtractData; a reply carrying an older id is rejected.
            if (!exportId.Equals(exportResult.ExportId))
            {
                throw new Exception($"Could not find a data export for Id:{exportResult.ExportId}");
            }

            _exportTask.OnNext(exportResult);
            // Completing after the one value ends each subscriber's stream, so a caller receives a
            // single ExportTask.
            _exportTask.OnCompleted();
        }

        public IObservable<ExportTask> ExtractData(string token)
        {
            // Deferred: nothing reaches the browser until someone subscribes, and every
            // subscription starts a new export id and result.
            return Rxn.DfrCreate(() =>
            {
                exportId = Guid.NewGuid().ToString();
                _exportTask = new ReplaySubject<ExportTask>(1);
                var appcfg = _appConfigManager.Get();
                // Falls back to the device id when the name is null or empty; tokenObj below still
                // carries the raw DeviceName.
                var deviceName = string.IsNullOrEmpty(appcfg.DeviceName)
                    ? appcfg.DeviceId : appcfg.DeviceName;
                // Hours, minutes and seconds are joined by underscores, so the stamp has no
                // colons.
                var timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH_mm_ss.fff");
                var tokenObj = new { token, deviceName = appcfg.DeviceName, deviceId = appcfg.DeviceId, timestamp };
                
                // User-supplied values sit inside single-quoted script strings and go through
                // EscapeForScript; the GUID and the timestamp contain no quotes or backslashes.
                // Doubled braces become literal braces in the script. Until receives a callback
                // that forwards its argument to the subject's OnError.
                _browser.ExecuteScript($@"
                ngInvoke((rtpService) => rtpService.reconcileFileService.extractDataToReplay('{EscapeForScript(tokenObj.ToJson())}'))
                .then(extractData => {{
                    let exportId = '{exportId}';
                    let deviceName = '{EscapeForScript(deviceName)}';
                    let timestamp = '{timestamp}';
                    let response = {{ exportId, data: extractData, deviceName, timestamp }};

                    __windowsAppHostObject.handleBrowserRequest('ExtractData.sendToExtractor', JSON.stringify(response), () => {{}});
                }})
                ").Until(x => _exportTask.OnError(x));

                return ExportData;
            });
        }

        static string EscapeForScript(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Backslashes are doubled first so the backslashes added for quotes and line breaks
            // are not doubled again; e.g. it's becomes it\'s.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }

    /// <summary>
    /// Shape of the JSON the page script posts: exportId, data, deviceName and timestamp.
    /// </summary>
    public class ExportTask
    {
        public string ExportId { get; set; }
        public string Data { get; set; }
        public string deviceName { get; set; }
        
        public string timestamp { get; set; }
    }
}
