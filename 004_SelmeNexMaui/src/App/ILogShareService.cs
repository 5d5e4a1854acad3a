using System;
using System.Reactive;

namespace SelmeNex.Maui.App;

/// <summary>
/// Hands an exported log file to the platform's share sheet.
/// </summary>
public interface ILogShareService
{
    IObservable<Unit> ShareFile(string fileToShare);
}
