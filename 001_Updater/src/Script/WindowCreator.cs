/*
 * Builds the updater's windows with the embedded icon, a fixed title and minimize-only resizing,
 * and leaves it to callers to show them.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Common;

using Updater.View;

namespace Updater.Script
{
    class WindowCreator : Singleton<WindowCreator>
    {
        private const string _WINDOW_TITLE = "LanvaTix更新器";

        public Window CreateMainWindow()
        {
            
            MainWindow win = new MainWindow();
            win.ResizeMode = ResizeMode.CanMinimize;
            // The pack URI loads icon.ico as a resource from the application assembly.
            Uri iconUri = new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute);
            win.Icon = BitmapFrame.Create(iconUri);
            win.Title = _WINDOW_TITLE;

            // Only this window is registered as Application.MainWindow; CreateUpdateInfo leaves
            // that setting unchanged.
            Application.Current.MainWindow = win;
            return win;
        }

        public Window CreateUpdateInfo()
        {
            UpdateInfoWin win = new UpdateInfoWin();

            Uri iconUri = new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute);
            win.Icon = BitmapFrame.Create(iconUri);
            win.ResizeMode = ResizeMode.CanMinimize;
            win.Title = _WINDOW_TITLE;
            return win;
        }
    }
}
