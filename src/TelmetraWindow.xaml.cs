/*
 * Main menu of the recovery console. On load it reads the system disks into AppConfig, and its
 * buttons and the F1/F2 keys start the restore wizard, a command prompt or the remote agent. The
 * restore path runs WizardWindow and then RestoreWindow as modal dialogs owned by this window.
 * Closing asks for confirmation unless RestoreWindow returned true, and every close that goes
 * ahead ends processes named telmetra.
 */
using Telmetra.Lib;
using System;
using System.Diagnostics;
using System.Windows;

namespace Telmetra.Recovery
{
    public partial class TelmetraWindow : Window
    {
        /// <summary>
        /// Set only after both WizardWindow and RestoreWindow return true; it lets Closing skip the
        /// confirmation box.
        /// </summary>
        bool bAceptedExit = false;

        public TelmetraWindow()
        {
            InitializeComponent();
        }

        private void RecoveryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure here is only reported and the window stays open. AppConfig.SystemDisks
                // then keeps whatever value it held before.
                AppConfig.SystemDisks = DiskManager.GetSystemDisks();
                lbVersion.Text = "";
            }
            catch (Exception ex)
            {
                string mes = string.Format("Exception {0}\nStack {1}", ex.Message, ex.StackTrace);
                // When there is an inner exception, its message replaces the stack trace in the
                // text shown.
                if (ex.InnerException != null)
                    mes = string.Format("Exception {0}\nIner {1}", ex.Message, ex.InnerException.Message);

                MessageBox.Show(mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RecoveryWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (bAceptedExit == false)
            {
                string mes = "Are you sure to exit?\nExiting recovery console will restart your computer";
                // No cancels the close and leaves the window open. Yes falls through to the
                // process cleanup below.
                MessageBoxResult mbr = MessageBox.Show(mes, "Telmetra System Recovery", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (mbr == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // kill any running telmetra processes
            var localByName = Process.GetProcessesByName("telmetra");
            // Runs on every confirmed close, so helper processes named telmetra do not outlive the
            // console.
            if (localByName != null && localByName.Length > 0)
            {
                foreach (var p in localByName)
                {
                    // One that exited meanwhile or cannot be ended does not stop the close.
                    try
                    {
                        p.Kill();
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }
        }
        private void btnStartRestoreWizard_Click(object sender, RoutedEventArgs e)
        {
            WizardWindow ww = new WizardWindow() { Owner = this };
            var ret = ww.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true moves on. A false or
            // null result from either dialog leaves this window open with bAceptedExit still
            // false.
            if (ret.HasValue && ret.Value == true)
            {
                // show restore process page
                RestoreWindow rw = new RestoreWindow() { Owner = this };
                var ret2 = rw.ShowDialog();
                if (ret2.HasValue && ret2.Value == true)
                {
                    // this is the only accepted exit condition
                    bAceptedExit = true;
                    this.Close();
                }
            }
        }
        private void btnStartCmd_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("cmd.exe");
        }
        
        private void btnStartNetR_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("netRemoteAgentPE.exe");
        }

        /// <summary>
        /// F1 and F2 do the same as the remote agent and command prompt buttons. Setting Handled
        /// stops the key from being processed further.
        /// </summary>
        private void RecoveryWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F1)
            {
                e.Handled = true;
                Process.Start("netRemoteAgentPE.exe");
            }
            if (e.Key == System.Windows.Input.Key.F2)
            {
                e.Handled = true;
                Process.Start("cmd.exe");
            }
        }
    }    
}
