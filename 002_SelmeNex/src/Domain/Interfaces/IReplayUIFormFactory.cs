/*
 * Opens the secondary forms, each returning its outcome as an observable of a result type.
 * SetMainWindow takes the owner as object, so any window type fits the signature.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayUIFormFactory
    {
        void Init(string[] args);
        void SetMainWindow(object control);
        IObservable<AdminActionDialogResult> ShowAdminActionDialog();
        IObservable<AppDialogResult> ShowImportProfileDialog();
        IObservable<AppDialogResult> ShowDisconnectedBanner();
        IObservable<AppDialogResult> ShowExtractStudentResponseDialog();
        IObservable<HttpAuthDialogResult> ShowHttpAuthDialog();
    }
}
