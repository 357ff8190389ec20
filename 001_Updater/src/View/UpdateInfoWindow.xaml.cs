/*
 * Code-behind for a draggable prompt window. Pressing update builds and shows the main window and
 * then closes this prompt. Pressing close asks UpdateHandler to shut down instead of closing only
 * this window. Both collaborators are reached through Singleton<T>.Instance rather than passed in.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Updater.Script;
using Common;

namespace Updater.View
{
    /// <summary>
    /// Interaction logic for UpdateInfoWin.xaml
    /// </summary>
    public partial class UpdateInfoWin : Window
    {
        //***************************************************************
        public UpdateInfoWin()
        {
            InitializeComponent();
        }
        //***************************************************************
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Guarded for the same reason as the end window: DragMove throws unless the left
                // button is pressed.
                DragMove();
            }
            catch (Exception e1)
            {
                Console.WriteLine("UpdateInfo Win Drag Exception", e1);
            }
        }
        //***************************************************************
        private void OnUpdateClicked(object sender, EventArgs e)
        {
            // The main window is created and shown before this one closes.
            Singleton<WindowCreator>.Instance.CreateMainWindow().Show();
            Close();
        }

        //***************************************************************
        private void OnCloseClicked(object sender, EventArgs e)
        {
            // Shutdown is left to UpdateHandler, not to Close().
            Singleton<UpdateHandler>.Instance.ShutDown();
        }
    }
}
