/*
 * Shared types for the recovery console. They include page enumerations, the SetWindowPos flags
 * MainWindow uses and a UI command value. AppConfig is a static store through which the windows
 * pass the login, the selected machine and snapshot, the disk lists and the snapshot totals.
 */
using Telmetra.Data;
using Telmetra.Data.Api;
using System;
using System.Collections.Generic;

namespace Telmetra.Recovery
{
    /// <summary>
    /// Each selection step is followed by its own progress step. Progress steps appear only after
    /// Login, SelectMachine and SelectSnapshot.
    /// </summary>
    enum WizardPage
    {
        Welcome, 
        Login,
        LoginProgress,
        SelectMachine,
        GetSnapshotProgress,
        SelectSnapshot,
        DownloadSnapshotProgress,
        SelectRestoreSource,
        SelectRestoreTarget,
        RestoreSummay,
    }

    /// <summary>
    /// Unlike WizardPage, all progress steps share the single ProgressPage entry.
    /// </summary>
    enum TabPages
    {
        Welcome,
        Login,
        SelectMachine,
        SelectSnapshot,
        SelectRestoreSource,
        SelectRestoreTarget,
        RestoreSummay,
        ProgressPage,
    }

    /// <summary>
    /// The SWP_ flags of user32's SetWindowPos that MainWindow passes.
    /// </summary>
    [Flags]
    enum SetWindowPosFlags : uint
    {
        /// <summary>
        /// With IgnoreResize and IgnoreMove set, SetWindowPos ignores its size and position
        /// arguments, so only the z-order changes.
        /// </summary>
        IgnoreResize = 0x0001,
        IgnoreMove = 0x0002,
        ShowWindow = 0x0040,
    }

    enum UICommand
    {
        None, StartRestoreWizard
    }


    /// <summary>
    /// Every field is static, so values set by one window stay visible to all others for the life
    /// of the process. MainWindow resets Command each time it is constructed.
    /// </summary>
    static class AppConfig
    {
        public static UICommand Command = UICommand.None;
        public static string Username;
        public static string Password;

        public static Machine SelectedMachine;
        public static BackupSession SelectedSnapshot;
        
        // Use this to restore system partition or a single partition
        public static List<BasicDisk> SystemDisks;

        // Use this to restore specified snapshot volumes
        public static List<TreeViewModel> SnapshotDisks;
        
        // totals
        public static ulong SnpTotalFiles;
        public static long SnpTotalFolders;
        public static ulong SnpTotalSize;
    }
}
