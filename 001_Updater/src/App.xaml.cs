/*
 * Dispatches the updater's command line: the first argument picks the operation, and the second is
 * a download URL, or for Unzip a zip path followed by a version. With fewer than two arguments, or
 * when the remote version list has nothing newer than the registry version, the app shuts down at
 * once. CopyAndUpdate copies the updater folder to a temporary directory, relaunches that copy
 * with Update and exits. Update starts the download and shows the progress window, so the app
 * keeps running.
 */
using System.Windows;

using Common;
using Updater.Script;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Logger.Info("[Updater.exe] v1.0.1-2019-1024-1108");

            if (e.Args.Length < 2)
            {
                Singleton<UpdateHandler>.Instance.ShutDown();
                return;
            }

            string operation = e.Args[0];

            // 执行热更新操作
            if (operation == UpdateConst.CMD_UNZIP)
            {
                // With only two arguments there is no version to record, so the hot update is
                // skipped but the app still exits.
                if (e.Args.Length > 2)
                {
                    Singleton<UpdateHandler>.Instance.DoHotUpdate(e.Args[1], e.Args[2]);
                }
                Singleton<UpdateHandler>.Instance.ShutDown();
                return;
            }

            // 其它情况
            InitApp(e.Args[1]);
            if (!Singleton<UpdateHandler>.Instance.NeedToUpdate())
            {
                Singleton<UpdateHandler>.Instance.ShutDown();
                return;
            }

            switch (operation)
            {
                case UpdateConst.CMD_COPY_AND_UPDATE:
                    Singleton<UpdateHandler>.Instance.CopyUpdaterToTemp();
                    Singleton<UpdateHandler>.Instance.RestartUpdater();
                    Singleton<UpdateHandler>.Instance.ShutDown();
                    break;
                case UpdateConst.CMD_UPDATE:
                    Singleton<UpdateHandler>.Instance.DoUpdate();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Order matters here. DownUrl must be set before VersionController.Init downloads from it,
        /// and UpdateHandler.Init must read the registry version before VersionController copies
        /// it.
        /// </summary>
        private void InitApp(string downUrl)
        {
            Singleton<UpdateHandler>.Instance.DownUrl = downUrl;
            FileDownloader.SetupHttpConfig();
            Singleton<UpdateHandler>.Instance.Init();
            Singleton<VersionController>.Instance.Init();
        }
    }
}
