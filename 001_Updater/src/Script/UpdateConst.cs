/*
 * Holds the command names, registry locations and per-user folder paths the updater shares. The
 * paths are built once in the static constructor, under the roaming application data folder.
 */
using System;
using System.IO;

namespace Updater.Script
{
    static class UpdateConst
    {
        public const string UPDATER_EXE_NAME = "Updater.exe";

        public static string APP_DATA_PATH;
        public static string APP_CACHE_PATH;
        public static string TMP_FILE_PATH;
        public static string UPDATER_EXE_RELATIVE_PATH;

        public const string REG_PLAT_REGISTRY_ROOT = "SOFTWARE\\LanvaTix\\LanvaTixVR\\platform";
        public const string REG_UNINSTALL_REGISTRY_ROOT = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{D55C64B9-2CF2-47EF-A52A-00CBCDEEAC82}_is1";
        public const string REG_VERSION = "Version";
        public const string REG_INSTALL_PATH = "InstallPath";
        public const string REG_UNINSTALL_EXE = "UninstallString";

        public const string CMD_COPY_AND_UPDATE = "CopyAndUpdate";
        public const string CMD_UPDATE = "Update";
        public const string CMD_HOT_UPDATE = "HotUpdate";
        public const string CMD_UNZIP = "Unzip";

        static UpdateConst()
        {
            // Each path ends with a directory separator so callers can append a file name
            // directly, as DoUpdate does with APP_CACHE_PATH.
            APP_DATA_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanvaTixVR")+Path.DirectorySeparatorChar;
            APP_CACHE_PATH = Path.Combine(APP_DATA_PATH, "AppCache")+Path.DirectorySeparatorChar;
            TMP_FILE_PATH = Path.Combine(APP_DATA_PATH, "UpdaterTemp") + Path.DirectorySeparatorChar;
            // Relative to InstallPath; CopyUpdaterToTemp combines the two to find the updater
            // folder to copy.
            UPDATER_EXE_RELATIVE_PATH = "updater"+Path.DirectorySeparatorChar;
        }
    }
}
