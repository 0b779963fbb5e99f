/*
 * Shows a startup window that sends itself to the bottom of the z-order once loaded. After a
 * half-second timer it opens TelmetraWindow as a modal dialog, then closes itself when that dialog
 * returns. The timer is created in the constructor, started in Window_Loaded and stopped on its
 * first tick, so the dialog opens only once.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Diagnostics;

namespace Telmetra.Recovery
{
    public partial class MainWindow : Window
    {
        private System.Windows.Threading.DispatcherTimer _timer;
        public MainWindow()
        {
            InitializeComponent();
            
            AppConfig.Command = UICommand.None;

            // launch popup window after short delay
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Interval = TimeSpan.FromMilliseconds(500);
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr mainWindow = Process.GetCurrentProcess().MainWindowHandle;
            // The zero position and size are ignored because of the move and resize flags. The
            // window keeps its place and only drops behind the others.
            SetWindowPos(mainWindow, HWND_BOTTOM, 0,0,0,0, SetWindowPosFlags.IgnoreMove | SetWindowPosFlags.IgnoreResize | SetWindowPosFlags.ShowWindow);

            _timer.Start();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stopped first because ShowDialog runs a nested message loop. A running timer would
            // keep ticking inside it and open more dialogs.
            _timer.Stop();
            
            // create overlay window for selecting what to do
            TelmetraWindow iw = new TelmetraWindow();
            iw.ShowDialog();

            // self close
            this.Close();
        }




        // Put the window to the bottom of the z-order
        static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);
    }
}
