/*
 * Settings model for the app, holding feature and debug flags, working paths, service addresses
 * and per-platform update downloads. Detect loads it from a JSON file, first writing a
 * default-constructed instance when the file is missing, so a fresh install gets the defaults on
 * disk. Equality and hashing cover only some of the members, so two configs can compare equal
 * while differing in others. DeployedReplayAppConfig pairs a config with the URL it applies to.
 */
using System.IO;
using Rxns.Interfaces;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using System;

namespace SelmeNex.App
{
    public class ReplayAppConfig
    {
        #region Feature Flags
        
        // BUG216
        public bool FEATURE_DisableCleanCache { get; set; } = true;

        public bool FEATURE_AdditionalMacOSPermissions;
        
        public bool FEATURE_EnableExportProfile;
        public bool FEATURE_EnableImportProfile;
        public bool FEATURE_EnableExportStudentResponse;
        public bool FEATURE_EnableAltTab;

        // BUG220
        public bool FEATURE_AlwaysClearCache;

        // BUG221.1 (task bar)
        public bool FEATURE_BlockProhibitedAppFailures;

        // BUG221.2 (start menu and search)
        public bool FEATURE_WinLockdownEscapeProtection;

        // BUG221.3 (disable power options)
        public bool FEATURE_DisablePowerOptionsViaRegistry = true;

        // BUG277
        public bool FEATURE_EnableCtrlO;

        public bool DEBUG_EnforceJrConnection { get; set; } = true;
        public bool DEBUG_EnforceOsLockdowns { get; set; } = true;

        // BUG354
        public bool DEBUG_EnableVMDetection { get; set; } = true;

        public bool DEBUG_EnableAppInsights { get; set; } = true;

        // BUG345
        public bool FEATURE_WindowsRecallLockdown { get; set; } = true;
        /// <summary>
        /// The constructor sets this back to false, so a new config starts with the PWA kiosk off
        /// despite this initializer.
        /// </summary>
        public bool FEATURE_EnablePwaKiosk { get; set; } = true;

        #endregion

        public bool DEBUG_EnableDEBUGMODE { get; set; }
        public bool DEBUG_EnableDEBUGLOGGING { get; set; }
        public bool DEBUG_EnableAutoUpdate { get; set; }

        public bool FEATURE_HardwareBackButtonProtection { get; set; }

        public bool FEATURE_EnableAppVersionBek { get; set; }

        public bool FEATURE_NetworkMonitorShowRefresh = true;
        public bool FEATURE_NetworkMonitorShowRetry = true;
        public bool FEATURE_NetworkMonitorAutoRetry = true;
        public bool FEATURE_ProcessReaper = true;
        public bool FEATURE_ReliableTransfer = true;
        public bool FEATURE_DarkMode;
        public bool FEATURE_NetworkMonitorShowRetryQueue { get; set; }

        public string UserWorkingDirectory { get; set; }
        public string AppWorkingDirectory { get; set; }
        public string StartupUrl { get; set; }
        public string LogoUrl { get; set; } = "logo.png";
        public string SupportUrl { get; set; } = "localhost:8886";
        /// <summary>
        /// The default address comes from the Rssdp library's device locator.
        /// </summary>
        public string SsdpSearchAddress { get; set; } = Rssdp.SsdpDeviceLocator.DefaultAddress;

        public AppUpdateVersionInfo DownloadWindows { get; set; }
        public AppUpdateVersionInfo DownloadmacOS { get; set; }
        public AppUpdateVersionInfo DownloadiOS { get; set; }
        public AppUpdateVersionInfo DownloadAndroid { get; set; }
        
        /// <summary>
        /// Runs after the member initializers, so these assignments set the defaults Detect writes
        /// to a new file. Several only restate an initializer or the type's default value.
        /// </summary>
        public ReplayAppConfig()
        {
            FEATURE_AdditionalMacOSPermissions = true;
            FEATURE_DisableCleanCache = true;
            FEATURE_EnableExportProfile = false;
            FEATURE_EnableImportProfile = false;
            FEATURE_EnableExportStudentResponse = true;
            FEATURE_EnableAltTab = false;
            FEATURE_WinLockdownEscapeProtection = false;
            FEATURE_EnablePwaKiosk = false;
        }

        public override bool Equals(object obj)
        {
            // A ReplayAppConfig takes the typed comparison. Anything else, including null, falls
            // back to reference equality and so compares unequal.
            if (obj is ReplayAppConfig c)
                return this.Equals(c);
            return base.Equals(obj);
        }
        protected bool Equals(ReplayAppConfig other)
        {
            // Only these fifteen members count, so two configs differing only in FEATURE_DarkMode
            // or DownloadWindows are equal.
            return FEATURE_DisableCleanCache == other.FEATURE_DisableCleanCache && DEBUG_EnforceJrConnection == other.DEBUG_EnforceJrConnection && DEBUG_EnforceOsLockdowns == other.DEBUG_EnforceOsLockdowns && DEBUG_EnableDEBUGMODE == other.DEBUG_EnableDEBUGMODE && DEBUG_EnableDEBUGLOGGING == other.DEBUG_EnableDEBUGLOGGING && DEBUG_EnableVMDetection == other.DEBUG_EnableVMDetection && DEBUG_EnableAppInsights == other.DEBUG_EnableAppInsights && DEBUG_EnableAutoUpdate == other.DEBUG_EnableAutoUpdate && FEATURE_NetworkMonitorShowRetryQueue == other.FEATURE_NetworkMonitorShowRetryQueue && FEATURE_HardwareBackButtonProtection == other.FEATURE_HardwareBackButtonProtection && FEATURE_EnableExportProfile == other.FEATURE_EnableExportProfile && StartupUrl == other.StartupUrl && FEATURE_NetworkMonitorAutoRetry == other.FEATURE_NetworkMonitorAutoRetry && FEATURE_NetworkMonitorShowRefresh == other.FEATURE_NetworkMonitorShowRefresh && FEATURE_NetworkMonitorShowRetry == other.FEATURE_NetworkMonitorShowRetry;
        }
        public override int GetHashCode()
        {
            // Hashes text built from seven members that Equals also compares, so equal configs
            // always hash alike. With the defaults and a null StartupUrl, the text is
            // TrueTrueTrueFalseFalseTrue.
            return $"{FEATURE_DisableCleanCache}{DEBUG_EnforceJrConnection}{DEBUG_EnforceOsLockdowns}{DEBUG_EnableDEBUGMODE}{DEBUG_EnableDEBUGLOGGING}{DEBUG_EnableAppInsights}{StartupUrl}".GetHashCode();
        }

        public static ReplayAppConfig Detect(string fileName)
        {
            // GetFullPath resolves a relative name against the current directory, and the parent
            // folder is created if it does not exist.
            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!File.Exists(fileName))
            {
                // A missing file is seeded with the defaults so the read below finds one.
                File.WriteAllText(fileName,new ReplayAppConfig().ToJson());
            }

            // An existing file is read as it is and never rewritten here, so its values replace
            // the constructor defaults in the returned object.
            return File.ReadAllText(fileName).FromJson<ReplayAppConfig>();

        }
    }

    public class DeployedReplayAppConfig
    {
        public string Url { get; set; }
        public ReplayAppConfig Cfg { get; set; }
    }

}
