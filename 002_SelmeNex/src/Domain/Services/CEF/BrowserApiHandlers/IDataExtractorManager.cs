/*
 * Connects extraction requests and results. ExtractData returns an observable of ExportTask values
 * for a token, and DataFound takes a found ExportTask.
 */
using Newtonsoft.Json;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace SelmeNex.Domain.Services.CEF.BrowserApiHandlers
{
    public interface IDataExtractorManager
    {
        void DataFound(ExportTask exportResult);
        IObservable<ExportTask> ExtractData(string token);
    }
}
