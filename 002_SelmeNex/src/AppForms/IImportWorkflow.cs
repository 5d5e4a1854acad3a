using System;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.AppForms
{
    /// <summary>
    /// Imports a test package chosen in the import dialog.
    /// </summary>
    public interface IImportWorkflow
    {
        bool IsBusy { get; }
        AppDialogResult Result { get; set; }
        IObservable<string> StartImport(string path, string password, Action<int> progress);
        void CancelImport();
    }
}
