/*
 * Code-behind for a window that loads its XAML layout and lets the user drag it by pressing a
 * mouse button anywhere it is wired.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Updater.View
{
    /// <summary>
    /// Interaction logic for EndWindow.xaml
    /// </summary>
    public partial class EndWindow : Window
    {
        //***************************************************************
        public EndWindow()
        {
            InitializeComponent();
        }
        //***************************************************************
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left mouse button is down,
                // so the call is guarded.
                DragMove();
            }
            catch (Exception e1)
            {
                // A failed drag is only written to the console and the window stays where it is.
                Console.WriteLine("MainWin Drag Exception", e1);
            }
        }
        //***************************************************************
        private void OnLaunchClicked(object sender, RoutedEventArgs e)
        {
        }


    }
}
