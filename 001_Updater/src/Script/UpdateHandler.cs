/*
 * Carries the updater's shared state and actions. Init reads the install path, uninstaller path
 * and local version from the registry, and NeedToUpdate compares the local version with
 * VersionController's newest entry. DoUpdate creates the downloader, which MainWindow reads
 * through Downloader. After the download, MainWindow calls UninstallOldLauncher and then
 * StartInstallPatch, each started with the runas verb and waited on. DoHotUpdate does not depend
 * on Init: it reopens the registry key itself, extracts a zip over the install path and records
 * the new version.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using Common;

namespace Updater.Script
{
    class UpdateHandler : Singleton<UpdateHandler>
    {
        public string InstallPath { get; private set; }
        public string UninstallExe { get; private set; }
        public string LocalVersion { get; private set; }
        public string DownUrl { get; set; }
        public string PatchName { get; set; }
        public FileDownloader Downloader { get; private set; }

        private RegistryHelper mPlatRegistry;
        private RegistryHelper mUninstallRegistry;

        /// <summary>
        /// Stores the downloader in Downloader, where MainWindow picks it up, attaches callbacks
        /// and calls Start.
        /// </summary>
        public FileDownloader InitDownload(string url, long size, string file)
        {
            FileDownloader down = new FileDownloader();
            down.Init(url, file, size);

            Downloader = down;
            return down;
        }

        public void Init()
        {
            mPlatRegistry = new RegistryHelper(Registry.CurrentUser, UpdateConst.REG_PLAT_REGISTRY_ROOT);
            mUninstallRegistry = new RegistryHelper(Registry.LocalMachine, UpdateConst.REG_UNINSTALL_REGISTRY_ROOT);
            InstallPath = mPlatRegistry.GetValue(UpdateConst.REG_INSTALL_PATH);
            UninstallExe = mUninstallRegistry.GetValue(UpdateConst.REG_UNINSTALL_EXE);
            // Double quotes are removed so the value can be passed to ExeProcess as a file name.
            UninstallExe = UninstallExe.Replace("\"", "");
            LocalVersion = mPlatRegistry.GetValue(UpdateConst.REG_VERSION);

            Logger.Debug("init" + InstallPath);
        }

        /// <summary>
        /// Requires VersionController.Init to have run. A local version that fails to parse gives
        /// -1, so any remote entry numbered 0 or above counts as newer.
        /// </summary>
        public bool NeedToUpdate()
        {
            int localNumber = Singleton<VersionController>.Instance.LocalVersionNumber;

            return Singleton<VersionController>.Instance.LastVersion.versionNumber > localNumber;
        }

        public void DoUpdate()
        {
            string url = Singleton<VersionController>.Instance.LastVersion.packageUrl;
            long size = Singleton<VersionController>.Instance.LastVersion.size;
            // The installer file name is the hex MD5 of its URL, so the same URL always maps to
            // the same cache file.
            string file = UpdateConst.APP_CACHE_PATH + MD5.ComputeHash(url)+".exe";
            PatchName = file;

            InitDownload(url, size, file);
            Singleton<WindowCreator>.Instance.CreateUpdateInfo().Show();
        }

        public void ShutDown()
        {
            App.Current.Shutdown();
        }

        public void CopyUpdaterToTemp()
        {
            // 确保目录存在，并清空目录
            FileHelper.Delete(UpdateConst.TMP_FILE_PATH);
            FileHelper.CreateDir(UpdateConst.TMP_FILE_PATH);
            FileHelper.CopyDir(Path.Combine(InstallPath, UpdateConst.UPDATER_EXE_RELATIVE_PATH), UpdateConst.TMP_FILE_PATH);
        }

        public void RestartUpdater()
        {
            String exeFile = Path.Combine(UpdateConst.TMP_FILE_PATH, UpdateConst.UPDATER_EXE_NAME);
            // The copy is relaunched with Update and the same URL, so it skips the copy step and
            // goes straight to downloading.
            string args = string.Format("{0} {1}", UpdateConst.CMD_UPDATE, DownUrl);
            ExeProcess(exeFile, args);
        }

        public bool StartInstallPatch()
        {
            // Runs a silent install into the existing install path.
            string args = string.Format("/VERYSILENT /DIR=\"{0}\"", InstallPath);
            Process process = ExeProcess(PatchName, args);
            process?.WaitForExit();
            // True means only that the installer process started.
            return process != null;
        }

        public void UninstallOldLauncher()
        {
            string args = "/VERYSILENT";
            ExeProcess(UninstallExe, args)?.WaitForExit();
        }

        public Process ExeProcess(string exeFile, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(exeFile);
            info.WorkingDirectory = Path.GetDirectoryName(exeFile);
            info.UseShellExecute = true;
            // The runas verb asks Windows to start the program elevated; Verb takes effect only
            // when UseShellExecute is set.
            info.Verb = "runas";
            info.Arguments = arguments;
            Process process = null;
            try
            {
                 process = Process.Start(info);
            }
            catch (Exception e)
            {
                Logger.Error("[ExeProcess] " + exeFile + " Exception:" + e.Message);
            }
            // Returns null when the start throws, for example when the elevation prompt is
            // declined; callers check with ?. before waiting.
            return process;
        }

        public void DoHotUpdate(string zipPath, string version)
        {
            mPlatRegistry = new RegistryHelper(Registry.CurrentUser, UpdateConst.REG_PLAT_REGISTRY_ROOT);
            string installPath = mPlatRegistry.GetValue(UpdateConst.REG_INSTALL_PATH);
            // Any nonzero exit code from 7-Zip, or -1 from a failed start, leaves the registry
            // version unchanged.
            if (0 != Unzip.Decompress(zipPath, installPath))
            {
                return;
            }

            mPlatRegistry.SetValue(UpdateConst.REG_VERSION, version);
        }
    }
}
