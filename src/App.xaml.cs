/*
 * Hooks a process-wide handler for unhandled exceptions at startup. Each such exception is
 * appended to a log file, and only the first one is also shown in an error box.
 */
using Telmetra.Data;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Telmetra.Recovery
{
    public partial class App : Application
    {
        public string m_AuthToken;
        public SnapshotRecord m_SnapshotRecord = null;


        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // global error logger
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        /// <summary>
        /// The first unhandled exception sets this, so later ones are still logged but no further
        /// message boxes pile up.
        /// </summary>
        bool bErrorShown = false;
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string mes = string.Format("UnhandledException from {0}\n{1}", sender, e.ExceptionObject);
            // The text is written before any box is shown, so it is logged even while a box is
            // open.
            File.AppendAllText(@"C:\Telmetra.Recovery\Unhandled.log", mes);

            // show only once
            if (bErrorShown == false)
            {
                bErrorShown = true;
                ShowError(mes);
            }
        }

        private void ShowError(string mes)
        {
            MessageBox.Show(mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
