/*
 * Builds launcher installation paths from folder and file names in the application settings,
 * checks or finds an installation on disk, and downloads files over HTTP. Paths are joined by
 * plain concatenation with a backslash, so a trailing separator on the input folder is doubled.
 * The checking methods only probe the file system and create nothing. KUpdateInfo is a plain
 * property bag with a second group of KSGM-prefixed update fields.
 */
using System;
using System.Net;

namespace CyteRa
{
    public class KFileManager
    {
        public static string GetLauncherExe ()
        {
            return CyteRa.Properties.Settings.Default.LauncherExe;
        }
        public static string GetLauncherSubFolder ()
        {
            return CyteRa.Properties.Settings.Default.LauncherSubFolder;
        }
        public static string GetGameSubFolder()
        {
            return CyteRa.Properties.Settings.Default.GameSubFolder;
        }
        public static string GetLauncherSubFolderFromRoot(string InFolder)
        {
            return InFolder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder;
        }
        public static string GetGameSubFolderFromRoot(string InFolder)
        {
            return InFolder + "\\" + CyteRa.Properties.Settings.Default.GameSubFolder;
        }
        /// <summary>
        /// Returns true only when all three files exist under InFolder\LauncherSubFolder: the
        /// launcher exe, the pak file in the KSGM paks folder, and the binaries exe. It checks them
        /// in that order and stops at the first missing one.
        /// </summary>
        public static bool CheckInstallationFolder(string InFolder)
        {
            if (!System.IO.File.Exists(InFolder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder
                + "\\" + CyteRa.Properties.Settings.Default.LauncherExe)) return false;
            if (!System.IO.File.Exists(InFolder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder
                + "\\" + CyteRa.Properties.Settings.Default.KSGMLauncherInFolder + "\\"
                + CyteRa.Properties.Settings.Default.KSGMLauncherPaksFolder + "\\"
                + CyteRa.Properties.Settings.Default.KSGMLauncherPakFile)) return false;
            if (!System.IO.File.Exists(InFolder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder
                + "\\" + CyteRa.Properties.Settings.Default.KSGMLauncherInFolder + "\\"
                + CyteRa.Properties.Settings.Default.KSGMLauncherBinariesFolder + "\\"
                + CyteRa.Properties.Settings.Default.KSGMLauncherBinariesExe)) return false;

            return true;
        }
        /// <summary>
        /// Accepts either the folder holding the launcher exe or its parent. For root R it tries
        /// R\exe, then R\LauncherSubFolder\exe.
        /// </summary>
        public static string LocateInstallationFolder(string InRootFolder)
        {
            string Folder = InRootFolder;
            if (System.IO.File.Exists(Folder + "\\" + CyteRa.Properties.Settings.Default.LauncherExe)) return Folder;

            if (System.IO.Directory.Exists(Folder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder))
            {
                Folder = Folder + "\\" + CyteRa.Properties.Settings.Default.LauncherSubFolder;
                if (System.IO.File.Exists(Folder + "\\" + CyteRa.Properties.Settings.Default.LauncherExe)) return Folder;
            }
            // An empty string, not null, means neither location held the exe.
            return "";
        }
        public static bool DownloadFileHttp(string url, string filename, ref string errmsg)
        {
            try
            {
                using (WebClient WBC = new WebClient())
                {
                    // This setting is process-wide and applies to later ServicePointManager
                    // connections too.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    WBC.DownloadFile(url, filename);
                }
            }
            catch (WebException e)
            {
                // Only a WebException is caught. Other exceptions reach the caller, and errmsg
                // stays unchanged on success.
                errmsg = e.Message;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Has only settable properties; nothing here fills or validates them.
    /// </summary>
    public class KUpdateInfo
    {
        public string product { get; set; }
        public string company { get; set; }
        public int version { get; set; }
        public string[] files { get; set; }
        public DateTime updatedate { get; set; }
        public string updatefile { get; set; }
        public string updatefolder { get; set; }
        public string[] KSGMfiles { get; set; }
        public string KSGMupdatefile { get; set; }
        public string KSGMupdatefolder { get; set; }
    }
}
