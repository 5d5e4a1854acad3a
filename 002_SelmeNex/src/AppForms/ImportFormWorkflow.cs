using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;

namespace SelmeNex.AppForms
{
    /// <summary>
    /// A UI for import a profile
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "Used from js")]
    public class ImportFormWorkflow : IImportWorkflow
    {

        #region import profile

        private readonly IProfileManager _profileManager;

        private readonly IReplayUIDialogFactory _uiFactory;
        private readonly IReplayAppConsts _consts;

        public ImportFormWorkflow(
            IProfileManager profileManager,
            IReplayUIDialogFactory uiFactory,
            IReplayAppConsts consts
            )
        {
            _profileManager = profileManager;
            _uiFactory = uiFactory;
            _consts = consts;
        }


        public bool IsBusy { get; private set; }

        public AppDialogResult Result { get; set; }

        private CancellationTokenSource _importCts;

        /// <summary>
        /// Returns null instead of a value when already busy, when path is empty, or when the
        /// import fails; the password is not used.
        /// </summary>
        public IObservable<string> StartImport(string path, string password, Action<int> progress)
        {
            return Rxn.Create<string>(() =>
                           {
                               // Re-entrant calls while an import runs are dropped, not queued.
                               if (IsBusy) return null;
                               try
                               {
                                   IsBusy = true;
                                   if (String.IsNullOrEmpty(path))
                                   {
                                       ShowAlert(_consts.MsgText_ImportPathIsNotSet,
                                           _consts.MsgTitle_Import);
                                       return null;
                                   }

                                   progress(0);

                                   // This token is what CancelImport cancels, but Import below
                                   // runs with CancellationToken.None.
                                   _importCts = new CancellationTokenSource();

                                   try
                                   {
                                       if (!Import(path)) return null;
                                   }
                                   catch (Exception ex)
                                   {
                                       ShowAlert(string.Format(_consts.MsgText_ImportFailed, ex.GetBaseException().Message),
                                           _consts.MsgTitle_ImportFailed);
                                       return null;
                                   }

                                   ShowInfo(string.Format(_consts.MsgText_ImportCompleted, path),
                                       _consts.MsgTitle_ImportCompleted);
                                   return path;

                               }
                               finally
                               {
                                   // Always clears the busy flag, including on the early null
                                   // returns.
                                   IsBusy = false;

                               }
                           });
        }

        /// <summary>
        /// The device record is read before the import and written back after, so the imported
        /// profile does not replace it. Returns false when the import was not done; its alert is
        /// shown here.
        /// </summary>
        private bool Import(string path)
        {
            DeviceRecord deviceRecord;
            var imported = true;

            try
            {
                deviceRecord = _profileManager.GetProfileDeviceRecord();
            }
            catch (Exception e)
            {
                ShowAlert(String.Format(_consts.MsgTextFmt_UnableToReadDeviceRecord, e.Message),
                _consts.MsgTitle_Import);
                // Without a device record the import is not attempted at all.
                return false;
            }

            try
            {
                // A failed import is shown as an alert; the device record is still restored
                // and no exception reaches StartImport.
                _profileManager.Import(path, CancellationToken.None).WaitR();
            }
            catch (Exception ex)
            {
                ShowAlert(String.Format(_consts.MsgText_ImportFailed,ex.Message),
                    _consts.MsgTitle_Import);
                imported = false;
            }

            try
            {
                // A device that had no record has none to restore.
                if (deviceRecord != null)
                    _profileManager.SetProfileDeviceRecord(deviceRecord);
            }
            catch (Exception e)
            {
                ShowAlert(String.Format(_consts.MsgTextFmt_UnableToWriteDeviceRecord, e.Message),
                    _consts.MsgTitle_Import);
            }
            return imported;
        }

        public void CancelImport()
        {
            // Only an OK answer cancels and clears the busy flag; dialog errors are logged and
            // treated as Cancel.
            ShowQuestion(_consts.MsgText_CancelImport, _consts.MsgTitle_Import)
            .IIf(r => r == AppDialogResult.OK,
                _=>
                {
                    _importCts?.Cancel();
                    IsBusy = false;
                })
            .Catch((Exception e) =>
            {
                Logger.LogError("while canceling import",e);
                return AppDialogResult.Cancel.ToObservable();
            })
            .CatchAndLogErrors();
        }

        private IObservable<AppDialogResult> ShowQuestion(string message, string title)
        {
            return _uiFactory.ShowQuestion(message, title);
        }

        public void ShowInfo(string message, string title)
        {
            _uiFactory.ShowInfo(message, title).CatchAndLogErrors();
        }
        public void ShowAlert(string message, string title)
        {
            _uiFactory.ShowAlert(message,title).CatchAndLogErrors();
        }
        #endregion
    }
}
