/*
 * Runs a system restore from a WPF window and shows its progress. On load it removes the window's
 * system menu, initializes a RestoreEngine and gathers the chosen disks, volumes and system disks
 * from AppConfig. It passes these to the engine along with the app's auth token and snapshot
 * record, then starts the restore and a 500 ms polling timer. Each timer tick reads the engine's
 * thread state to refresh the time and diagnostic labels. The engine's status and completion
 * events are queued onto the UI thread through the Dispatcher; on completion the window offers a
 * restart and closes with that answer as its DialogResult.
 */
using Telmetra.Data;
using Telmetra.Lib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Humanizer;

namespace Telmetra.Recovery
{
	/// <summary>
	/// Interaction logic for RestoreWindow.xaml
	/// </summary>
	public partial class RestoreWindow : Window
	{
		RestoreEngine m_RestoreEngine = null;
		DispatcherTimer _timer;
		/// <summary>
		/// Makes sure only the first exception thrown while applying a status update shows a
		/// message box; later ones are only logged.
		/// </summary>
		bool bStatusErrorShown;
		/// <summary>
		/// Position of the moving dot shown while there are no active downloads; cycles 0, 1, 2.
		/// </summary>
		int m_DotCounter;

		public RestoreWindow()
		{
			InitializeComponent();

			m_RestoreEngine = new RestoreEngine();

			_timer = new DispatcherTimer();
			_timer.Tick += _timer_Tick;
			_timer.Interval = TimeSpan.FromMilliseconds(500);
			// The handlers are attached here so they are in place before Window_Loaded calls
			// RunRestore.
			m_RestoreEngine.UpdateStatus += RestoreEngine_UpdateStatus;
			m_RestoreEngine.RestoreCompleted += RestoreEngine_RestoreCompleted;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The window handle exists by the time Loaded fires. Clearing WS_SYSMENU removes the
			// caption's system menu and close button.
			IntPtr hwnd = new WindowInteropHelper(this).Handle;
			WizardWindow.SetWindowLong(hwnd, WizardWindow.GWL_STYLE, WizardWindow.GetWindowLong(hwnd, WizardWindow.GWL_STYLE) & ~WizardWindow.WS_SYSMENU);

			// A negative result counts as failure, and the window closes before any selection is
			// read or the timer starts.
			if (m_RestoreEngine.Initialize() < 0)
			{
				ShowError("Failed to initialize Restore Engine\nError: Insufficient Memory\nPlease try again\t");
				this.Close();
				return;
			}

			lbDiags1.Text = "";
			lbDiags2.Text = "";
			lbDiags3.Text = "";

			List<Disk> snapshotDisks = new List<Disk>();
			List<string> restoreVols = new List<string>();

			foreach (TreeViewModel diskNode in AppConfig.SnapshotDisks)
			{
				// A disk is included when its check state is null (partly checked) or true, so
				// only an explicit false leaves it out. Volumes are scanned whatever the disk's
				// state, but each one needs an explicit true and a Volume tag.
				if (diskNode.IsChecked == null || (diskNode.IsChecked != null && diskNode.IsChecked.Value))
				{
					snapshotDisks.Add(diskNode.disk);
				}

				foreach (TreeViewModel volNode in diskNode.Children)
				{
					if (volNode.IsChecked != null && volNode.IsChecked.Value)
					{
						if (volNode.Tag is Volume)
						{
							Volume vol = (Volume)volNode.Tag;

							restoreVols.Add(vol.MountPoint);
						}
					}
				}
			}

			List<BasicDisk> systemDisks = new List<BasicDisk>();

			foreach (BasicDisk disk in AppConfig.SystemDisks)
			{
				// Only system disks whose Selected compares equal to true are passed on.
				if (disk.Selected == true)
				{
					systemDisks.Add(disk);
				}
			}

			App appHandle = (App)App.Current;
			// Every engine input is set here, before RunRestore.
			m_RestoreEngine.m_UserAuthToken = appHandle.m_AuthToken;
			m_RestoreEngine.m_SnapshotRecord = appHandle.m_SnapshotRecord;
			m_RestoreEngine.m_SelectedMachine = AppConfig.SelectedMachine;
			m_RestoreEngine.m_SnashotDisks = snapshotDisks;
			m_RestoreEngine.m_SystemDisks = systemDisks;
			m_RestoreEngine.m_RestoreVolumes = restoreVols;
			m_RestoreEngine.m_BackupSession = AppConfig.SelectedSnapshot;

			m_RestoreEngine.RunRestore();
			_timer.Start();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{

		}

		private void _timer_Tick(object sender, EventArgs e)
		{
			// These branches rely on the order of the RestoreThreadState values. States up to
			// CopyInit show an estimating message, and CopyInitWait only asks the engine to update
			// progress. Later states before Completed show engine diagnostics, and anything else
			// is treated as finished. The hh format shows only the hours part, so 3725 seconds
			// shows as 01:02:05 and whole days are dropped.
			if (m_RestoreEngine.m_RestoreThreadState <= RestoreThreadState.CopyInit)
			{
				StringBuilder timeInfo = new StringBuilder();
				var timeElapsed = DateTime.Now - m_RestoreEngine.m_StartTime;
				timeInfo.AppendFormat("\nTime Elapsed: {0}\n", timeElapsed.ToString(@"hh\:mm\:ss"));
				timeInfo.Append("Expected Time Left: Estimating ...");

				lbDiags1.Text = timeInfo.ToString();
				// Passing null refreshes only the thread-status pane.
				UpdateDiags(null);

				return;
			}
			else if (m_RestoreEngine.m_RestoreThreadState == RestoreThreadState.CopyInitWait)
			{
				// The labels are left untouched in this state.
				m_RestoreEngine.UpdateRecoveryProgress();
				return;
			}
			else if (m_RestoreEngine.m_RestoreThreadState < RestoreThreadState.Completed)
			{
				StringBuilder timeInfo = new StringBuilder();
				var timeElapsed = DateTime.Now - m_RestoreEngine.m_StartTime;
				timeInfo.AppendFormat("\nTime Elapsed: {0}\n", timeElapsed.ToString(@"hh\:mm\:ss"));
				timeInfo.Append("Expected Time Left: Few moments");

				lbDiags1.Text = timeInfo.ToString();
				Diags p = m_RestoreEngine.GetDiags();
				UpdateDiags(p);
				return;
			}

			// Finished
			else
			{
				StringBuilder timeInfo = new StringBuilder();
				var timeElapsed = DateTime.Now - m_RestoreEngine.m_StartTime;
				timeInfo.AppendFormat("\nTime Elapsed: {0}\n", timeElapsed.ToString(@"hh\:mm\:ss"));
				timeInfo.Append("Expected Time Left: Finished");

				lbDiags1.Text = timeInfo.ToString();
				lbDiags3.Text = "";

				// Stopping here ends polling; RestoreCompleted stops the timer too.
				this._timer.Stop();
				return;
			}
		}

		private void ShowError(string mes)
		{
			MessageBox.Show(mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// F1 and F2 start other programs by file name; marking the event handled stops further
		/// processing of the key.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F1)
			{
				e.Handled = true;

				Process.Start("netRemoteAgentPE.exe");
			}
			else if (e.Key == Key.F2)
			{
				e.Handled = true;

				Process.Start("cmd.exe");
			}
		}

		void RestoreEngine_UpdateStatus(RestoreEventArgs e)
		{
			// BeginInvoke queues the update without blocking the caller. Any exception is appended
			// with a timestamp to a fixed log path, and only the first one is shown to the user.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				try
				{
					UpdateStatus(e);
				}
				catch (Exception ex)
				{
					string body = string.Format("[{0}] {1}", DateTime.Now, ex.ToString());
					System.IO.File.AppendAllText(@"C:\Telmetra.Recovery\StatusEx.log", body);

					if (!bStatusErrorShown)
					{
						bStatusErrorShown = true;
						ShowError(body);
					}
				}
			}));

			return;
		}

		void RestoreEngine_RestoreCompleted(RestoreEventArgs e)
		{
			// The timer is stopped first so a later tick cannot overwrite the final labels.
			// Setting DialogResult requires the window to have been opened with ShowDialog, and
			// Yes maps to true.
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				this._timer.Stop();

				Diags p = m_RestoreEngine.GetDiags();
				UpdateDiags(p);

				this.lbProgTitle.Text = "Restore Completed";

				lbMessage1.Text = "Congratulations your computer has been restored successfully";
				lbMessage2.Text = "";
				lbMessageFile.Text = "";
				progProcess.IsIndeterminate = false;
				progProcess.Value = 100;
				progFile.Visibility = System.Windows.Visibility.Hidden;
				btnCancel.Visibility = System.Windows.Visibility.Hidden;

				String message = "Congratulations your computer has been restored successfully.\nWould you like to restart your computer?";
				if (MessageBox.Show(message, "Telmetra System Recovery", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					DialogResult = true;
				}
				else
				{
					DialogResult = false;
				}

				this.Close();
			}));

			return;
		}

		/// <summary>
		/// Events whose ErrorCode is not OK are ignored entirely. A null Title keeps the previous
		/// title. A negative ProgressProc switches the main bar to indeterminate, while a negative
		/// ProgressFile hides the file bar; for example, 42 sets that bar to 42.
		/// </summary>
		private void UpdateStatus(RestoreEventArgs e)
		{
			if (e.ErrorCode == ErrorCode.OK)
			{
				if (e.Title != null)
				{
					lbProgTitle.Text = e.Title;
				}

				lbMessage1.Text = e.Message;
				lbMessage2.Text = e.Message2;
				lbMessageFile.Text = e.MessageFile;

				if (e.ProgressProc < 0)
				{
					progProcess.IsIndeterminate = true;
				}
				else
				{
					progProcess.IsIndeterminate = false;
					progProcess.Value = e.ProgressProc;
				}

				if (e.ProgressFile < 0)
				{
					progFile.Visibility = System.Windows.Visibility.Hidden;
				}
				else
				{
					progFile.Visibility = System.Windows.Visibility.Visible;
					progFile.IsIndeterminate = false;
					progFile.Value = e.ProgressFile;
				}

				// The exact-type check means objects of classes derived from Diags are not shown.
				if (e.Object != null && e.Object.GetType() == typeof(Diags))
				{
					Diags p = (Diags)e.Object;
					UpdateDiags(p);
				}
			}
		}

		/// <summary>
		/// Always rewrites the thread-status pane and stops there when d is null. Otherwise it
		/// fills the file-count pane and the download/part pane. Humanize(2) keeps the two largest
		/// time units, and a TimeLeft under 100 ms is shown as still estimating.
		/// </summary>
		private void UpdateDiags(Diags d)
		{
			StringBuilder msg1 = new StringBuilder();

			msg1.AppendFormat("Restore Thread State: {0}\n", m_RestoreEngine.m_RestoreThreadState);
			msg1.AppendFormat("Restore Thread: {0}\n", m_RestoreEngine.RestoreThreadHandle.IsAlive ? "Alive" : "Dead");

			if (m_RestoreEngine.CopyThreadHandle == null)
			{
				msg1.Append("Copy Thread: Not Started\n");
			}
			else
			{
				msg1.AppendFormat("Copy Thread: {0}\n", m_RestoreEngine.CopyThreadHandle.IsAlive ? "Alive" : "Dead");
			}

			// The blank lines pad the text block.
			msg1.Append("\n\n\n\n\n");
			lbDiags3.Text = msg1.ToString();

			if (d == null)
				return;

			StringBuilder msg = new StringBuilder();

			msg.AppendFormat("Total Files: {0:N0}\n", d.FilesTotal);
			msg.AppendFormat("Files Receiving: {0:N0}\n", d.FilesReceiving);
			msg.AppendFormat("Files Downloaded: {0:N0}\n", d.FilesReceived);
			msg.AppendFormat("Files Copied: {0:N0}\n", d.FilesCopied);
			msg.AppendFormat("Files Remaining: {0:N0}\n", d.FilesRemaining);
			msg.AppendFormat("Files Not Found: {0:N0}\n", d.FilesNotFound);

			msg.AppendFormat("\nTime Elapsed: {0}\n", d.TimeSpent.Humanize(2));

			if (d.TimeLeft.TotalMilliseconds < 100)
			{
				msg.Append("Expected Time Left: Estimating ...");
			}
			else
			{
				msg.AppendFormat("Expected Time Left: {0}", d.TimeLeft.Humanize(2));
			}

			lbDiags1.Text = msg.ToString();

			msg = new StringBuilder();

			if (d.ActiveDownloads == 0)
			{
				// Each call with zero active downloads moves the dot one space, wrapping after the
				// third position, so the animation speed follows how often this method is called.
				switch (m_DotCounter)
				{
					case 0:
						msg.Append("Active Downloads: .\n");
						break;
					case 1:
						msg.Append("Active Downloads:  .\n");
						break;
					case 2:
						msg.Append("Active Downloads:   .\n");
						break;
				}

				++m_DotCounter;
				if (m_DotCounter > 2)
				{
					m_DotCounter = 0;
				}
			}
			else
			{
				msg.AppendFormat("Active Downloads: {0:N0}\n", d.ActiveDownloads);
			}

			msg.AppendFormat("Download Speed: {0}\n\n", d.DownloadSpeed);

			msg.AppendFormat("Total Parts: {0:N0}\n", d.PartsTotal);
			msg.AppendFormat("Parts Remaining: {0:N0}\n", d.PartsRemaining);
			msg.AppendFormat("Parts Downloaded: {0:N0}\n", d.PartsReceived);
			msg.AppendFormat("Parts Not Found: {0:N0}\n", d.PartsFaulty);
			msg.AppendFormat("Parts Copied: {0:N0}\n", d.PartsCopied);
			msg.AppendFormat("Last Part Count: {0:N0}", d.LastRespPartCount);

			lbDiags2.Text = msg.ToString();
		}
	}
}
