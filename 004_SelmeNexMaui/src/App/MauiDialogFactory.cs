/*
 * Opens the MAUI file picker filtered by the given extensions and emits the chosen file's full
 * path, using the same extension list for each listed platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Rxns.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace SelmeNex.Maui.App;

public class MauiDialogFactory
{
    public static IObservable<string> ShowOpenFile(string filterName, string[] filterExtentsions, object parent)
    {
        // No extensions, or only blank ones, fall back to *.* so the picker still gets a filter.
        if (!filterExtentsions.AnyItems() || filterExtentsions.All(e => e.IsNullOrWhitespace()))
        {
            filterExtentsions = new string[] { "*.*" };
        }
        var action = FilePicker.PickAsync(new PickOptions
        {
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> {
                { DevicePlatform.iOS, filterExtentsions },
                { DevicePlatform.Android, filterExtentsions },
                { DevicePlatform.UWP, filterExtentsions },
                { DevicePlatform.Tizen , filterExtentsions },
                { DevicePlatform.macOS, filterExtentsions }}
            )
        }).ToObservable();
        return action.Select(r =>
        {
            // A cancelled pick gives a null result, so null is logged and emitted as the path.
            Logger.LogDebug("saw open file result " + r?.FullPath);
            return r?.FullPath;
        });
    }
}
