/*
 * Shows download progress and then installs the update. It takes the downloader created by
 * UpdateHandler.DoUpdate, attaches its callbacks, starts it and polls the byte counts every 500 ms
 * for the size text. When the download finishes, it checks for success and compares the file
 * against the MD5 of the newest remote entry. It then uninstalls the old launcher, runs the
 * installer silently and shuts the app down. Once completion handling has begun, mInstalling
 * blocks the window from closing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using Updater.Script;
using Common;

namespace Updater.View
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private DispatcherTimer mTimer = new DispatcherTimer();
        private FileDownloader mDown;
        private bool mInstalling;

        public MainWindow()
        {
            // InitDown must come first because InitUI reads mDown.ContentLength, and the callbacks
            // are attached before Start so that no event is missed.
            InitializeComponent();
            InitDown();
            InitUI();
            mInstalling = false;

            mTimer.Tick += OnTimeTick;
            mTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            mDown.Start();
            mTimer.Start();
        }

        private void OnTimeTick(object sender, System.EventArgs e)
        {
            SetProgressText(mDown.ByteWritten, mDown.ContentLength);
        }

        private void InitUI()
        {
            ProgressBar.Value = 0;
            SetProgressText(0, mDown.ContentLength);
        }

        private void InitDown()
        {
            var down = UpdateHandler.Instance.Downloader;
            down.Completed = OnDownComplete;
            down.ProgressUpdated = (FileDownloader downloader) => {
                // Routed through the dispatcher so the controls are updated on the UI thread,
                // whichever thread raises the callback. For example, 512 of 2048 bytes shows 25%.
                App.Current.Dispatcher.Invoke(() => {
                    double percent = (double)downloader.ByteWritten / downloader.ContentLength;
                    ProgressBar.Value = percent * 100;
                    ProgressPercentText.Text = ((long)(percent * 100)).ToString() + "%";
                });
            };
            mDown = down;
        }

        private void SetProgressText(long byteWritten, long totalSize)
        {
            ProgressText.Text = FileHelper.GetSizeString(byteWritten)
                + " / " + FileHelper.GetSizeString(totalSize);
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left mouse button is down, so the exception is only
                // logged.
                DragMove();
            }
            catch (Exception exp)
            {

                Console.WriteLine("MainWin Drag Exception", exp);
            }
        }

        private void OnDownComplete()
        {
            // Set before any check, so the close button and window closing are ignored from this
            // point on, even on the failure paths, until ShutDown.
            mInstalling = true;
            if (!mDown.Done) // 下载失败
            {
                MessageBox.Show("下载失败，请重新尝试。问题描述：" + mDown.InterruptReason, "错误",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                App.Current.Dispatcher.Invoke(() => {
                    UpdateHandler.Instance.ShutDown();
                });
                return;
            }

            // The expected MD5 comes from LastVersion, the newest remote entry, and the file is
            // the path DoUpdate chose.
            if (!PatchMatchesHash(UpdateHandler.Instance.PatchName, Singleton<VersionController>.Instance.LastVersion.md5))
            {
                MessageBox.Show("下载失败，请重新尝试。问题描述：安装包校验失败", "错误",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                App.Current.Dispatcher.Invoke(() => {
                    UpdateHandler.Instance.ShutDown();
                });
                return;
            }

            // 执行安装过程
            App.Current.Dispatcher.Invoke(() =>
            {
                ProgressText.Text = "";
                StatusText.Text = "卸载旧启动器...";
            });
            // The size text is no longer needed once installation begins. The uninstaller is
            // waited on before the new installer starts.
            mTimer.Stop();
            UpdateHandler.Instance.UninstallOldLauncher();
            App.Current.Dispatcher.Invoke(() =>
            {
                ProgressText.Text = "";
                StatusText.Text = "安装新启动器...";
            });
            if (!UpdateHandler.Instance.StartInstallPatch())
            {
                MessageBox.Show("安装失败，请重新尝试。问题描述：安装包无法启动", "错误",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            App.Current.Dispatcher.Invoke(() => {
                UpdateHandler.Instance.ShutDown();
            });
        }

        /// <summary>
        /// Hashes the file with the framework's MD5, fully qualified because Updater.Script.MD5 is
        /// also in scope. BitConverter produces dashed uppercase hex, so the dashes are removed and
        /// the text is compared case-insensitively with the trimmed expected value. An empty path
        /// or hash, or any read error, counts as a mismatch.
        /// </summary>
        private static bool PatchMatchesHash(string file, string expected)
        {
            if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(expected))
            {
                return false;
            }

            try
            {
                using (FileStream stream = File.OpenRead(file))
                using (var hasher = System.Security.Cryptography.MD5.Create())
                {
                    string actual = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "");
                    return string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            if (mInstalling) { return; }

            UpdateHandler.Instance.ShutDown();
        }

        private void OnMinimizeClicked(object sender,RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnWinClosing(object sender, CancelEventArgs e)
        {
            // While installing, closing is cancelled so the install sequence can finish.
            if (mInstalling)
            {
                e.Cancel = true;
                return;
            }

            UpdateHandler.Instance.ShutDown();
        }
    }
}
