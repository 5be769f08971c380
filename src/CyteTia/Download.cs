/*
 * Downloads the update files listed in Program.NeedUpdateFileList into a local update folder, then
 * applies them over the installed program and rolls back on failure. Each phase runs on two
 * threads. oThread does the work: StartDownloadUpdateFile first, then StartCoverUpdateFile.
 * pBarThread polls the disk to drive a progress bar scaled 0–1000. Applying closes listed running
 * programs, moves .exe files into a backup folder, copies downloaded files to their targets,
 * restores untouched backups, re-runs add-in registration, updates registry version values and
 * writes a version XML. Shared static counters tie the copy routines to the progress poller and
 * the rollback, and stateOfDownLoad decides what the single visible button and closing the window
 * do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

using System.Threading;
using Microsoft.Win32;

using System.Net;

using System.Runtime.InteropServices;

using System.Xml;
using System.Collections;

namespace CyteTia
{
    /// <summary>
    /// Every visible caption is replaced in the constructor from the StringTable section through
    /// Program.GetWindowText, so the designer texts are only placeholders.
    /// </summary>
    public class Download : System.Windows.Forms.Form
    {
        /// <summary>
        /// Standard Win32 values for EnableMenuItem: enable and gray flags, and the system-menu
        /// Close command, used to gray the title-bar close while files are being replaced.
        /// </summary>
        private const int MF_ENABLED = 0x00000000;
        private const int MF_GRAYED = 0x00000001;
        private const int SC_CLOSE = 0xF060;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar UpdateProgressBar;
        private System.Windows.Forms.Button CancelDownload;
        private System.Windows.Forms.Button DoUpdate;
        private System.Windows.Forms.Label WorkInfo;
        private System.Windows.Forms.Button CancelUpdate;
        private System.Windows.Forms.Label PercentOfDownload;

        /// <summary>
        /// A new WebClient is created for each file, so this field only holds the one for the most
        /// recent download.
        /// </summary>
        private WebClient MyClient;
        /// <summary>
        /// Phase tracker, moving InitOfState, ProcessInDownLoad, Success_DownLoad,
        /// DoApplicationOfUpdate, then DoApplicationOfRecover on failure. The cancel and closing
        /// handlers branch on it, and UpdateProgressBarUIEx uses it to choose what to count.
        /// </summary>
        private StateOfDownLoad stateOfDownLoad;

        /// <summary>
        /// Startup folder. StartCoverUpdateFile appends a backslash to it, and the later ini and
        /// XML paths built from it rely on that trailing separator.
        /// </summary>
        private string AppPath = System.Windows.Forms.Application.StartupPath;
        /// <summary>
        /// Download target. The download progress poller measures it, IsInsideFolder keeps download
        /// paths under it, and StartCoverUpdateFile reads the same folder as its copy source.
        /// </summary>
        private readonly string MyUpdateFolder = Program.LocalAppData + Program.UpdatePath;

        /// <summary>
        /// Cleared by either progress poller when it throws. StartDownloadUpdateFile checks it
        /// before and after each file and treats false as a failed download.
        /// </summary>
        private bool bAlive = true;
        /// <summary>
        /// Set during the cover phase to the .exe of the first nonempty app short name in the
        /// startup folder. It is relaunched when the user leaves the update or recover phase.
        /// </summary>
        private string RestartAppPath = "";

        /// <summary>
        /// StartCoverUpdateFile checks each group's names with IsUpdateFile. One match in a group
        /// is enough to turn on that group's post-update step.
        /// </summary>
        private string[] OutlookAddinFile = { "BCR_OutLookAddin.dll", "BCR_OutLookAddin64.dll", "BcrOutlookAddIn.dll", "BcrOutlookAddIn64.dll" };
        private string[] ActAddinFile = { "ActLibrary.dll", "ActLibrary2013.dll" };
        private string[] SalesForceFile = { "SalesForce2.dll", "SalesForce4.dll" };
        private string[] GoogleContactsFile = { "GoogleContacts2.dll", "GoogleContacts4.dll" };
        private string[] CyteTiainixFile = { "CyteTia.inix" };

        /// <summary>
        /// With bRevert 0, GetSystemMenu returns the window menu handle that EnableMenuItem then
        /// modifies.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern int GetSystemMenu(int hwnd, int bRevert);
        [DllImport("USER32.DLL")]
        public static extern int EnableMenuItem(int hMenu, int uIDEnableItem, int uEnable);
        /// <summary>
        /// Provided by a DLL in the startup folder. AutoElevator calls it only when that DLL file
        /// exists and falls back to Process.Start when it is absent or returns false.
        /// </summary>
        [DllImport("AutoElevator.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean RunAsStdUser(int hwnd, string szPath, string szParameters,
        string szDirectory);

        /// <summary>
        /// Called only after the existing ini has been deleted, to rebuild it from the .inix file.
        /// </summary>
        [DllImport("CopyInixToini.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CopyInixToIni(string lpszInixFile, string lpszIniFile, bool bFailIfExists);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The progress bar range is set afterwards in the constructor, and the
        /// Load handler starts the download threads.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Download));
            this.UpdateProgressBar = new System.Windows.Forms.ProgressBar();
            this.CancelDownload = new System.Windows.Forms.Button();
            this.DoUpdate = new System.Windows.Forms.Button();
            this.WorkInfo = new System.Windows.Forms.Label();
            this.CancelUpdate = new System.Windows.Forms.Button();
            this.PercentOfDownload = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // UpdateProgressBar
            // 
            this.UpdateProgressBar.Location = new System.Drawing.Point(14, 13);
            this.UpdateProgressBar.Name = "UpdateProgressBar";
            this.UpdateProgressBar.Size = new System.Drawing.Size(337, 23);
            this.UpdateProgressBar.TabIndex = 0;
            //
            // CancelDownload
            //
            this.CancelDownload.Location = new System.Drawing.Point(279, 118);
            this.CancelDownload.Name = "CancelDownload";
            this.CancelDownload.Size = new System.Drawing.Size(100, 23);
            this.CancelDownload.TabIndex = 1;
            this.CancelDownload.UseVisualStyleBackColor = true;
            this.CancelDownload.Click += new System.EventHandler(this.CancelDownload_Click);
            // 
            // DoUpdate
            // 
            this.DoUpdate.Location = new System.Drawing.Point(169, 118);
            this.DoUpdate.Name = "DoUpdate";
            this.DoUpdate.Size = new System.Drawing.Size(100, 23);
            this.DoUpdate.TabIndex = 2;
            this.DoUpdate.Click += new System.EventHandler(this.DoUpdate_Click);
            // 
            // WorkInfo
            // 
            this.WorkInfo.Location = new System.Drawing.Point(17, 42);
            this.WorkInfo.Name = "WorkInfo";
            this.WorkInfo.Size = new System.Drawing.Size(332, 46);
            this.WorkInfo.TabIndex = 1;
            this.WorkInfo.Click += new System.EventHandler(this.WorkInfo_Click);
            // 
            // CancelUpdate
            // 
            this.CancelUpdate.Location = new System.Drawing.Point(279, 91);
            this.CancelUpdate.Name = "CancelUpdate";
            this.CancelUpdate.Size = new System.Drawing.Size(100, 23);
            this.CancelUpdate.TabIndex = 0;
            this.CancelUpdate.Click += new System.EventHandler(this.CancelUpdate_Click);
            // 
            // PercentOfDownload
            // 
            this.PercentOfDownload.AutoSize = true;
            this.PercentOfDownload.Location = new System.Drawing.Point(355, 18);
            this.PercentOfDownload.Name = "PercentOfDownload";
            this.PercentOfDownload.Size = new System.Drawing.Size(0, 14);
            this.PercentOfDownload.TabIndex = 3;
            // 
            // Download
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(389, 144);
            this.Controls.Add(this.PercentOfDownload);
            this.Controls.Add(this.CancelUpdate);
            this.Controls.Add(this.WorkInfo);
            this.Controls.Add(this.DoUpdate);
            this.Controls.Add(this.CancelDownload);
            this.Controls.Add(this.UpdateProgressBar);
            this.Font = new System.Drawing.Font("SimSun", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Download";
            this.Text = "Download";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Download_FormClosing);
            this.Load += new System.EventHandler(this.Download_Load);
            this.Shown += new System.EventHandler(this.Download_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        //根据文件名判断，文件是否是需要安装更新文件
        static bool IsUpdateFile(string sFile)
        {
            bool bUpdateFile = false;  //初始值，默认该文件为，需要下载更新文件
            DownloadFile df;
            //如果该文件名在服务器需要更新原定文件FileList中，则判断其认为不更新文件
            foreach (var itemName in Program.NeedUpdateFileList)
            {
                df = (DownloadFile)itemName;
                // A name counts as an update file only if a list entry with exactly that name
                // (case-sensitive) can be updated and has Flag set. StartDownloadUpdateFile sets
                // Flag just before each download, so before downloading starts nothing counts.
                // Entries with the same name in different folders all match.
                if (df.CanUpdate && df.Name.Equals(sFile) && df.Flag == true)
                {
                    bUpdateFile = true;
                    break;
                }
            }
            return bUpdateFile;
        }



        /// <summary>
        /// Bytes of flagged files found under the update folder on the most recent poll. It is
        /// static, so all instances share it.
        /// </summary>
        static long fileLength = 0;
        /// <summary>
        /// Denominator for the cover-phase bar. It starts as Program.UpdateFileCount and is
        /// rescaled by the rollback handler.
        /// </summary>
        static int TotalFileCount = 0;
        /// <summary>
        /// Files counted as done in the cover phase. Either the poller recomputes it or the
        /// rollback rescales it.
        /// </summary>
        static int coverCount = 0;
        /// <summary>
        /// Incremented once for each .exe that BackupFile moves and once for each existing target
        /// that CoverFile copies to the backup folder before overwriting it. The rollback uses it
        /// to rescale the bar.
        /// </summary>
        static int backupCount = 0;
        /// <summary>
        /// Set when CoverFile replaces CyteTia.exe. RecoverFile then copies the backed-up copy back
        /// instead of discarding it.
        /// </summary>
        bool bCoverOneself = false;

        //计算更新文件夹的文件数
        //计算下载文件总大小
        static private long FileSize(string filePath)
        {
            long fileSize = 0;
            string[] fileNames;

            // Any path that is not an existing file is treated as a directory and summed
            // recursively. A path that is neither makes GetFileSystemEntries throw, and the
            // poller's catch handles that.
            if (!File.Exists(filePath))
            {
                fileNames = System.IO.Directory.GetFileSystemEntries(filePath);//获取指定目录及子目录中所有子目录和文件名。
                foreach (string file in fileNames)//遍历所有的文件和目录
                {
                    fileSize += FileSize(file);//递归
                }
            }
            else
            {
                string sFile = System.IO.Path.GetFileName(filePath);
                // Only flagged update files contribute bytes, so partly downloaded flagged files
                // count while leftovers do not. Example: flagged files of 300 and 700 bytes plus
                // an unflagged 500-byte file give 1000.
                if (IsUpdateFile(sFile))
                {
                    FileInfo file = new FileInfo(filePath);//生成一个FileInfo对象
                    Trace.WriteLine(filePath + "\n");
                    return file.Length;
                }
                else
                {
                    return (0);
                }
            }
            return fileSize;
        }

        //定时更新进度条
        private void UpdateProgressBarUI()
        {
            try
            {
                // Polls every 200 ms until the flagged bytes reach Program.TotalLength. The bar
                // holds thousandths and the label whole percent. Example: 1,250,000 of 5,000,000
                // bytes gives a bar value of 250 and a label of 25%.
                fileLength = 0;
                do
                {
                    fileLength = 0;
                    string[] fileNames = System.IO.Directory.GetFileSystemEntries(MyUpdateFolder);//获取指定目录及子目录中所有子目录和文件名。
                    foreach (string file in fileNames)//遍历所有的文件和目录
                    {
                        fileLength += FileSize(file);
                    }
                    if (fileLength < Program.TotalLength)
                    {
                        UpdateProgressBar.Value = (int)((fileLength * 1000) / (Program.TotalLength));
                        Thread.Sleep(200);
                    }
                    else
                    {
                        // Clamped so that extra bytes cannot push the bar past its maximum of
                        // 1000. This branch also ends the loop.
                        fileLength = Program.TotalLength;
                        UpdateProgressBar.Value = 1000;
                    }
                    // When TotalLength is 0 this division throws, and the catch below then clears
                    // bAlive.
                    int download = (int)((fileLength * 100) / Program.TotalLength);
                    PercentOfDownload.Text = download.ToString() + "%";
                } while (fileLength < Program.TotalLength);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing folder or a zero total, ends polling and clears
                // bAlive. StartDownloadUpdateFile treats that as a failed download at its next
                // check.
                bAlive = false;
            }
        }

        //定时更新进度条
        private void UpdateProgressBarUIEx()
        {
            try
            {
                // Backup folder, which is counted while recovering.
                string DestinationPath = Program.LocalAppData + Program.BackupPath;
                coverCount = 0;
                TotalFileCount = Program.UpdateFileCount;
                int FolderCount;

                do
                {
                    // While recovering, progress is the number of flagged update files still
                    // present in the backup tree.
                    if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfRecover)
                    {
                        coverCount = GetFolderFileCount(DestinationPath, true);
                    }
                    // While updating, CoverFile deletes each source after copying it, so progress
                    // equals the expected count minus the files still waiting. Example: 8 expected
                    // and 3 left gives 5, a bar value of 625 and a label of 62%.
                    if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfUpdate)
                    {
                        FolderCount = GetFolderFileCount(MyUpdateFolder, false);
                        coverCount = Program.UpdateFileCount - FolderCount;
                    }
                    if (coverCount < TotalFileCount)
                    {
                        UpdateProgressBar.Value = (coverCount * 1000) / TotalFileCount;
                        Thread.Sleep(200);
                    }
                    else
                    {
                        coverCount = TotalFileCount;
                        UpdateProgressBar.Value = 1000;
                    }
                    // A TotalFileCount of 0 throws here and clears bAlive. In any other phase
                    // coverCount keeps its last value, and the loop ends only when the bar reaches
                    // 1000.
                    int percent = (coverCount * 100) / TotalFileCount;
                    PercentOfDownload.Text = percent.ToString() + "%";
                } while (UpdateProgressBar.Value != 1000);
            }
            catch (Exception ex)
            {
                bAlive = false;
            }
        }

        /// <summary>
        /// The bar runs from 0 to 1000, so every progress value is in thousandths. Both extra
        /// buttons start hidden and disabled, and CancelDownload is shown later by the Load
        /// handler.
        /// </summary>
        public Download()
        {
            InitializeComponent();
            //设置语言相关
            this.Text = Program.GetWindowText("StringTable", "Title");
            CancelDownload.Text = Program.GetWindowText("StringTable", "Cancel");
            DoUpdate.Text = Program.GetWindowText("StringTable", "DoUpdate");
            CancelUpdate.Text = Program.GetWindowText("StringTable", "CancelUpdate");
            //设置为顶级显示
            this.TopMost = true;
            //Cancel按钮先不显示，要待控件初始化完成后显示                                
            CancelDownload.Visible = false;

            UpdateProgressBar.Minimum = 0;
            UpdateProgressBar.Maximum = 1000;

            DoUpdate.Visible = false;
            CancelUpdate.Visible = false;
            WorkInfo.Visible = true;

            DoUpdate.Enabled = false;
            CancelUpdate.Enabled = false;
            stateOfDownLoad = StateOfDownLoad.InitOfState;
        }

        /// <summary>
        /// 1 while the system Close item should be grayed. OnPaint reapplies this state on every
        /// paint.
        /// </summary>
        int isSysCloseDisabled = 0;
        /// <summary>
        /// The one visible button changes role with the phase. It asks to cancel during the
        /// download, starts the update after Success_DownLoad, and closes during update or
        /// recovery. In the first role a declined prompt sets bCancel so that FormClosing keeps the
        /// window open.
        /// </summary>
        private void CancelDownload_Click(object sender, EventArgs e)
        {
            if (stateOfDownLoad == StateOfDownLoad.InitOfState || stateOfDownLoad == StateOfDownLoad.ProcessInDownLoad)
            {
                string text = Program.GetWindowText("StringTable", "IfCancelUpdate");
                string caption = Program.GetWindowText("StringTable", "Cancel");
                try
                {
                    if (oThread != null)
                    {
                        if (oThread.IsAlive == true)
                        {
                            // The worker is paused while the dialog is open. It is resumed on both
                            // answers, then aborted and the process exited if the user confirms.
                            oThread.Suspend();
                            if (MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                            {
                                oThread.Resume();
                                oThread.Abort();
                                if (pBarThread != null && pBarThread.IsAlive == true)
                                    pBarThread.Abort();
                                bCancel = false;
                                IsExecute = true;
                                Environment.Exit(0);
                            }
                            else
                            {
                                oThread.Resume();
                                bCancel = true;
                                IsExecute = false;
                            }

                        }
                        else
                        {
                            // The worker has already finished, so the process exits without
                            // asking.
                            if (pBarThread != null && pBarThread.IsAlive == true)
                                pBarThread.Abort();
                            bCancel = false;
                            IsExecute = true;
                            Environment.Exit(0);
                        }
                    }

                    else
                    {
                        // No worker thread exists yet, so only the confirmation is shown.
                        if (MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                               MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        {
                            if (pBarThread != null && pBarThread.IsAlive == true)
                                pBarThread.Abort();
                            bCancel = false;
                            IsExecute = true;
                            Environment.Exit(0);
                        }
                        else
                        {
                            bCancel = true;
                            IsExecute = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from suspending, resuming or aborting ends the process.
                    Environment.Exit(0);
                }
            }
            else
            {
                if (stateOfDownLoad == StateOfDownLoad.Success_DownLoad)
                {
                    int hMenu;
                    // Grays the title-bar Close, disables this button and starts the cover phase.
                    // StartCoverUpdateFile re-enables both when it finishes, whether it succeeded
                    // or failed.
                    hMenu = GetSystemMenu(Handle.ToInt32(), 0);
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                    isSysCloseDisabled = 1;
                    CancelDownload.Text = Program.GetWindowText("StringTable", "Finish");
                    CancelDownload.Enabled = false;
                    DoUpdate_Click(sender, e);
                }
                else if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfUpdate || stateOfDownLoad == StateOfDownLoad.DoApplicationOfRecover)
                {
                    // Leaving update or recovery stops both threads, relaunches RestartAppPath if
                    // that file exists, then ends the process.
                    if (oThread != null)
                    {
                        if (oThread.IsAlive == true)
                            oThread.Abort();
                    }
                    if (pBarThread != null && pBarThread.IsAlive == true)
                        pBarThread.Abort();
                    if (!string.IsNullOrEmpty(RestartAppPath))
                    {
                        if (File.Exists(RestartAppPath))
                        {
                            AutoElevator(RestartAppPath);
                        }
                    }
                    base.Dispose();
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Same pause-and-confirm logic as the download branch of CancelDownload_Click, used by
        /// FormClosing in the update and recover phases. When there is no worker, or it has
        /// finished, the process exits without asking.
        /// </summary>
        private void IsCancelUpdate(string text, string caption)
        {
            if (oThread != null)
            {
                if (oThread.IsAlive == true)
                {
                    oThread.Suspend();
                    if (MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                    {
                        oThread.Resume();
                        oThread.Abort();
                        if (pBarThread != null && pBarThread.IsAlive == true)
                            pBarThread.Abort();
                        bCancel = false;
                        IsExecute = true;
                        Environment.Exit(0);
                    }
                    else
                    {
                        oThread.Resume();
                        bCancel = true;
                        IsExecute = false;
                    }
                }
                else
                {
                    if (pBarThread != null && pBarThread.IsAlive == true)
                        pBarThread.Abort();
                    bCancel = false;
                    IsExecute = true;
                    Environment.Exit(0);
                }
            }
            else
            {
                if (pBarThread != null && pBarThread.IsAlive == true)
                    pBarThread.Abort();
                bCancel = false;
                IsExecute = true;
                Environment.Exit(0);
            }
        }

        public void StartCoverUpdateFile()
        {
            // Set first so that the poller and the close handlers treat everything after this
            // point as the update phase.
            stateOfDownLoad = StateOfDownLoad.DoApplicationOfUpdate;

            string SourcePath = Program.LocalAppData + Program.UpdatePath;//更新程序本地源路径
            string DestinationPath = Program.LocalAppData + Program.BackupPath;//本地更新程序文件夹的备份文件路径

            RegistryKey RegWOWKey = Registry.LocalMachine;

            // The add-in ini path comes from replacing the main ini's file name inside
            // Program.IniFile. If that name is absent, the path is unchanged.
            string StartAppAddInIniFile = Program.IniFile.Replace("CyteTia.ini", "BizCard.ini");
            //Outlook插件是否显示的配置
            string appOutlookAddinExist = Program.GetUpdateData("Utility", "IDS_SHOWOUTLOOKADDIN", StartAppAddInIniFile);
            // All group flags are computed before anything is moved, because IsUpdateFile depends
            // on the Flag values set during download.
            bool NeedUpdateOutlookAddin = false;
            foreach (string sFile in OutlookAddinFile)
            {
                if (IsUpdateFile(sFile))
                {
                    NeedUpdateOutlookAddin = true;
                    break;
                }
            }
            bool NeedUpdateActAddin = false;
            foreach (string sFile in ActAddinFile)
            {
                if (IsUpdateFile(sFile))
                {
                    NeedUpdateActAddin = true;
                    break;
                }
            }
            bool NeedUpdateSalesForce = false;
            foreach (string sFile in SalesForceFile)
            {
                if (IsUpdateFile(sFile))
                {
                    NeedUpdateSalesForce = true;
                    break;
                }
            }
            bool NeedUpdateGoogleContacts = false;
            foreach (string sFile in GoogleContactsFile)
            {
                if (IsUpdateFile(sFile))
                {
                    NeedUpdateGoogleContacts = true;
                    break;
                }
            }
            bool NeedUpdateCyteTiainixFile = false;
            foreach (string sFile in CyteTiainixFile)
            {
                if (IsUpdateFile(sFile))
                {
                    NeedUpdateCyteTiainixFile = true;
                    break;
                }
            }
            try
            {
                //结束正在运行的APP中进程,如果跟新时有BC运行，则结束BC
                string appNumber = Program.GetUpdateData("Common", "AppNumber", Program.IniFile);
                // A missing or non-numeric AppNumber throws here and reaches the rollback handler
                // below.
                int nAppNum = int.Parse(appNumber);
                Process[][] procAllApp = new Process[nAppNum][];
                bool isFirstAct = true;
                bool isFirstApp = true;
                List<string> AppFileList = new List<string>();
                string sConfirmCaptionA = Program.GetWindowText("StringTable", "CloseRunningAp");
                string sConfirmCaptionB = Program.GetWindowText("StringTable", "Title");
                // For each AppShortName slot, running processes are found by name. Two specific
                // names each get their own confirmation, while all other names share a single
                // prompt. Cancelling any prompt throws into the rollback. Once confirmed, every
                // instance is killed.
                for (int i = 0; i < nAppNum; i++)
                {
                    string appName = "AppName" + i.ToString();
                    string sAppName = Program.GetUpdateData("AppShortName", appName, Program.IniFile);
                    if (!string.IsNullOrEmpty(sAppName))
                    {
                        AppFileList.Add(sAppName);
                        procAllApp[i] = Process.GetProcessesByName(sAppName);
                        if (procAllApp[i].Length > 0)
                        {
                            if (string.Equals(sAppName, "Outlook", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The confirmation text is made by substituting the running
                                // program's name into the shared localized message.
                                string sConfirmCaptionC = sConfirmCaptionA.Replace("BizCard", sAppName);
                                if (MessageBox.Show(sConfirmCaptionC, sConfirmCaptionB, MessageBoxButtons.OKCancel, MessageBoxIcon.None,
                                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Cancel)
                                {
                                    throw (new Exception());
                                }
                            }
                            else if (string.Equals(sAppName, "Act!", StringComparison.CurrentCultureIgnoreCase) || string.Equals(sAppName, "ActSage", StringComparison.CurrentCultureIgnoreCase))
                            {
                                string sConfirmCaptionD = sConfirmCaptionA.Replace("BizCard", sAppName);
                                if (MessageBox.Show(sConfirmCaptionD, sConfirmCaptionB, MessageBoxButtons.OKCancel, MessageBoxIcon.None,
                                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Cancel)
                                {
                                    throw (new Exception());
                                }
                            }
                            else
                            {
                                if (isFirstAct)     //控制对话框只弹出一次
                                {
                                    isFirstAct = false;
                                    if (MessageBox.Show(sConfirmCaptionA, sConfirmCaptionB, MessageBoxButtons.OKCancel, MessageBoxIcon.None,
                                 MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Cancel)
                                    {
                                        throw (new Exception());
                                    }
                                }
                            }
                            foreach (Process process in procAllApp[i])
                            {
                                process.Kill();
                            }
                        }
                        // The restart target comes from the first nonempty name, whether or not
                        // that program was running.
                        if (isFirstApp)
                        {
                            isFirstApp = false;
                            RestartAppPath = System.Windows.Forms.Application.StartupPath + "\\" + sAppName + ".exe";
                        }
                    }
                }
                int iLoopOverTimeOut = 0;
                bool bLoopAgain = false;
                // Waits in 1-second passes until none of the listed programs is running. Example:
                // processes that disappear after 3 seconds end the loop on the third pass. On the
                // sixteenth pass the loop shows a message and throws into the rollback.
                do
                {
                    iLoopOverTimeOut++;
                    if (iLoopOverTimeOut > 15)
                    {
                        MessageBox.Show(sConfirmCaptionA, sConfirmCaptionB, MessageBoxButtons.OK, MessageBoxIcon.None,
                       MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        throw (new Exception());
                    }
                    Thread.Sleep(1000);
                    bLoopAgain = true;
                    foreach (string sAppName in AppFileList)
                    {
                        Process[] procAllApp1 = Process.GetProcessesByName(sAppName);
                        if (procAllApp1.Length > 0)
                        {
                            bLoopAgain = false;
                            break;
                        }
                    }
                } while (bLoopAgain == false);

                //更新程序之前，先卸载所有插件 bcr_outlookaddin2013
                Program.WritePrivateProfileString("DetectACT", "CurVersion", "0", StartAppAddInIniFile);

                // The IDS_UPDATEOUTLOOK value chooses which add-in group triggers unregistration:
                // "0" pairs with the first group and "1" with the second.
                string UnInstallOutlook = Program.GetUpdateData("Utility", "IDS_UPDATEOUTLOOK", StartAppAddInIniFile);
                string sApplication = Application.StartupPath + "\\RegsiterBCR.exe";
                string sIgnoreMsg = "Ignore Message";
                if ((NeedUpdateOutlookAddin && UnInstallOutlook.Equals("0")) || (NeedUpdateActAddin && UnInstallOutlook.Equals("1"))) 
                {
                    // Only when the add-in is configured as shown: the ini is backed up to .BAK
                    // unless a .BAK already exists, the two flags are set, and the registration
                    // helper is launched. The code then polls every 100 ms until no process with
                    // the helper's name remains.
                    if (appOutlookAddinExist.Equals("1"))
                    {
                        if (!File.Exists(StartAppAddInIniFile + ".BAK"))
                        {
                            File.Copy(StartAppAddInIniFile, StartAppAddInIniFile + ".BAK");
                        }
                        Program.WritePrivateProfileString("Utility", "IDS_UPDATEOUTLOOK", "1", StartAppAddInIniFile);
                        Program.WritePrivateProfileString("Utility", "IDS_SHOWOUTLOOKADDIN", "0", StartAppAddInIniFile);
                        Program.ShellExecute(IntPtr.Zero, "open", sApplication, sIgnoreMsg, null, (int)ShowCommands.SW_SHOW);
                        for (Process[] procAllApp1 = Process.GetProcessesByName("RegsiterBCR"); procAllApp1.Length > 0; procAllApp1 = Process.GetProcessesByName("RegsiterBCR"))
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                try
                {
                    //创建备份文件夹
                    if (!DestinationPath.EndsWith(@"\"))
                    {
                        // BackupFile and RecoverFile join names directly onto this path, so it
                        // must end with a separator.
                        DestinationPath += @"\";
                    }
                    //创建客户端程序文件夹的备份文件
                    AppPath += @"\";
                    // Moves every file whose name ends in ".exe" under the startup tree into the
                    // same relative place in the backup folder. Each original is deleted except
                    // CyteTia.exe, and each move increments backupCount.
                    BackupFile(AppPath, DestinationPath, ".exe");
                    // The poller created by DoUpdate_Click starts only now, after the backup and
                    // before any copying.
                    pBarThread.Start();
                    CoverFile(SourcePath, Program.NeedUpdateFileList);
                    // Without overwrite this puts back only backups whose target is now missing,
                    // meaning the .exe files the update did not replace. It also deletes them from
                    // the backup folder.
                    RecoverFile(DestinationPath, AppPath, false);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                int time = 0;
                // Waits at most 30 × 100 ms = 3 s for the poller to reach a bar value of 1000 or a
                // label of "100%", whichever comes first.
                do
                {
                    time++;
                    Thread.Sleep(100);
                } while (UpdateProgressBar.Value != 1000 && !PercentOfDownload.Text.Equals("100%") && time < 30);

                string text = Program.GetWindowText("StringTable", "UpdateSuccess");
                WorkInfo.Text = text;
                // Mirrors the earlier unregister step. The helper is rerun, and then the .BAK copy
                // overwrites the ini, so the saved contents replace the flag values just written.
                // The .BAK file is then removed.
                if ((NeedUpdateOutlookAddin && UnInstallOutlook.Equals("0")) || (NeedUpdateActAddin && UnInstallOutlook.Equals("1")))
                {
                    if (appOutlookAddinExist.Equals("1"))
                    {
                        Program.WritePrivateProfileString("Utility", "IDS_UPDATEOUTLOOK", "1", StartAppAddInIniFile);
                        Program.WritePrivateProfileString("Utility", "IDS_SHOWOUTLOOKADDIN", "1", StartAppAddInIniFile);
                        Program.ShellExecute(IntPtr.Zero, "open", sApplication, sIgnoreMsg, null, (int)ShowCommands.SW_SHOW);
                        for (Process[] procAllApp1 = Process.GetProcessesByName("RegsiterBCR"); procAllApp1.Length > 0; procAllApp1 = Process.GetProcessesByName("RegsiterBCR"))
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        if (File.Exists(StartAppAddInIniFile + ".BAK"))
                        {
                            File.Copy(StartAppAddInIniFile + ".BAK", StartAppAddInIniFile, true);
                            File.Delete(StartAppAddInIniFile + ".BAK");
                        }
                    }
                }
                // The registration helper runs once more in every case, and the code waits for it
                // to exit.
                Program.ShellExecute(IntPtr.Zero, "open", sApplication, sIgnoreMsg, null, (int)ShowCommands.SW_SHOW);
                for (Process[] procAllApp1 = Process.GetProcessesByName("RegsiterBCR"); procAllApp1.Length > 0; procAllApp1 = Process.GetProcessesByName("RegsiterBCR"))
                {
                    System.Threading.Thread.Sleep(100);
                }
            
                if (NeedUpdateSalesForce || NeedUpdateGoogleContacts)
                {
                    string sSystemFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                    int PositionIndex = -1;
                    int count = 0;
                    while (true)
                    {
                        // Cuts the system folder down to its first two components. Example: for
                        // "C:\Windows\System32" the backslashes found are at 2 and 10, so the
                        // result is "C:\Windows". With only one backslash the search returns -1
                        // and the Substring call throws.
                        PositionIndex = sSystemFolder.IndexOf('\\', PositionIndex + 1, (sSystemFolder.Length - PositionIndex - 1));
                        if (PositionIndex < 0 || count == 1)
                        {
                            break;
                        }
                        count++;
                    }
                    sSystemFolder = sSystemFolder.Substring(0, PositionIndex);
                    string sNetFramework = Program.GetUpdateData("NetFrameWork", "Version", StartAppAddInIniFile);
                    string SalesForcePath;
                    string GoogleContactsPath;
                    // "2.0" selects the v2.0 regasm and the "2" DLLs. Any other value, including
                    // an empty one, selects v4.0.
                    if (sNetFramework.Equals("2.0"))
                    {
                        sSystemFolder += @"\Microsoft.NET\Framework\v2.0.50727\regasm.exe";
                        SalesForcePath = Application.StartupPath + "\\" + "SalesForce2.dll";
                        GoogleContactsPath = Application.StartupPath + "\\" + "GoogleContacts2.dll";
                    }
                    else
                    {
                        sSystemFolder += @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe";
                        SalesForcePath = Application.StartupPath + "\\" + "SalesForce4.dll";
                        GoogleContactsPath = Application.StartupPath + "\\" + "GoogleContacts4.dll";
                    }
                    if (NeedUpdateSalesForce)
                    {

                        string str = "/c " + "\"" + SalesForcePath + "\"";
                        // Registration runs hidden and the code does not wait for it.
                        Program.ShellExecute(IntPtr.Zero, "open", sSystemFolder, str, null, (int)ShowCommands.SW_HIDE);
                    }
                    if (NeedUpdateGoogleContacts)
                    {
                        string str = "/c " + "\"" + GoogleContactsPath + "\"";
                        Program.ShellExecute(IntPtr.Zero, "open", sSystemFolder, str, null, (int)ShowCommands.SW_HIDE);
                    }
                }
                // The ini is rebuilt from the .inix file only when the copy DLL is present.
                // CheckByLaunch is carried over from the old file (default "1" when there is no
                // old file) and written into the new one.
                if (NeedUpdateCyteTiainixFile)
                {
                    string sFilePath = Application.StartupPath + "\\" + "CopyInixToini.dll";
                    if (File.Exists(sFilePath))
                    {
                        string StartAppIniFile = Program.IniFile;
                        string appIniCheckByLaunch = "1";
                        if (File.Exists(StartAppIniFile))
                        {
                            appIniCheckByLaunch = Program.GetUpdateData("Common", "CheckByLaunch", StartAppIniFile);
                            if ((File.GetAttributes(StartAppIniFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                // Setting Archive replaces all attributes, which clears ReadOnly
                                // so the Delete can succeed.
                                File.SetAttributes(StartAppIniFile, FileAttributes.Archive);
                            }
                            File.Delete(StartAppIniFile);
                        }
                        string sInixFile = Application.StartupPath + "\\" + "CyteTia.inix";
                        CopyInixToIni(sInixFile, StartAppIniFile, false);
                        if (File.Exists(StartAppIniFile))
                        {
                            Program.WritePrivateProfileString("Common", "CheckByLaunch", appIniCheckByLaunch, StartAppIniFile);
                        }
                    }
                }
                
                string LUTRAYIniFile = AppPath + "LUTRAY.ini";
                string ProductName = Program.GetUpdateData("RenvoRia", "ProductName", LUTRAYIniFile);
                string ExecuteIniFile = AppPath + "Execute.ini";
                string VersionStr = Program.GetUpdateData("Version", "Version", ExecuteIniFile);
                if (!string.IsNullOrEmpty(VersionStr))
                {
                    int Position = -1;
                    int count = 0;
                    while (true)
                    {
                        Position = VersionStr.IndexOf('.', Position + 1, (VersionStr.Length - Position - 1));
                        if (Position < 0 || count == 2)
                        {
                            break;
                        }
                        count++;
                    }
                    VersionStr = VersionStr.Substring(0, Position);

                    string REG_WOW64_WRITE_KEY = "SOFTWARE\\RenvoRia\\" + ProductName;

                    string REG_WOW64_6432_WRITE_KEY = "SOFTWARE\\Wow6432Node\\RenvoRia\\" + ProductName;

                    string REG_WOW64_NEW_WRITE_KEY = "SOFTWARE\\RenvoRia\\Presto! BizCard 6";

                    string REG_WOW64_6432_NEW_WRITE_KEY = "SOFTWARE\\Wow6432Node\\RenvoRia\\Presto! BizCard 6";
                    // If the product key can be opened for writing under Wow6432Node, all three
                    // version values are written there. Otherwise the product key is created under
                    // the plain SOFTWARE path, and the same three values are written on that side.
                    if ((RegWOWKey = Registry.LocalMachine.OpenSubKey(REG_WOW64_6432_WRITE_KEY, true)) != null)
                    {
                        string VerWOWStr = Convert.ToString(RegWOWKey.GetValue("Version"));
                        if (!VerWOWStr.Equals(VersionStr))
                        {
                            RegWOWKey.SetValue("Version", VersionStr);
                        }
                        if ((RegWOWKey = Registry.LocalMachine.OpenSubKey(REG_WOW64_6432_NEW_WRITE_KEY, true)) != null)
                        {
                            RegWOWKey.SetValue("Version", VersionStr);
                        }
                        string REG_WOW64_6432_WRITE_KEY_NEW_UNISTALL = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{4F9D15B4-0F57-4B84-94AE-C1286C8D4443}";
                        if ((RegWOWKey = Registry.LocalMachine.OpenSubKey(REG_WOW64_6432_WRITE_KEY_NEW_UNISTALL, true)) != null)
                        {
                            RegWOWKey.SetValue("DisplayVersion", VersionStr);
                        }
                    }
                    else
                    {
                        RegWOWKey = Registry.LocalMachine.CreateSubKey(REG_WOW64_WRITE_KEY);
                        string VerWOWStr = Convert.ToString(RegWOWKey.GetValue("Version"));
                        if (!VerWOWStr.Equals(VersionStr))
                        {
                            RegWOWKey.SetValue("Version", VersionStr);
                        }
                        if ((RegWOWKey = Registry.LocalMachine.OpenSubKey(REG_WOW64_NEW_WRITE_KEY, true)) != null)
                        {
                            RegWOWKey.SetValue("Version", VersionStr);
                        }
                        string REG_WOW64_WRITE_KEY_NEW_UNISTALL = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{4F9D15B4-0F57-4B84-94AE-C1286C8D4443}";
                        if ((RegWOWKey = Registry.LocalMachine.OpenSubKey(REG_WOW64_WRITE_KEY_NEW_UNISTALL, true)) != null)
                        {
                            RegWOWKey.SetValue("DisplayVersion", VersionStr);
                        }
                    }
                }
                // The list entries' Path values were normalized by CoverFile. CreateXmlFile
                // converts them back before writing the XML, and then the emptied backup folder is
                // deleted.
                CreateXmlFile(Program.NeedUpdateFileList, AppPath);       //创建版本号文件
                Program.DeleteAllFile(DestinationPath);         //删除备份文件夹
            }
            catch (Exception ex)
            {
                // Rollback: any failure in the steps above lands here, including a cancelled
                // prompt or the wait timeout.
                string text = Program.GetWindowText("StringTable", "CoverFileFail");
                string caption = Program.GetWindowText("StringTable", "Title");
                MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                stateOfDownLoad = StateOfDownLoad.DoApplicationOfRecover;
                CancelDownload.Text = Program.GetWindowText("StringTable", "IDS_CLOSE");
                WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo4");
                // Rescales the bar, because the poller now counts backup files instead of update
                // files. Example: total 10, cover 4 and backup 6 become total 15 and cover 6,
                // which keeps 40%. Integer division truncates, and with a cover count of 0 nothing
                // is changed.
                if (coverCount != 0)
                {
                    TotalFileCount = (backupCount * TotalFileCount) / coverCount;
                    coverCount = backupCount;
                }
                // With overwrite, every remaining backup file is copied over its target and then
                // deleted. CyteTia.exe is restored only if it had been replaced.
                RecoverFile(DestinationPath, AppPath, true);
                Program.DeleteAllFile(DestinationPath);//删除备份文件夹
                WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo5");
            }
            {
                // Runs after both success and rollback. It re-enables the title-bar Close and the
                // button so the user can leave.
                int hMenu;
                hMenu = GetSystemMenu(Handle.ToInt32(), 0);
                EnableMenuItem(hMenu, SC_CLOSE, MF_ENABLED);
                isSysCloseDisabled = 0;
                CancelDownload.Enabled = true;
            }
        }

        public void StartDownloadUpdateFile()
        {
            WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo1");
            PercentOfDownload.Text = "0%";
            //下载过程
            try
            {
                stateOfDownLoad = StateOfDownLoad.ProcessInDownLoad;

                // These calls modify the Program fields themselves, so later readers see the
                // trailing slash. Example: parts "D", "S" and "U" with ExtraInfo "E" give
                // "DS/U/E/".
                if (!Program.UpdateFolder.EndsWith(@"/"))
                {
                    Program.UpdateFolder += @"/";
                }
                if (!Program.ServerUpdateFolder.EndsWith(@"/"))
                {
                    Program.ServerUpdateFolder += @"/";
                }
                string url = Program.DownloadUrl + Program.ServerUpdateFolder + Program.UpdateFolder;
                string ExtraInfo = Program.GetUpdateData("Common", "ExtraInfo", Program.IniFile);
                if (!String.IsNullOrEmpty(ExtraInfo))
                {
                    url += ExtraInfo + "/";
                }
                if (url == null)
                {
                    string text = Program.GetWindowText("StringTable", "LoseUrl");//"无法读取下载地址，下载无法完成！", 
                    string caption = Program.GetWindowText("StringTable", "Title");// "错误提示!";
                    MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }

                //下载文件
                DirectoryInfo dir = new DirectoryInfo(MyUpdateFolder);
                // Download destination; subfolders are created below as needed.
                if (!dir.Exists)
                    System.IO.Directory.CreateDirectory(MyUpdateFolder);
                foreach (var item in Program.NeedUpdateFileList)
                {
                    DownloadFile myFile = (DownloadFile)item;

                    // Entries that cannot be updated are skipped and never get Flag set, so
                    // IsUpdateFile never counts them.
                    if (!myFile.CanUpdate)
                    {
                        base.Show();
                        continue;
                    }

                    string filename = myFile.Name;
                    string source = url;
                    string dest = MyUpdateFolder;

                    // For "InPlace" entries the first character of Path is dropped, and the rest
                    // is appended to both the URL and the destination. Example: "\plugins\x"
                    // becomes "plugins/x/" on the URL side and "plugins\x\" on the local side.
                    // Other methods use the roots of both.
                    if (myFile.Method.Equals("InPlace"))
                    {
                        string path1 = myFile.Path;

                        if (!String.IsNullOrEmpty(path1))
                        {
                            path1 = path1.Remove(0, 1);
                            string tempPath = path1;

                            path1 = path1.Replace("\\", "/");
                            if (!path1.EndsWith("/"))
                            {
                                path1 += "/";
                            }
                            source += path1;

                            tempPath = tempPath.Replace("/", "\\");
                            if (!tempPath.EndsWith(@"\"))
                            {
                                tempPath += @"\";
                            }
                            dest += tempPath;
                            // A Path that resolves outside MyUpdateFolder, for example one
                            // containing "..", throws and ends the download as failed.
                            if (!IsInsideFolder(MyUpdateFolder, dest))
                            {
                                throw (new Exception());
                            }
                            if (!System.IO.Directory.Exists(dest))
                            {
                                System.IO.Directory.CreateDirectory(dest);
                            }
                        }

                    }
                    source += filename;
                    dest += filename;
                    if (!IsInsideFolder(MyUpdateFolder, dest))
                    {
                        throw (new Exception());
                    }

                    MyClient = new WebClient();
                    if (bAlive == false)
                    {
                        throw (new Exception());
                    }
                    // An existing copy is removed first, so the byte count and the size check only
                    // see the new download.
                    if (System.IO.File.Exists(dest))
                        File.Delete(dest);
                    // Set before downloading so the poller counts this file's bytes as they
                    // arrive. It stays set even if this download then fails.
                    myFile.Flag = true;
                    MyClient.DownloadFile(source, dest);

                    FileInfo fileDest = new FileInfo(dest);
                    // The size on disk must equal the expected Size exactly. A mismatch, or a
                    // poller that has stopped, fails the whole download.
                    if (myFile.Size != fileDest.Length || bAlive == false)
                    {
                        throw (new Exception());
                    }
                    base.Show();
                }
                do
                {
                    Thread.Sleep(100);
                } while (UpdateProgressBar.Value != 1000 && !PercentOfDownload.Text.Equals("100%") && bAlive);

                WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo2");
                // On success the same button is relabeled, and its next click takes the
                // Success_DownLoad branch that starts the update.
                stateOfDownLoad = StateOfDownLoad.Success_DownLoad;
                CancelDownload.Text = Program.GetWindowText("StringTable", "DoUpdate");
                DoUpdate.Enabled = true;
                CancelUpdate.Enabled = true;
            }
            catch (System.Exception ex)
            {
                // The state stays ProcessInDownLoad, so the relabeled button still takes the
                // cancel-confirmation path.
                WorkInfo.Text = Program.GetWindowText("StringTable", "DownloadFileFail");
                CancelDownload.Text = Program.GetWindowText("StringTable", "IDS_CLOSE");
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // GetFullPath resolves ".." segments. The trailing separator keeps a sibling such as
            // "UpdateX" from matching a base of "Update". The comparison ignores case.
            string basePath = System.IO.Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void button1_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Load fills these fields for the download phase, and DoUpdate_Click replaces them for the
        /// cover phase. The cancel handlers act on whichever pair is current.
        /// </summary>
        ThreadStart UpdateTS;
        ThreadStart UpdateUI;
        Thread oThread;
        Thread pBarThread;
        private void Download_Load(object sender, EventArgs e)
        {
            // Both download threads start at once, and the poller reads the update folder while
            // files arrive.
            CancelDownload.Visible = true;
            UpdateTS = new ThreadStart(StartDownloadUpdateFile);//委托
            UpdateUI = new ThreadStart(UpdateProgressBarUI);//委托
            oThread = new Thread(UpdateTS);//新线程
            pBarThread = new Thread(UpdateUI);//新线程

            this.Visible = true;
            TopMost = true;
            Activate();
            this.Show();
            oThread.Start();
            //必须加上，界面得不到显示
            pBarThread.Start();
            this.Show();
        }

        private string GetTargetPath(string RelativePath)
        {
            string FolderPath = "";
            // Maps a list entry's RelativePath token to a folder. Any other token returns "", and
            // CoverFile then leaves that file uncounted.
            if (RelativePath.CompareTo("AppPath") == 0)
            {
                //获取程序所在文件夹
                FolderPath = AppPath;
            }
            if (RelativePath.CompareTo("CommonApplicationData") == 0)
            {
                FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            return FolderPath;
        }

        /// <summary>
        /// bCancel is set when the user declines to cancel, and FormClosing uses it to keep the
        /// window open. When IsExecute is true, FormClosing exits the process immediately.
        /// </summary>
        private bool bCancel = false;
        private bool IsExecute = false;
        //更新文件到指定的文件夹中覆盖已经存在的文件
        private void CoverFile(string SourcePath, ArrayList FileList)
        {

            // Processes subfolders first, then the files at this level. Every file at a level must
            // be covered, or that call throws and the exception unwinds to the rollback in
            // StartCoverUpdateFile.
            DirectoryInfo sourceDir = new DirectoryInfo(SourcePath);
            int countOfExcute = 0;
            int count = 0;
            if (sourceDir.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo subdir in sourceDir.GetDirectories())
                {
                    if (!SourcePath.EndsWith(@"\"))
                    {
                        SourcePath += @"\";
                    }
                    string sourceName = SourcePath + subdir.Name;
                    CoverFile(sourceName, FileList);
                }
            }
            foreach (FileInfo file in sourceDir.GetFiles())
            {
                countOfExcute++;
                string sName = file.Name;
                if (sName.Equals("CyteTia.exe"))
                {
                    // Matched by name in any update subfolder but always written to the startup
                    // folder. The current file is renamed to CyteTia_N.exe (replacing any earlier
                    // one), the new copy takes its place, and the source is removed.
                    string renamedFile = AppPath + "\\CyteTia_N.exe";
                    string currentFile = AppPath + "\\CyteTia.exe";
                    if (File.Exists(renamedFile))
                    {
                        File.Delete(renamedFile);
                    }
                    File.Move(currentFile, renamedFile);
                    File.Copy(SourcePath + "CyteTia.exe", currentFile);
                    File.Delete(SourcePath + "CyteTia.exe");
                    bCoverOneself = true;
                    count++;
                }
                else
                {
                    foreach (var item in FileList)
                    {
                        DownloadFile myFile = (DownloadFile)item;
                        if (sName.Equals(myFile.Name))
                        {
                            if (!SourcePath.EndsWith(@"\"))
                            {
                                SourcePath += @"\";
                            }
                            string sourceFileName = SourcePath + sName;
                            // Normalizes the shared list entry's Path in place. Example:
                            // "/plugins" becomes "\plugins\". CreateXmlFile turns it back into
                            // forward slashes later.
                            myFile.Path = myFile.Path.Replace(@"/", @"\");
                            if (!myFile.Path.StartsWith(@"\"))
                            {
                                myFile.Path = @"\" + myFile.Path;
                            }
                            if (!myFile.Path.EndsWith(@"\"))
                            {
                                myFile.Path += @"\";
                            }

                            string targetPath = GetTargetPath(myFile.RelativePath);
                            if (targetPath.EndsWith(@"\"))
                            {
                                targetPath = targetPath.TrimEnd('\\');
                            }
                            // An unknown RelativePath stops the search for this file, which leaves
                            // it uncounted and makes the level check below throw.
                            if (string.IsNullOrEmpty(targetPath))
                                break;

                            string updatepath = Program.LocalAppData + Program.UpdatePath;
                            if (updatepath.EndsWith(@"\"))
                            {
                                updatepath = updatepath.TrimEnd('\\');
                            }
                            updatepath += myFile.Path;
                            // Only the entry whose folder, relative to the update folder, matches
                            // the folder being scanned is used. This tells apart same-named files
                            // in different folders.
                            if (SourcePath.Equals(updatepath))
                            {
                                //客户端程序所在文件夹和新插件更新文件所在文件夹路径相同并且该文件名在需要更新的文件列表中
                                //空间文件夹路径
                                string DestFilePath = targetPath + myFile.Path;
                                if (!System.IO.Directory.Exists(DestFilePath))
                                {
                                    System.IO.Directory.CreateDirectory(DestFilePath);
                                }
                                //空间文件名
                                string DestFileName = DestFilePath + sName;
                                //备份文件路经以及文件名
                                string DestBackupPath = Program.LocalAppData + Program.BackupPath + myFile.Path;
                                if (!System.IO.Directory.Exists(DestBackupPath))
                                {
                                    System.IO.Directory.CreateDirectory(DestBackupPath);
                                }
                                DestBackupPath += sName;
                                // Backs up only the first original and only when a target exists.
                                // A new file has nothing to roll back to.
                                if (!File.Exists(DestBackupPath) && File.Exists(DestFileName))
                                {
                                    File.Copy(DestFileName, DestBackupPath, true);
                                    backupCount++;
                                }
                                File.Copy(sourceFileName, DestFileName, true);
                                // Deleting the source is what advances the cover-phase progress
                                // poller.
                                File.Delete(sourceFileName);
                                count++;
                                break;
                            }
                        }
                    }
                }
            }
            //判断是否全部文件拷贝完成
            if (countOfExcute != count)
            {
                throw (new Exception());
            }
        }

        private void Download_Shown(object sender, EventArgs e)
        {
        }

        //生成一个可更新版本的文件
        public void CreateXmlFile(ArrayList FileList, string FilePath)
        {
            // Builds an XML declaration and a FileList root element carrying a ProductName
            // attribute. An Update child holds one file element per list entry, with Name, Version
            // and Path, including entries that were not downloaded.
            XmlDocument myDoc = new XmlDocument();
            try
            {

                //创建xml声明部分，即<?xml version="1.0" encoding="UTF-8"?>
                XmlNode node = myDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                myDoc.AppendChild(node);
                XmlNode root = myDoc.CreateElement("FileList");
                XmlElement updateNode = myDoc.CreateElement("Update");
                root.AppendChild(updateNode);
                XmlElement rootElement = (XmlElement)root;
                rootElement.SetAttribute("ProductName", "Presto! BizCard");
                myDoc.AppendChild(root);
                root = updateNode;
                foreach (var item in FileList)
                {
                    DownloadFile myFile = (DownloadFile)item;
                    XmlElement fileNode = myDoc.CreateElement("file");
                    fileNode.SetAttribute("Name", myFile.Name);
                    fileNode.SetAttribute("Version", myFile.Version);
                    // Writes the slash form back into the entry. Example: "\plugins\" is stored as
                    // "/plugins".
                    myFile.Path = myFile.Path.Replace(@"\", "/");
                    myFile.Path = myFile.Path.TrimEnd('/');
                    fileNode.SetAttribute("Path", myFile.Path);
                    root.AppendChild(fileNode);
                }
                // Any existing file is deleted first, then the document is saved under
                // Program.FileVersionXMLName in FilePath.
                FilePath = FilePath + "\\" + Program.FileVersionXMLName;
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                myDoc.Save(FilePath);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void WorkInfo_Click(object sender, EventArgs e)
        {

        }

        private void CancelUpdate_Click(object sender, EventArgs e)
        {
            // Ends the message loop without the confirmation or thread handling used by the other
            // exits.
            Application.Exit();
        }

        private void DoUpdate_Click(object sender, EventArgs e)
        {
            // Resets the bar and label for the cover phase. Only the worker starts here, because
            // StartCoverUpdateFile starts the poller after the backup.
            WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo3");
            PercentOfDownload.Text = "0%";
            UpdateProgressBar.Value = 0;
            //update发生过程中
            DoUpdate.Enabled = false;
            CancelUpdate.Enabled = false;
            UpdateTS = new ThreadStart(StartCoverUpdateFile);//委托
            UpdateUI = new ThreadStart(UpdateProgressBarUIEx);//委托
            oThread = new Thread(UpdateTS);//新线程
            pBarThread = new Thread(UpdateUI);//新线程
            oThread.Start();
        }

        private void Download_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Set when a cancel handler confirmed the exit, so closing goes straight to exiting
            // the process.
            if (IsExecute == true)
            {
                base.Dispose();
                Environment.Exit(0);
                return;
            }
            String text, caption;
            caption = Program.GetWindowText("StringTable", "Cancel");
            switch (stateOfDownLoad)
            {
                case StateOfDownLoad.InitOfState:
                    break;
                case StateOfDownLoad.ProcessInDownLoad:
                    // May exit the process. If it returns because the user declined, bCancel keeps
                    // the window open.
                    CancelDownload_Click(sender, e);
                    IsExecute = false;
                    if (bCancel)
                    {
                        e.Cancel = true;
                    }
                    break;
                case StateOfDownLoad.Success_DownLoad:
                    // After a finished download, closing exits without asking.
                    if (oThread != null)
                    {
                        if (oThread.IsAlive == true)
                            oThread.Abort();
                    }
                    if (pBarThread != null && pBarThread.IsAlive == true)
                        pBarThread.Abort();
                    base.Dispose();
                    Environment.Exit(0);
                    break;
                case StateOfDownLoad.DoApplicationOfUpdate:
                    // The restart happens before the confirmation, so it runs whichever answer the
                    // user gives.
                    if (!string.IsNullOrEmpty(RestartAppPath))
                    {
                        if (File.Exists(RestartAppPath))
                        {
                            AutoElevator(RestartAppPath);
                        }
                    }
                    text = Program.GetWindowText("StringTable", "IfCancelUpdate");
                    try
                    {
                        IsCancelUpdate(text, caption);
                    }
                    catch (Exception ex)
                    {
                        Environment.Exit(0);
                    }
                    IsExecute = false;
                    if (bCancel)
                    {
                        e.Cancel = true;
                    }
                    break;
                case StateOfDownLoad.DoApplicationOfRecover:
                    // The recover phase behaves like the update phase but uses its own
                    // confirmation text.
                    if (!string.IsNullOrEmpty(RestartAppPath))
                    {
                        if (File.Exists(RestartAppPath))
                        {
                            AutoElevator(RestartAppPath);
                        }
                    }
                    text = Program.GetWindowText("StringTable", "IfCancelRecover");
                    try
                    {
                        IsCancelUpdate(text, caption);
                    }
                    catch (Exception ex)
                    {
                        Environment.Exit(0);
                    }

                    IsExecute = false;
                    if (bCancel)
                    {
                        e.Cancel = true;
                    }
                    break;
                // Other states close normally.
                default:
                    e.Cancel = false;
                    break;
            }
        }

        /// <summary>
        /// Mirrors the backup tree onto the target recursively. Without overwrite, only missing
        /// targets are filled, and backup files whose target exists stay until the folder is
        /// deleted. Each file that is handled is removed from the backup.
        /// </summary>
        private void RecoverFile(string SourcePath, string TargetPath, bool bOverWrite)
        {
            DirectoryInfo sourceDir = new DirectoryInfo(SourcePath);

            //为路径加上目录分隔符\
            if (!SourcePath.EndsWith(@"\"))
            {
                SourcePath += @"\";
            }
            //为路径加上目录分隔符\
            if (!TargetPath.EndsWith(@"\"))
            {
                TargetPath += @"\";
            }
            if (sourceDir.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo subdir in sourceDir.GetDirectories())
                {
                    string sourceName = SourcePath + subdir.Name;
                    string targetName = TargetPath + subdir.Name;
                    RecoverFile(sourceName, targetName, bOverWrite);
                }
            }

            foreach (FileInfo file in sourceDir.GetFiles())
            {
                string fileSourceName = SourcePath + file.Name;
                string fileTargetName = TargetPath + file.Name;
                if (bOverWrite == true || !File.Exists(fileTargetName))
                {
                    // An unreplaced CyteTia.exe was never deleted by BackupFile, so its backup
                    // copy is discarded instead of copied.
                    if (file.Name.Equals("CyteTia.exe") && bCoverOneself == false)
                    {
                        File.Delete(fileSourceName);
                    }
                    else
                    {
                        File.Copy(fileSourceName, fileTargetName, true);
                        File.Delete(fileSourceName);
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Reapplies the Close item state from isSysCloseDisabled on every paint.
            base.OnPaint(e);
            int hMenu;
            hMenu = GetSystemMenu(Handle.ToInt32(), 0);
            if (isSysCloseDisabled == 1)
                EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
            else
                EnableMenuItem(hMenu, SC_CLOSE, MF_ENABLED);
        }

        /// <summary>
        /// Recursive file count. With isOnlyUpdateFile true, only IsUpdateFile names count.
        /// Example: a tree holding 2 flagged and 3 other files gives 2, or 5 with the flag false.
        /// </summary>
        private int GetFolderFileCount(string SourcePath, bool isOnlyUpdateFile)
        {
            DirectoryInfo sourceDir = new DirectoryInfo(SourcePath);
            int count = 0;
            if (sourceDir.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo subdir in sourceDir.GetDirectories())
                {
                    if (!SourcePath.EndsWith(@"\"))
                    {
                        SourcePath += @"\";
                    }
                    string sourceName = SourcePath + subdir.Name;
                    count += GetFolderFileCount(sourceName, isOnlyUpdateFile);
                }
            }
            if (isOnlyUpdateFile)
            {
                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    string sName = file.Name;
                    if (IsUpdateFile(sName))
                        count++;                    
                }
            }
            else
                count += sourceDir.GetFiles().Length;

            return count;
        }

        //备份路径下面的所有文件
        private void BackupFile(string SourcePath, string BackupPath, string FileType)
        {
            // Mirrors the folder tree, creating a backup folder only when it receives a matching
            // file.
            DirectoryInfo sourceDir = new DirectoryInfo(SourcePath);

            //为路径加上目录分隔符\
            if (!SourcePath.EndsWith(@"\"))
            {
                SourcePath += @"\";
            }
            //为路径加上目录分隔符\
            if (!BackupPath.EndsWith(@"\"))
            {
                BackupPath += @"\";
            }
            if (sourceDir.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo subdir in sourceDir.GetDirectories())
                {
                    string sourceName = SourcePath + subdir.Name;
                    string backupName = BackupPath + subdir.Name;
                    BackupFile(sourceName, backupName, FileType);
                }
            }

            foreach (FileInfo file in sourceDir.GetFiles())
            {
                string fileExe = file.Name;
                // The suffix match is case-sensitive, so "X.EXE" is not backed up.
                if (fileExe.EndsWith(FileType))
                {
                    string sourceFileName = file.FullName;
                    if (!System.IO.Directory.Exists(BackupPath))
                    {
                        System.IO.Directory.CreateDirectory(BackupPath);
                    }
                    string backupFileName = BackupPath + fileExe;
                    // Copies without overwrite, so an existing backup file throws. The exception
                    // passes through StartCoverUpdateFile's inner rethrow into the rollback.
                    File.Copy(sourceFileName, backupFileName);
                    if (!fileExe.Equals("CyteTia.exe"))
                        File.Delete(sourceFileName);
                    backupCount++;
                }
            }
        }

        private bool AutoElevator(string RestartAppPath)
        {
            // Returns true only when the DLL path launched the program. Process.Start is the
            // fallback when the DLL is missing or its call returns false.
            bool bRet = false;
            string dllPath = System.Windows.Forms.Application.StartupPath + "\\AutoElevator.dll";
            if (File.Exists(dllPath))
            {
                bRet = RunAsStdUser(0, RestartAppPath, null, null);
            }
            if (!bRet)
            {
                Process.Start(RestartAppPath);
            }
            return bRet;
        }
    }
}
