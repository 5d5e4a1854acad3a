/*
 * Holds the app's directory locations and all of its user-facing texts for IReplayAppConsts. The
 * three directory setters share one pipeline: Noramlise swaps a null or shallow path for a
 * SelmeNex folder under a special folder, CreateIfNotExist makes sure that folder exists or yields
 * null, and the result is stored and logged. The derived paths (profile caches, preparation
 * folder, backup package, logo) are rebuilt from the stored directories on every read, so they
 * follow any later assignment to the setters. The constructor fills the message texts and runs two
 * of the directory setters with null to obtain the default folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using SelmeNex.Domain;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using static SelmeNex.Domain.Services.Application.Remote.ReplayApp;

namespace SelmeNex.Domain.Interface
{
    public class ReplayConsts : IReplayAppConsts
    {

        /// <summary>
        /// Backing stores for the three directory properties; each holds the path that was created
        /// or found, or null when creation failed or its setter has not run.
        /// </summary>
        protected string _appDir;
        protected string _userDir;
        protected string _roamingDir;

        public virtual string AppWorkingDirectory
        {
            get { return _appDir; }
            // Logs the resolved path. A null or too-shallow value falls back to a SelmeNex folder
            // under roaming AppData. The folder is then created, and the stored value becomes null
            // if creation fails.
            set { Logger.LogDebug("appDir", (_appDir = CreateIfNotExist(Noramlise(value,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))))); }
        }

        /// <summary>
        /// Same pipeline as AppWorkingDirectory, but a null or shallow value falls back to SelmeNex
        /// under local, non-roaming AppData.
        /// </summary>
        public virtual string UserWorkingDirectory
        {
            get { return _userDir; }
            set { Logger.LogDebug(nameof(_userDir), (_userDir = CreateIfNotExist(Noramlise(value,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))))); }
        }

        /// <summary>
        /// Uses the same roaming AppData fallback as AppWorkingDirectory; the constructor never
        /// assigns it, so it reads null until a caller sets it.
        /// </summary>
        public virtual string RoamingDirectory
        {
            get { return _roamingDir; }
            set { Logger.LogDebug(nameof(_roamingDir), (_roamingDir = CreateIfNotExist(Noramlise(value, 
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))))); }
        }

        /// <summary>
        /// Built by plain concatenation with forward slashes, not Path.Combine; if
        /// UserWorkingDirectory is null the result is only the part starting with /web.
        /// </summary>
        public virtual string LogoUrl => UserWorkingDirectory +"/web/indexhtml/logo.png";

        /// <summary>
        /// Returns dir unchanged when it already exists or was just created, and null otherwise.
        /// Every exception is logged and turned into a null return, including the
        /// ArgumentNullException that Directory.CreateDirectory raises for a null dir, so callers
        /// must check for null rather than catch.
        /// </summary>
        protected string CreateIfNotExist(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    return dir;
                }
                // The Exists check turns a folder that is still missing after creation into the
                // same logged null result as an exception.
                if (!Directory.CreateDirectory(dir).Exists)
                {
                    throw new Exception($"There was a problem trying to create DIR({dir})");
                }
                return dir;
            }
            catch (Exception e)
            {
                Logger.LogError("Could not create dir", dir, e);
                return null;
            }
        }

        /// <summary>
        /// Only null and paths less than two levels below a root are replaced. For example,
        /// "C:\data" has directory "C:\" with no parent, so it becomes "&lt;root&gt;\SelmeNex".
        /// "C:\data\app" is kept as given.
        /// </summary>
        protected string Noramlise(string value, string root)
        {
            // A relative value is first resolved against the process's current directory before
            // its depth is checked. An empty string passes the null test but FileInfo rejects it
            // with an ArgumentException, which escapes the property setter because
            // CreateIfNotExist only runs afterwards.
            if (value == null || new FileInfo(value).Directory?.Parent == null)
            {
                return Path.Combine(root, "SelmeNex");
            }

            return value;
        }

        /// <summary>
        /// Path.Combine throws ArgumentNullException if the working directory is null, for example
        /// after a failed folder creation; the same holds for UserProfileDirectory. Neither getter
        /// creates the Cache subfolder.
        /// </summary>
        public string AppProfileDirectory => Path.Combine(AppWorkingDirectory, "Cache");

        public string UserProfileDirectory => Path.Combine(UserWorkingDirectory, "Cache");

        public string MsgText_AnotherInstanceIsRunning { get; set; }
        public string SslCert { get; set; }
        public string MsgTitle_Default { get; set; }
        public string MsgText_InitFailed { get; set; }
        public string MsgText_UnlockFailed { get; set; }

        public string BrowserForm_ExitDialog_Text { get; set; }

        public string BrowserForm_ExitDialog_Caption { get; set; }

        public string BrowserForm_ResetDialog_Text { get; }

        public string BrowserForm_ResetDialog_Caption { get; }

        public string MsgText_ExportPathIsNotSet { get; set; }
        public string MsgText_ImportPathIsNotSet { get; set; }
        public string MsgTitle_Import { get; set; }
        public string MsgTextFmt_UnableToReadDeviceRecord { get; set; }
        public string MsgTextFmt_UnableToWriteDeviceRecord { get; set; }
        public string MsgText_CancelImport { get; set; }
        public string MsgTitle_ImportFailed { get; set; }
        public string MsgText_ImportFailed { get; set; }
        public string MsgText_ImportCompleted { get; set; }
        public string MsgTitle_ImportCompleted { get; set; }
        public string ImportBtnTitle { get; set; }
        public string CancelBtnTitle { get; set; }
        public string UnlockOnBtn { get; set; }
        public string MsgTitle_Export { get; set; }
        public string MsgText_ExportPasswordIsRequired { get; set; }
        public string MsgText_ConfirmationIsInvalid { get; set; }
        public string MsgText_CancelExport { get; set; }
        public string ExportBtnTitle { get; set; }
        public string MsgText_ExportCompleted { get; set; }
        public string MsgText_ExportFailed { get; set; }
        public string MsgTitle_ExportFailed { get; set; }
        public string MsgTitle_ExportCompleted { get; set; }
        public string AppTitle { get; set; }
        public string SelectBtnTitle { get; set; }
        public string WarningMsg { get; set; }
        public string ExtractBtnTitle { get; set; }
        public string MsgTitle_StudentExtract { get; set; }
        public string MsgText_SessionToken_Required { get; set; }
        public string MsgText_SessionToken_NotLength { get; set; }
        public string MsgText_SessionToken_NotLength_Log { get; set; }
        public string MsgText_Location_Required { get; set; }
        public string MsgText_Location_Incorrect { get; set; }
        public string MsgText_Connected { get; set; }
        public string MsgText_TokenNotMatch { get; set; }
        public string MsgText_TokenNotMatch_Log { get; set; }
        public string MsgText_NoStudentData { get; set; }
        public string MsgText_NoStudentData_Log { get; set; }
        public string MsgText_AgreementIsRequired { get; set; }
        public string MsgText_ExtractFailed { get; set; }
        public string MsgText_ExtractNotPossible { get; set; }

        /// <summary>
        /// Every read tries to create the backups folder. If that fails, CreateIfNotExist returns
        /// null and the ?? falls back to the same path uncreated, so the result is always a path
        /// such as &lt;app&gt;\backups\ReplayBasePackage.zip rather than null, provided
        /// AppWorkingDirectory is set.
        /// </summary>
        public string BackupPackageFilename => Path.Combine(
            CreateIfNotExist(Path.Combine(AppWorkingDirectory, "backups")) ?? Path.Combine(AppWorkingDirectory, "backups"),
            "ReplayBasePackage.zip");

        /// <summary>
        /// Only builds the path; unlike the backups folder, PreparationTemp is not created by this
        /// getter.
        /// </summary>
        public string AppPreparationDirectory => Path.Combine(UserWorkingDirectory, "PreparationTemp");

        public string MsgText_SessionToken_Incorrect { get; set; }
        public string MsgText_SessionToken_Incorrect_Log { get; set; }
        public string[] args { get; set; }
        public string ZoomValue { get; set; }
        public float Width { get; set; } = 800;
        public float Height { get; set; } = 600;
        /// <summary>
        /// Decided once, when the instance is constructed: 5 seconds if DEBUG_EnableDEBUGMODE is
        /// true, otherwise 30. A later change to that flag does not affect an existing instance.
        /// </summary>
        public TimeSpan ServiceConnectTimeout { get; set; } =
            DEBUG_EnableDEBUGMODE ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(30);

        public string SplashHtml { get; set; } = $"http://localhost:8886/splash.html";

        public TimeSpan ProcessKillingInternval { get; set; } = TimeSpan.FromSeconds(1);

        public string IndexHtml { get; set; } = $"http://localhost:8886/index.html";

        public ReplayConsts()
        {
            SplashHtml = "http://localhost:8886/splash.html";
            IndexHtml = $"http://localhost:8886/index.html";
            // args starts as an empty array, not null.
            args = new string[0];

            // Assigning null runs each setter's fallback, so constructing this object creates
            // SelmeNex folders under roaming and local AppData as a side effect and logs both
            // paths.
            AppWorkingDirectory = null;
            UserWorkingDirectory = null;


            BrowserForm_ExitDialog_Text = "Are you sure you want to exit?";
            BrowserForm_ExitDialog_Caption = "Exit SelmeNex";

            // These two properties have no setter, so the constructor is the only place their text
            // can be assigned.
            BrowserForm_ResetDialog_Text = "You are about to reset all data on this device.\r\nAny unsubmitted data will be lost!\r\n\r\nAre you sure you wish to proceed?";
            BrowserForm_ResetDialog_Caption = "WARNING: Reset ALL SelmeNex Data ?";

            MsgText_AnotherInstanceIsRunning = "Other instances of the SelmeNex are still running, please close it in order to start another one.";
            // Contains a {0} placeholder for string.Format; the import-failed, import-completed,
            // export-failed and export-completed texts below carry one as well.
            MsgText_InitFailed = "SelmeNex initialization failed!\r\n{0}";
            MsgText_UnlockFailed = "Unable to unlock some profile files, app behaviour might be unpredictable.";


            MsgTitle_Default = "SelmeNex";
            UnlockOnBtn = "Ok";
            MsgText_CancelImport = "Are you sure that you want to cancel profile import?";
            MsgText_ImportCompleted = "The prepare file was imported successfully.\nReplay will now restart.";

            //////////Import
            MsgText_ImportFailed = "Profile '{0}' failed to import ";
            // Replaces the MsgText_CancelImport and MsgText_ImportCompleted values assigned just
            // above, so these later strings are the ones left after construction.
            MsgText_CancelImport = $"Cancelled import";
            MsgText_ImportCompleted = "Import of '{0}' successful";


            /////////////////// Export
            AppTitle = "SelmeNex";
            MsgTitle_ExportCompleted = "Export successful";
            MsgTitle_ExportFailed = "Export failed";
            MsgText_ExportFailed = "Export to '{0}' failed";
            MsgText_ExportCompleted = "Export to '{0}' successful";
            MsgText_ExportPasswordIsRequired = "Please enter a password.";
            MsgText_ExportPathIsNotSet = "Destination file filename isn't set.";
            MsgText_ImportPathIsNotSet = "Source file filename isn't set.";
            MsgText_ConfirmationIsInvalid = "Password not provided or does not match confirmation.";
            MsgText_CancelExport = $"Are you sure that you want to cancel profile export?";
            CancelBtnTitle = "Cancel";
            ExportBtnTitle = "Export";
            ImportBtnTitle = "Import";
            MsgTitle_Import = "Import";
            MsgTitle_Export = "Export";

            MsgTextFmt_UnableToReadDeviceRecord = "Unable to read Replay Record file. Please check filenames and/or permissions";
            MsgTextFmt_UnableToWriteDeviceRecord = "Unable to write Replay Record file. Please check filenames and/or permissions";
            WarningMsg = "You are about to export student data from this Replay device. Please follow security protocol for chain of custody by ensuring the exported data is kept safe and secure until it is imported into the Remote device. Once successfully imported into Remote and the session has been reconciled to the Assessment Platform, please destroy any copies of response data and ensure this Replay device has been correctly shut down.";
            SelectBtnTitle = "Select";

            ////////////Student Response Extraction

            ExtractBtnTitle = "Extract";
            MsgTitle_StudentExtract = "Student Response Extraction";


            ////////////// Validation Messages for Extraction
            MsgText_SessionToken_Required = "Session token is required";
            MsgText_SessionToken_Incorrect = "Incorrect Session Token. Please enter the valid Session Token";
            MsgText_SessionToken_Incorrect_Log = "Student Response Extract validation failed. Incorrect Session Token";

            // The 16-character length appears here only as text; this class performs no length
            // check.
            MsgText_SessionToken_NotLength = "Token Length not 16 characters";
            MsgText_SessionToken_NotLength_Log = "Student Response Extract validation failed. Token Length not 16 characters";

            MsgText_Location_Required = "Location is required";

            MsgText_Location_Incorrect = "Incorrect Location. Please select the valid Location";
            MsgText_Connected = "Replay has a connection with Remote. Extract not required. Please cancel";
            // These assignments replace the extraction validation texts set just above with
            // versions that end in a full stop; only these remain after construction.
            MsgText_SessionToken_Required = "Session token is required.";
            MsgText_SessionToken_NotLength = "Token Length not 16 characters.";
            MsgText_SessionToken_NotLength_Log = "Student Response Extract validation failed. Token Length not 16 characters.";

            MsgText_Location_Required = "Location is required.";

            MsgText_Location_Incorrect = "Incorrect Location. Please select the valid Location.";
            MsgText_Connected = "Replay has a connection with Remote. Extract not required. Please cancel.";

            MsgText_TokenNotMatch = "The session token doesn't match any tokens on this device.";
            MsgText_TokenNotMatch_Log = "Student response extract validation failed. The session token doesn't match any tokens on this device.";

            MsgText_NoStudentData = "There is no student data to extract for this session token.";
            MsgText_NoStudentData_Log = "Student Response Extract validation failed. There is no student data to extract for this session token.";

            MsgText_AgreementIsRequired = "Agreement is required.";

            MsgText_ExtractFailed = "Student Response Extract Process Failed";

            MsgText_ExtractNotPossible = "Extraction is not possible. Replay is not paired with Remote.";


        }


    }
}
