/*
 * Groups in one contract the paths, user-facing message texts, dialog captions, button titles,
 * timeouts, startup arguments and window settings that the rest of the application reads.
 * Directory and file values come first, then message and caption strings, then browser and window
 * settings such as size, certificate, logo and zoom.
 */
using SelmeNex.Domain.Interfaces;
using Newtonsoft.Json;
using Rxns;
using Rxns.Interfaces;
using System;

namespace SelmeNex.Domain.Interfaces
{
    public interface IReplayAppConsts
    {
        /// <summary>
        /// Both working directories are settable, so an implementation must allow them to change
        /// after construction. The profile, preparation and backup values below are read-only.
        /// </summary>
        string AppWorkingDirectory { get; set; }
        string UserWorkingDirectory { get; set; }
        string AppProfileDirectory { get; }
        string BackupPackageFilename { get; }
        string AppPreparationDirectory { get; }
        string UserProfileDirectory { get; }
        string MsgText_AnotherInstanceIsRunning { get; }
        string MsgTitle_Default { get; }
        string MsgText_InitFailed { get; }
        string MsgText_UnlockFailed { get; }
        /// <summary>
        /// Held as a TimeSpan, so callers can pass it straight to timeout parameters without
        /// converting units.
        /// </summary>
        TimeSpan ServiceConnectTimeout { get; }
        string BrowserForm_ExitDialog_Text { get; }
        string BrowserForm_ExitDialog_Caption { get; }
        string BrowserForm_ResetDialog_Text { get; }
        string BrowserForm_ResetDialog_Caption { get; }
        string MsgText_ExportPathIsNotSet { get; }
        string MsgTitle_Import { get; }
        string MsgTextFmt_UnableToReadDeviceRecord { get; }
        string MsgTextFmt_UnableToWriteDeviceRecord { get; }
        string MsgText_CancelImport { get; }
        string MsgTitle_ImportFailed { get; }
        string MsgText_ImportFailed { get; }
        string MsgText_ImportCompleted { get; }
        string MsgTitle_ImportCompleted { get; }
        string ImportBtnTitle { get; }
        string CancelBtnTitle { get; }
        string UnlockOnBtn { get; }
        /// <summary>
        /// From here on every member has a setter except LogoUrl. Members above this line are
        /// mostly read-only.
        /// </summary>
        string MsgTitle_Export { get; set; }
        string MsgText_ExportPasswordIsRequired { get; set; }
        string MsgText_ConfirmationIsInvalid { get; set; }
        string MsgText_CancelExport { get; set; }
        string ExportBtnTitle { get; set; }
        string MsgText_ExportCompleted { get; set; }
        string MsgText_ExportFailed { get; set; }
        string MsgTitle_ExportFailed { get; set; }
        string MsgTitle_ExportCompleted { get; set; }
        string AppTitle { get; set; }
        string MsgText_ImportPathIsNotSet { get; set; }
        string IndexHtml { get; set; }
        string SplashHtml { get; set; }
        string ExtractBtnTitle { get; set; }
        string SelectBtnTitle { get; set; }
        string WarningMsg { get; set; }
        string MsgTitle_StudentExtract { get; set; }
        string MsgText_SessionToken_Required { get; set; }
        string MsgText_SessionToken_NotLength { get; set; }
        string MsgText_SessionToken_NotLength_Log { get; set; }
        string MsgText_Location_Required { get; set; }
        string MsgText_Location_Incorrect { get; set; }
        string MsgText_Connected { get; set; }
        string MsgText_TokenNotMatch { get; set; }
        string MsgText_TokenNotMatch_Log { get; set; }
        string MsgText_NoStudentData { get; set; }
        string MsgText_NoStudentData_Log { get; set; }
        string MsgText_AgreementIsRequired { get; set; }
        string MsgText_ExtractFailed { get; set; }
        string MsgText_ExtractNotPossible { get; set; }
        TimeSpan ProcessKillingInternval { get; set; }
        string[] args { get; set; }
        /// <summary>
        /// Width and Height are floats, so fractional sizes can be stored.
        /// </summary>
        float Width { get; set; }
        float Height { get; set; }
        string SslCert { get; set; }
        string LogoUrl { get; }
        string ZoomValue { get; set; }
    }
}
