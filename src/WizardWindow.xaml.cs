/*
 * Runs a WPF wizard that takes the user from a welcome page through login, choice of computer,
 * recovery point, source disks and target disks, to a summary page, and then closes with
 * DialogResult true. ActivePage holds the logical step and Next dispatches on it through
 * ShowNextPage. The three network steps (login with the computer list, the recovery point list and
 * the snapshot database download) all show one shared progress tab and disable both buttons while
 * they run. On success each step hands its result to a Load method that fills and shows the next
 * page; on failure it goes back through a BackTo method. The choices are stored in AppConfig, and
 * the token and snapshot record are stored on App.
 */
using Telmetra.Data;
using Telmetra.Data.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Telmetra.Recovery
{
    public partial class WizardWindow : Window
    {
        /// <summary>
        /// Win32 index of the window style, used with GetWindowLong and SetWindowLong when
        /// Window_Loaded clears the WS_SYSMENU bit.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// Logical wizard step. During network work it holds a progress value such as
        /// LoginProgress, which neither ShowNextPage nor ShowPreviousPage handles, so Next and Back
        /// do nothing in that state.
        /// </summary>
        private WizardPage ActivePage;
        /// <summary>
        /// Created only after a successful login, with that login's token. GetSnapshotList and
        /// DownloadSnapshot use it, so they depend on LoginAndGetMachineList having succeeded
        /// first.
        /// </summary>
        private RwClient m_RecoveryClient;
        private AuthClient m_AuthClient;

        #region Need to Populate
        /// <summary>
        /// Results of the network steps, each replaced by the step that fetches it and read by the
        /// matching Load method.
        /// </summary>
        private List<Machine> UserMachines;
        private List<BackupSession> MachineSnapshots;
        private SnapshotRecord SnapshotRecord;
        #endregion

        #region DLL Import
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        #endregion

        /// <summary>
        /// The AuthClient is created once here and reused for every login attempt, while a new
        /// RwClient is made after each login.
        /// </summary>
        public WizardWindow()
        {
            InitializeComponent();
            m_AuthClient = new AuthClient();
        }

        /// <summary>
        /// Starts the wizard on the Welcome page with Back disabled and the caps lock warning
        /// hidden. It then binds AppConfig.SystemDisks as the list of restore targets.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            ActivePage = WizardPage.Welcome;
            chkRestoreAll.IsChecked = false;

            this.gridCapsLock.Visibility = Visibility.Hidden;
            // The window handle exists by the Loaded event. Clearing WS_SYSMENU removes the
            // title-bar system menu and its close box, which leaves Cancel and Proceed as the ways
            // to close the window.
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style, masks out only the system menu bit with AND NOT, and writes
            // the rest back unchanged.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);

            this.dgSystemDisks.ItemsSource = AppConfig.SystemDisks;            
        }

        private async void btnNext_Click(object sender, RoutedEventArgs e)
        {
            await ShowNextPage();
        }

        private void ShowError(string mes)
        {
            // MessageBoxImage.Hand shows the standard error icon.
            MessageBox.Show(mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Moves forward one step from ActivePage. Welcome, SelectRestoreSource and
        /// SelectRestoreTarget are handled locally, while the other three steps start async work
        /// that decides the next page itself.
        /// </summary>
        private async Task ShowNextPage()
        {
            switch (ActivePage)
            {
                case WizardPage.Welcome:
                    // Fills in the credentials that a previous successful login saved into
                    // AppConfig, so a second pass through the wizard does not need them typed
                    // again.
                    if (!string.IsNullOrEmpty(AppConfig.Username)) this.txtUserName.Text = AppConfig.Username;
                    if (!string.IsNullOrEmpty(AppConfig.Password)) this.txtPassword.Password = AppConfig.Password;
                    ActivePage = WizardPage.Login;
                    btnBack.IsEnabled = true;
                    tabControl.SelectedIndex = (int)TabPages.Login;
                    // Focus is queued at SystemIdle so it runs after the dispatcher has handled
                    // the tab switch and layout, when the username box on the new tab can take
                    // keyboard focus.
                    await Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
                    {
                        txtUserName.Focus();
                        FocusManager.SetFocusedElement(this, txtUserName);
                        Keyboard.Focus(txtUserName);
                    }));                    
                    break;
                case WizardPage.Login:
                    await LoginAndGetMachineList();
                    break;
                case WizardPage.SelectMachine:
                    await GetSnapshotList();
                    break;
                case WizardPage.SelectSnapshot:
                    await DownloadSnapshot();
                    break;
                case WizardPage.SelectRestoreSource:
                    // When Restore all is unticked, at least one disk must be ticked or partly
                    // ticked (IsChecked null), or the wizard stays on this page.
                    if (!chkRestoreAll.IsChecked.Value)
                    {
                        if (AppConfig.SnapshotDisks.Where(x => x.IsChecked == true || x.IsChecked == null).ToList().Count == 0)
                        {
                            ShowError("Please select a disk to restore and try again\t");
                            return;
                        }                        
                    }
                    // This step involves no network call, so it moves straight to the target disk
                    // page.
                    ActivePage = WizardPage.SelectRestoreTarget;
                    tabControl.SelectedIndex = (int)TabPages.SelectRestoreTarget;
                    break;
                case WizardPage.SelectRestoreTarget:
                    // ShowSummary checks the targets and either shows the summary page or stays
                    // here with an error.
                    ShowSummary();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Steps back exactly one page and re-enables Next, which may have been disabled while a
        /// list waited for a selection. The summary page has no case here because its Back button
        /// is hidden.
        /// </summary>
        private void ShowPreviousPage()
        {
            switch (ActivePage)
            {
                case WizardPage.Login:
                    ActivePage = WizardPage.Welcome;
                    tabControl.SelectedIndex = (int)TabPages.Welcome;
                    btnBack.IsEnabled = false;
                    btnNext.IsEnabled = true;
                    break;
                case WizardPage.SelectMachine:
                    ActivePage = WizardPage.Login;
                    tabControl.SelectedIndex = (int)TabPages.Login;
                    btnBack.IsEnabled = true;
                    btnNext.IsEnabled = true;
                    break;
                case WizardPage.SelectSnapshot:
                    ActivePage = WizardPage.SelectMachine;
                    tabControl.SelectedIndex = (int)TabPages.SelectMachine;
                    btnBack.IsEnabled = true;
                    btnNext.IsEnabled = true;
                    break;
                case WizardPage.SelectRestoreSource:
                    ActivePage = WizardPage.SelectSnapshot;
                    tabControl.SelectedIndex = (int)TabPages.SelectSnapshot;
                    btnBack.IsEnabled = true;
                    btnNext.IsEnabled = true;
                    break;
                case WizardPage.SelectRestoreTarget:
                    ActivePage = WizardPage.SelectRestoreSource;
                    tabControl.SelectedIndex = (int)TabPages.SelectRestoreSource;
                    btnBack.IsEnabled = true;
                    btnNext.IsEnabled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Used after an authentication or computer list failure and after an empty computer list.
        /// It re-enables both buttons, which the progress step had disabled.
        /// </summary>
        private void BackToLogin()
        {
            ActivePage = WizardPage.Login;
            btnBack.IsEnabled = true;
            btnNext.IsEnabled = true;
            tabControl.SelectedIndex = (int)TabPages.Login;
        }

        private void BackToMachineList()
        {
            ActivePage = WizardPage.SelectMachine;
            tabControl.SelectedIndex = (int)TabPages.SelectMachine;
            btnBack.IsEnabled = true;
            // The computer stays selected, and picking the same row again raises no selection
            // change, so Next is enabled here for the user to retry.
            btnNext.IsEnabled = true;
        }

        /// <summary>
        /// Used when the snapshot download or read fails. The recovery point stays selected, so
        /// Next is enabled for a retry.
        /// </summary>
        private void BackToSnapshotList()
        {
            ActivePage = WizardPage.SelectSnapshot;
            tabControl.SelectedIndex = (int)TabPages.SelectSnapshot;
            btnBack.IsEnabled = true;
            btnNext.IsEnabled = true;
        }

        /// <summary>
        /// Keeps the heading and the choice of Next or Proceed in step with the visible tab. The
        /// progress tab has no case and leaves the buttons as the caller set them. The summary tab
        /// hides Back and Next and shows Proceed instead.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch ((TabPages)this.tabControl.SelectedIndex)
            {
                case TabPages.Welcome:
                    this.btnBack.IsEnabled = false;
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;

                    this.lbHeading.Text = "Welcome to Telmetra System Recovery";
                    break;
                case TabPages.Login:
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;
                    txtUserName.Focus();
                    this.lbHeading.Text = "Please enter your username and password for login";
                    break;
                case TabPages.SelectMachine:
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;

                    this.lbHeading.Text = "Please select a computer to restore";
                    break;
                case TabPages.SelectSnapshot:
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;

                    this.lbHeading.Text = "Please select a recovery point";
                    break;
                case TabPages.SelectRestoreSource:
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;

                    this.lbHeading.Text = "Please select disks or partitions to restore";
                    break;
                case TabPages.SelectRestoreTarget:
                    this.btnNext.Visibility = Visibility.Visible;
                    this.btnProceed.Visibility = Visibility.Hidden;

                    this.lbHeading.Text = "Please select disks to perform restore to";
                    break;
                case TabPages.RestoreSummay:
                    this.btnBack.Visibility = Visibility.Hidden;
                    this.btnNext.Visibility = Visibility.Hidden;
                    this.btnProceed.Visibility = Visibility.Visible;
                    
                    this.lbHeading.Text = "Ready to run restore";
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Clears the pending command before closing, so nothing is run after a cancel;
        /// DialogResult false reports the cancel to whoever showed the window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.Command = UICommand.None;
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Runs on every close, Proceed included, and resets a pending StartRestoreWizard command
        /// to None; any other command is left as it is.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (AppConfig.Command == UICommand.StartRestoreWizard)
            {
                AppConfig.Command = UICommand.None;
            }
        }
        
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            ShowPreviousPage();
        }
        
        /// <summary>
        /// Both buttons are enabled first so the empty-list error path returns to a usable login
        /// page. On success Next is disabled until dgMachines_SelectionChanged reports a chosen
        /// computer.
        /// </summary>
        private void LoadUserMachines()
        {
            this.btnBack.IsEnabled = true;
            this.btnNext.IsEnabled = true;

            if (UserMachines == null || UserMachines.Count == 0)
            {
                ShowError("There is no computer registered under your username.\t");
                BackToLogin();
                return;
            }

            dgMachines.ItemsSource = UserMachines;
            ActivePage = WizardPage.SelectMachine;
            tabControl.SelectedIndex = (int)TabPages.SelectMachine;
            btnNext.IsEnabled = false;
        }

        /// <summary>
        /// An empty or missing list sends the user back to the computer list. Otherwise Next waits
        /// for lstSnapshots_SelectionChanged, and Back was already re-enabled by GetSnapshotList.
        /// </summary>
        private void LoadSnapshotList()
        {
            if (MachineSnapshots == null || MachineSnapshots.Count == 0)
            {
                ShowError("No recovery point found for selected computer");
                BackToMachineList();
                return;
            }

            this.lstSnapshots.ItemsSource = MachineSnapshots;
            this.btnNext.IsEnabled = false;

            ActivePage = WizardPage.SelectSnapshot;
            tabControl.SelectedIndex = (int)TabPages.SelectSnapshot;
        }

        /// <summary>
        /// Builds the source tree from the downloaded record, with one node per disk and its
        /// volumes as children that point back to the disk node. It also copies the record's totals
        /// into AppConfig, where ShowSummary compares SnpTotalSize against the target space.
        /// </summary>
        private void LoadSnapshotData()
        {
            var parent = new List<TreeViewModel>();
            AppConfig.SnpTotalFiles = SnapshotRecord.TotalFiles;
            AppConfig.SnpTotalFolders = SnapshotRecord.TotalFolders;
            AppConfig.SnpTotalSize = SnapshotRecord.TotalSize;

            foreach (Disk d in SnapshotRecord.Disks)
            {
                var diskNode = new TreeViewModel();               
                diskNode.disk = d;
                diskNode.Tag = d;
                parent.Add(diskNode);

                
                foreach (Volume v in d.Volumes)
                {
                    var volNode = new TreeViewModel();
                    volNode.Parent = diskNode;
                    volNode.volume = v;
                    volNode.Tag = v;
                    diskNode.Children.Add(volNode);
                }
            }

            // The new tree replaces any earlier one, so going back and downloading another
            // recovery point leaves no nodes from the previous one.
            AppConfig.SnapshotDisks = parent;
            this.treeSnapshotDisks.ItemsSource = AppConfig.SnapshotDisks;

            ActivePage = WizardPage.SelectRestoreSource;
            tabControl.SelectedIndex = (int)TabPages.SelectRestoreSource;

            // Setting IsChecked to true when it is already true raises no Checked event. Passing
            // through false first makes chkRestoreAll_Checked run for the new tree, ticking every
            // disk and disabling the tree.
            if (this.chkRestoreAll.IsChecked.Value) this.chkRestoreAll.IsChecked = false;


            this.chkRestoreAll.IsChecked = true;
            btnNext.IsEnabled = true;
        }
        
        /// <summary>
        /// Only added items are handled, so clearing the selection leaves AppConfig.SelectedMachine
        /// as it was. The cast expects the grid rows to be Machine objects.
        /// </summary>
        private void dgMachines_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0) 
            {
                AppConfig.SelectedMachine = (Telmetra.Data.Api.Machine)e.AddedItems[0];
                this.btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Like dgMachines_SelectionChanged, it records only an added recovery point and enables
        /// Next.
        /// </summary>
        private void lstSnapshots_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0) 
            {
                AppConfig.SelectedSnapshot = (Telmetra.Data.Api.BackupSession)e.AddedItems[0];
                this.btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Restore all ticks every disk node and locks the tree so the user cannot change it. The
        /// null check covers the toggle in Window_Loaded, before any snapshot has been loaded.
        /// </summary>
        private void chkRestoreAll_Checked(object sender, RoutedEventArgs e)
        {
            treeSnapshotDisks.IsEnabled = false;
            if (AppConfig.SnapshotDisks != null)
            {
                foreach (TreeViewModel d in AppConfig.SnapshotDisks)
                {
                    d.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Unticking Restore all clears every disk node and unlocks the tree, so the user starts
        /// from nothing ticked.
        /// </summary>
        private void chkRestoreAll_Unchecked(object sender, RoutedEventArgs e)
        {
            treeSnapshotDisks.IsEnabled = true;
            if (AppConfig.SnapshotDisks != null)
            {
                foreach (TreeViewModel d in AppConfig.SnapshotDisks)
                {
                    d.IsChecked = false;
                }
            }
        }

        private void dgSystemDisks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ticking a target disk selects its row; ShowSummary checks the targets again on Next.
            this.btnNext.IsEnabled = true;
        }
        
        #region Login Page Function
        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            // The whole KeyStates value is compared, so the warning shows only when Caps Lock is
            // toggled on and not held down at that moment.
            if (Keyboard.GetKeyStates(Key.CapsLock) == KeyStates.Toggled) this.gridCapsLock.Visibility = Visibility.Visible;
            else this.gridCapsLock.Visibility = Visibility.Hidden;
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.GetKeyStates(Key.CapsLock) == KeyStates.Toggled) this.gridCapsLock.Visibility = Visibility.Visible;
            else this.gridCapsLock.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The warning is only relevant while typing the password, so it is hidden whenever the box
        /// loses focus.
        /// </summary>
        private void txtPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            this.gridCapsLock.Visibility = Visibility.Hidden;
        }
        
        /// <summary>
        /// Checks only for empty fields; a username of spaces passes and is left for the server to
        /// reject.
        /// </summary>
        private bool ValidateLoginPage()
        {
            if (txtUserName.Text == "")
            {
                ShowError("Please type your username to continue.\t");
                txtUserName.Focus();
                return false;
            }

            if (txtPassword.Password == "")
            {
                ShowError("Please type your password to continue.\t");
                txtPassword.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Login function for clent account
        /// </summary>
        private async Task LoginAndGetMachineList()
        {
            // If validation fails, the page and buttons stay as they are, and ValidateLoginPage
            // has already shown the message and moved focus.
            if (ValidateLoginPage())
            {
                ActivePage = WizardPage.LoginProgress;
                btnBack.IsEnabled = false;
                btnNext.IsEnabled = false;
                lbProgTitle.Text = "Authenticating, please wait";
                lbMessage1.Text = "Starting login process";
                lbMessage2.Text = "";
                progProcess.Value = 0;
                progProcess.IsIndeterminate = true;
                // The progress page is shared, used for login, the recovery point list and
                // the snapshot download.
                tabControl.SelectedIndex = (int)TabPages.ProgressPage;

                App app = (App)Application.Current;

                #region Login
                try
                {
                    var msg = await this.m_AuthClient.AuthenticateAsync(new AuthReq(this.txtUserName.Text, this.txtPassword.Password));
                    // Any status other than the exact string "Ok" counts as a failure, and the
                    // server's error code and message are shown.
                    if (msg.Status != "Ok")
                    {
                        string mes = string.Format("Could not authenticate\nError {0}\n{1}", msg.Error, msg.ErrorMessage);
                        System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                        BackToLogin();
                        return;
                    }

                    // The token is kept on App, where the RwClient constructed below receives it.
                    app.m_AuthToken = msg.Token;
                }
                catch (Exception ex)
                {
                    // Formatting the exception with {0} shows its full text, including the stack
                    // trace.
                    string mes = string.Format("Could not authenticate\nError {0}", ex);
                    System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                    BackToLogin();
                    return;
                }
                #endregion

                lbProgTitle.Text = "Retrieving list of your computers, please wait";
                lbMessage1.Text = "";
                // Credentials are saved only after authentication succeeds, and a later Welcome
                // step pre-fills them. The earlier computer choice is cleared because it belonged
                // to the previous list.
                AppConfig.Username = this.txtUserName.Text;
                AppConfig.Password = this.txtPassword.Password;
                AppConfig.SelectedMachine = null;
                this.m_RecoveryClient = new RwClient(app.m_AuthToken);
                // A fresh client and subscription are made on each login, so progress events come
                // from the client that belongs to the current token.
                this.m_RecoveryClient.OnDownloadProgress += new DownloadProgressDelegate(m_RecoveryClient_OnDownloadProgress);

                try
                {
                    var msg = await this.m_RecoveryClient.GetMachines();
                    if (msg.Status != "Ok")
                    {
                        string mes = string.Format("Could not get list of computers\nError {0}\n{1}", msg.Error, msg.ErrorMessage);
                        System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                        BackToLogin();
                        return;
                    }                    
                    
                    this.UserMachines = msg.Machines;
                    LoadUserMachines();
                }
                catch (Exception ex)
                {
                    string mes = string.Format("Could not get list of computers\nError {0}", ex);
                    System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                    BackToLogin();
                    return;
                }
            }
            
        }
        #endregion
        
        #region GetSnapshotList
        /// <summary>
        /// Load snapshot list from server
        /// </summary>
        private async Task GetSnapshotList()
        {
            // Without a chosen computer it shows an error and stays on the computer page, leaving
            // the buttons unchanged.
            if (AppConfig.SelectedMachine == null)
            {
                this.ShowError("Please select a computer to restore");
                return;
            }

            ActivePage = WizardPage.GetSnapshotProgress;
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = false;
            lbProgTitle.Text = "Retrieving list of recovery points";
            lbMessage1.Text = "Please wait";
            lbMessage2.Text = "";
            progProcess.Value = 0;
            progProcess.IsIndeterminate = true;
            tabControl.SelectedIndex = (int)TabPages.ProgressPage;

            try
            {
                // The computer is identified to the server by its ID_MAC value.
                var msg = await this.m_RecoveryClient.GetSnapshots(AppConfig.SelectedMachine.ID_MAC);
                if (msg.Status != "Ok")
                {
                    string mes = string.Format("Could not authenticate\nError {0}\n{1}", msg.Error, msg.ErrorMessage);
                    System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                    BackToMachineList();
                    return;
                }
                // Back is re-enabled before loading because LoadSnapshotList does not touch Back,
                // and the progress step had disabled it.
                btnBack.IsEnabled = true;
                MachineSnapshots = msg.Backups;
                LoadSnapshotList();
            }
            catch (Exception ex)
            {
                // On an exception it returns to the computer list with the same computer still
                // selected.
                string mes = string.Format("Could not get list of computers\nError {0}", ex);
                System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                BackToMachineList();
                return;
            }
        }
        #endregion

        #region Download Snapshot
        /// <summary>
        /// Event Handler to retrieve download progress and update to user interface
        /// </summary>
        /// <param name="totalSize"></param>
        /// <param name="sizeDone"></param>
        /// <param name="percentProg"></param>
        private void m_RecoveryClient_OnDownloadProgress(long? totalSize, long sizeDone, int percentProg)
        {
            // The UI update is posted through the Dispatcher, so this handler can be raised from
            // any thread. A null totalSize means the size is unknown, and the bar spins with only
            // the received bytes shown. Otherwise the bar shows percentProg, for example 40 when
            // 400 of 1000 units have arrived.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!totalSize.HasValue)
                {
                    lbMessage1.Text = "Downloading snapshot, please wait";
                    lbMessage2.Text = string.Format("Received {0}",Formaters.FormatSize(sizeDone));
                    progProcess.Value = 0;
                    progProcess.IsIndeterminate = true;
                }
                else
                {
                    lbMessage1.Text = "Downloading snapshot, please wait";
                    lbMessage2.Text = string.Format("Received {0}/{1}",Formaters.FormatSize(sizeDone), Formaters.FormatSize(totalSize.Value));
                    progProcess.Value = percentProg;
                    progProcess.IsIndeterminate = false;
                }
            }));
        }

        /// <summary>
        /// Download snapshot record
        /// </summary>
        private async Task DownloadSnapshot()
        {
            // Without a chosen recovery point it shows an error and stays on the recovery point
            // page.
            if (AppConfig.SelectedSnapshot == null)
            {
                this.ShowError("Please select a recovery point and try again.\t");
                return;
            }

            ActivePage = WizardPage.DownloadSnapshotProgress;
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = false;
            lbProgTitle.Text = "Retrieving recovery point information";
            lbMessage1.Text = "Sending request, please wait";
            lbMessage2.Text = "";
            progProcess.Value = 0;
            progProcess.IsIndeterminate = true;
            tabControl.SelectedIndex = (int)TabPages.ProgressPage;
            
            try
            {
                // The database always goes to the same file name in the temp folder. Deleting it
                // first means no earlier copy is left at that path before the download writes it.
                string savepath = string.Format("{0}\\imrec.db", Path.GetTempPath());
                if (File.Exists(savepath))
                {
                    System.IO.File.Delete(savepath);
                }

                // The download needs both the computer and the recovery point IDs, taken from the
                // selections made on the two previous pages.
                await this.m_RecoveryClient.GetSnapshotDb(AppConfig.SelectedMachine.ID_MAC, AppConfig.SelectedSnapshot.ID_BACKUP, savepath);
                var db = new SnapshotDb();
                db.Open(savepath);
                // The database is closed before the null check, and also when reading it throws, so
                // a missing record or a corrupt file does not leave it open. That null is then turned
                // into an exception and handled by the catch, which returns to the recovery point list.
                try
                {
                    this.SnapshotRecord = db.GetSnapshotRecord();
                }
                finally
                {
                    db.Close();
                }
                

                if (this.SnapshotRecord == null)
                {
                    throw new Exception("Failed to load snapshot records");
                }

                // The record is also stored on App, where code outside this window can reach it.
                App app = (App)Application.Current;
                app.m_SnapshotRecord = this.SnapshotRecord;

                // Back is re-enabled before LoadSnapshotData moves to the source disk page,
                // because the progress step had disabled it.
                btnBack.IsEnabled = true;
                LoadSnapshotData();
            }
            catch (Exception ex)
            {
                string mes = string.Format("Could not get list of computers\nError {0}", ex);
                System.Windows.MessageBox.Show(this, mes, "Telmetra System Recovery", MessageBoxButton.OK, MessageBoxImage.Hand);
                BackToSnapshotList();
                return;
            }
        }
        #endregion

        /// <summary>
        /// Checks that at least one target disk is ticked, builds the summary lines, and checks
        /// that 80% of the paired targets' size covers the snapshot's total size. Only when both
        /// checks pass does it show the summary page.
        /// </summary>
        private void ShowSummary()
        {
            // The targets are the AppConfig.SystemDisks entries whose Selected flag is true.
            List<BasicDisk> targetDisk = AppConfig.SystemDisks.Where(x => x.Selected == true).ToList();
            if (targetDisk.Count == 0)
            {
                this.ShowError("Please select a target disk to restore computer to");
                return;
            }


            // The count chooses between the singular and plural heading below.
            int selectedDisk = 0;
            foreach (TreeViewModel d in AppConfig.SnapshotDisks)
            {
                // Ticked and partly ticked (null) disks are counted and listed here, as the Next
                // check above and RestoreWindow both take them.
                if (d.IsChecked != false)
                {
                    selectedDisk++;
                }
            }

            List<string> lbItems = new List<string>();
            lbItems.Add(string.Format("Computer Name: {0}", AppConfig.SelectedMachine.MachineName));
            lbItems.Add(string.Format("Recovery Point: {0}", AppConfig.SelectedSnapshot.BackupName));
            // The disks RestoreWindow passes to the engine, ticked or partly ticked, in tree order.
            var SnapshotDisks = AppConfig.SnapshotDisks.Where(x => x.IsChecked != false).ToList();


            lbItems.Add("");        //space
            // The heading is singular or plural depending on how many disks are selected.
            if (selectedDisk == 1) lbItems.Add("Selected disk from recovery point:");
            else                    lbItems.Add("Selected disks from recovery point:");
            foreach (TreeViewModel d in AppConfig.SnapshotDisks)
            {
                if (d.IsChecked != false)
                {
                    lbItems.Add(string.Format("{0}", d.Label));
                }
            }
            lbItems.Add("");        //space
            lbItems.Add("Selected computer disk (Restore target)");

            int t = 0;
            // Sums the sizes of the targets that are paired with a snapshot disk; targets left
            // unpaired add nothing.
            UInt64 totalAvailable = 0;
            foreach (BasicDisk d in AppConfig.SystemDisks)
            {
                // Each selected target disk is paired by position with the selected snapshot disk
                // at index t, as the restore pairs them. Targets beyond the number of selected
                // snapshot disks are skipped and do not add to the available space. For example,
                // with 2 selected snapshot disks and 3 ticked targets, only the first 2 targets are
                // listed and summed.
                if (d.Selected && t < SnapshotDisks.Count)
                {
                    lbItems.Add(string.Format("{0} {1} {2}", d.Model, d.DeviceBusType, d.FormatedSize));
                    // PartitionStyle 0 is shown as MBR and any other value as GPT, taken from the
                    // snapshot disk paired with this target.
                    string eraseNotice = string.Format("Hard Disk {0} will be erased and partitioned using {1} partition scheme", d.DiskNumber, SnapshotDisks[t].disk.PartitionStyle == 0 ? "MBR" : "GPT");
                    totalAvailable += d.Size;
                    t++;
                    lbItems.Add(eraseNotice);
                }
            }

            //Check available space
            totalAvailable = (totalAvailable * 8) / 10; //Keep 20% of the available space as reserve
            if (totalAvailable < AppConfig.SnpTotalSize)
            {
                ShowError("Error: Cannot restore data greater than available storage\nSize of data to be restored is larger than selected target drives.\nCannot continue restore\nPlease either select more disks or replace your HDD.");
                // The wizard stays on the target page with Next disabled; ticking a target
                // re-enables Next through dgSystemDisks_SelectionChanged for another try.
                btnBack.IsEnabled = true;
                btnNext.IsEnabled = false;
                return;                
            }

            // The summary page is shown only after both checks pass, so Proceed is reachable only
            // with at least one target and enough space.
            this.lstSummary.ItemsSource = lbItems;
            ActivePage = WizardPage.RestoreSummay;
            tabControl.SelectedIndex = (int)TabPages.RestoreSummay;
        }

        /// <summary>
        /// DialogResult true tells whoever showed the window that the user confirmed the restore,
        /// and Window_Closing then runs as the window closes.
        /// </summary>
        private void btnProceed_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
