/*
 * Shows dialogs through observables: a question yields an AppDialogResult, info and alerts yield
 * Unit, and file pickers yield the chosen path as a string.
 */
using System;
using System.Reactive;

namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayUIDialogFactory
    {
        /// <summary>
        /// Marked Obsolete without a message, so callers get only a generic warning.
        /// </summary>
        [Obsolete]
        void SetMainWindow(Object control);
        IObservable<AppDialogResult> ShowQuestion(string message, string title);
        IObservable<Unit> ShowInfo(string message, string title);
        IObservable<Unit> DismissAlert();
        IObservable<Unit> ShowAlert(string message, string title);
        IObservable<string> ShowOpenFile(string filterName, string[] filterExtentsions, Object parent);
        void Init(string[] args);
        IObservable<string> OpenSaveFile(string suggestedFilename);
    }
}
