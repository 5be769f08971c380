/*
 * Runs a two-phase self-update in a small always-on-top form. On load it downloads each updatable
 * entry of Program.NeedUpdateFileList into a local update folder. After the user confirms, it
 * backs up installed .exe files, copies the downloaded files over their install locations, writes
 * the new version to the registry and to an XML file list, and deletes the backups. Each phase
 * runs a worker thread (oThread) beside a second thread (pBarThread) that polls the file system to
 * move the progress bar; they share only fields such as stateOfDownLoad, bAlive, coverCount,
 * backupCount and the bar's value. The state goes InitOfState, ProcessInDownLoad,
 * Success_DownLoad, DoApplicationOfUpdate, or DoApplicationOfRecover when copying fails, and the
 * cancel button and closing handler branch on it.
 */
using System; 
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;


namespace CyteTia
{
	/// <summary>
	/// Form that owns both worker threads of the current phase; the thread fields are replaced, not
	/// reused, when the apply phase starts.
	/// </summary>
	public class Download : System.Windows.Forms.Form
	{
        /// <summary>
        /// Handles are passed as int; the returned menu handle is only ever handed to
        /// EnableMenuItem to grey or restore the title-bar close command.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern int GetSystemMenu(int hwnd, int bRevert);
        [DllImport("USER32.DLL")]
        public static extern int EnableMenuItem(int hMenu, int uIDEnableItem, int uEnable);
        /// <summary>
        /// MF_ENABLED and MF_GRAYED are the flag values given to EnableMenuItem, and SC_CLOSE is
        /// the close command they are applied to.
        /// </summary>
        const int MF_ENABLED = 0;
        const int MF_GRAYED = 1;
        const int SC_CLOSE = 0xF060;
		/// <summary>
		/// Required designer  variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        private System.Windows.Forms.ProgressBar UpdateProgressBar;
        private System.Windows.Forms.Button CancelDownload;
        private System.Windows.Forms.Button DoUpdate;
        private System.Windows.Forms.Label WorkInfo;
        private System.Windows.Forms.Button CancelUpdate;
        private System.Windows.Forms.Label PercentOfDownload;
        /// <summary>
        /// 1 means the close command should stay greyed; OnPaint reapplies this on every paint, so
        /// the setting survives the system redrawing the menu.
        /// </summary>
        private int isSysCloseDisabled;
		private string AppPath = System.Windows.Forms.Application.StartupPath;

        /////////////////////////////////////////////////
        ////mySelf defined variable
        private string MyUpdateFolder = Program.LocalAppData + Program.UpdatePath;
        /// <summary>
        /// Both delegates and both threads are overwritten by DoUpdate_Click, so after that point
        /// they refer only to the apply phase.
        /// </summary>
        private ThreadStart UpdateTS;
        private ThreadStart UpdateUI;
        private Thread oThread;
        private Thread pBarThread;
        /// <summary>
        /// A new client is created for every file in the download loop.
        /// </summary>
        private WebClient MyClient;
        /// <summary>
        /// Cleared only when a progress thread catches an exception; the download loop then throws
        /// before or after the next file, and its final wait loop stops waiting.
        /// </summary>
        private bool bAlive = true;
        StateOfDownLoad stateOfDownLoad;
        /// <summary>
        /// Executable of the first non-empty short name read from the ini; it is started again when
        /// the form closes during or after the apply phase.
        /// </summary>
        private string RestartAppPath = "";

        /// <summary>
        /// Set true once the user has confirmed cancelling; FormClosing then disposes and exits
        /// without asking again.
        /// </summary>
        private bool IsExecute = false;
        /// <summary>
        /// Set true when the user declines the cancel dialog, so FormClosing sets e.Cancel and the
        /// form stays open.
        /// </summary>
        private bool bCancel = false;

        ////define value to check the progress of download and copy
        private static long fileLength;
        /// <summary>
        /// Denominator of the apply-phase bar; it starts at Program.UpdateFileCount and is rescaled
        /// if recovery begins.
        /// </summary>
        private static int TotalFileCount;
        /// <summary>
        /// Files counted as copied so far in the apply phase, or backup files found during
        /// recovery.
        /// </summary>
        private static int coverCount;
        /// <summary>
        /// Incremented by both BackupFile and CoverFile for each backup written; it is not reset
        /// anywhere in this class.
        /// </summary>
        private static int backupCount;
        /// <summary>
        /// Becomes true once CyteTia.exe itself has been swapped; RecoverFile then copies its
        /// backup back instead of discarding it.
        /// </summary>
        private bool bCoverOneself = false;
		public Download()
		{
		
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// All visible text comes from the StringTable section through Program.GetWindowText.
			this.Text = Program.GetWindowText("StringTable", "Title");
			CancelDownload.Text = Program.GetWindowText("StringTable", "Cancel");
			DoUpdate.Text = Program.GetWindowText("StringTable", "DoUpdate");
			CancelUpdate.Text = Program.GetWindowText("StringTable", "CancelUpdate");
            this.TopMost = true;   /////on the top layer

			CancelDownload.Visible = false;
			UpdateProgressBar.Minimum = 0;
			// A range of 0 to 1000 gives the bar tenth-of-a-percent steps while the label shows
			// whole percents.
			UpdateProgressBar.Maximum = 1000;

			DoUpdate.Visible = false;
			CancelUpdate.Visible = false;
			WorkInfo.Visible = true;
    		// These two stay disabled until the download finishes; the download continues through
    		// CancelDownload, which is relabelled.
    		DoUpdate.Enabled = false;
    		CancelUpdate.Enabled = false;
            // Initial state: closing the form now does nothing special and the cancel button asks
            // before exiting.
            stateOfDownLoad = StateOfDownLoad.InitOfState;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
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
			this.UpdateProgressBar.Size = new System.Drawing.Size(285, 23);
			this.UpdateProgressBar.TabIndex = 0;
			// 
			// CancelDownload
			// 
			this.CancelDownload.Location = new System.Drawing.Point(228, 94);
			this.CancelDownload.Name = "CancelDownload";
			this.CancelDownload.Size = new System.Drawing.Size(100, 23);
			this.CancelDownload.TabIndex = 1;
			this.CancelDownload.UseVisualStyleBackColor = true;
			this.CancelDownload.Click += new System.EventHandler(this.CancelDownload_Click);
			// 
			// DoUpdate
			// 
			this.DoUpdate.Location = new System.Drawing.Point(118, 94);
			this.DoUpdate.Name = "DoUpdate";
			this.DoUpdate.Size = new System.Drawing.Size(100, 23);
			this.DoUpdate.TabIndex = 2;
			this.DoUpdate.Click += new System.EventHandler(this.DoUpdate_Click);
			// 
			// WorkInfo
			// 
			this.WorkInfo.Location = new System.Drawing.Point(26, 47);
			this.WorkInfo.Name = "WorkInfo";
			this.WorkInfo.Size = new System.Drawing.Size(273, 37);
			this.WorkInfo.TabIndex = 1;
			this.WorkInfo.Click += new System.EventHandler(this.WorkInfo_Click);
			// 
			// CancelUpdate
			// 
			this.CancelUpdate.Location = new System.Drawing.Point(228, 65);
			this.CancelUpdate.Name = "CancelUpdate";
			this.CancelUpdate.Size = new System.Drawing.Size(100, 23);
			this.CancelUpdate.TabIndex = 0;
			this.CancelUpdate.Click += new System.EventHandler(this.CancelUpdate_Click);
			// 
			// PercentOfDownload
			// 
			this.PercentOfDownload.AutoSize = true;
			this.PercentOfDownload.Location = new System.Drawing.Point(300, 18);
			this.PercentOfDownload.Name = "PercentOfDownload";
			this.PercentOfDownload.Size = new System.Drawing.Size(0, 12);
			this.PercentOfDownload.TabIndex = 3;
			// 
			// Download
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(339, 122);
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
		#endregion

        /////////judge and check  according to FileName ///////////
        static private Boolean IsUpdateFile(string sFile)
        {
            // Returns true only for a list entry with CanUpdate and Flag both set whose Name
            // equals sFile exactly; Flag is set just before each download, so files not yet
            // requested are not counted. Only the bare name is compared, so same-named files in
            // different folders all match.
            Boolean bUpdateFile = false;
            foreach (Object item in Program.NeedUpdateFileList)
            {
                DownloadFile myFile = (DownloadFile)item;
                if (myFile.CanUpdate && myFile.Name.Equals(sFile))
                {
                    if (myFile.Flag)
                    {
                        bUpdateFile = true;
                        break;
                    }
                }
            }
            return bUpdateFile;
        }
        /////////Get total of need updating or selective file size according to FilePath////////
        static private long FileSize(string filePath)
        {
            long fileSize = 0;
            // Any path that is not an existing file is treated as a directory and summed
            // recursively; a path that is neither makes GetFileSystemEntries throw, which the
            // polling loops catch.
            if (!File.Exists(filePath))  ////Judge whether this PATH is directory//////
            {
                String[] fileList = Directory.GetFileSystemEntries(filePath);  //this will get all file and directory under the souceUrl directory
                foreach (String file in fileList)
                {
                    fileSize += FileSize(file);         //repeated use this function to get all or selective file size
                }

               
            }
            else
            {
                // With no backslash LastIndexOf gives -1 and the whole string is used as the name.
                int pos = filePath.LastIndexOf('\\');
                string fileName = filePath.Substring(pos + 1);
                if (IsUpdateFile(fileName))
                {
                    FileInfo fileInfo = new FileInfo(filePath);  //this is using System.IO, as a normal file 
                    Trace.WriteLine(filePath + "\n");
                    // Only files passing IsUpdateFile add their length; anything else counts as 0
                    // bytes.
                    return fileInfo.Length;
                }
                else
                {
                    return 0;
                }

            }   
            return fileSize;
        }

        ////////////updata progress bar display thread//////
        private void UpdateProgressBarUI()
        {
            // Polls the update folder back to back with no pause, recomputing the total size each
            // pass until it reaches Program.TotalLength; any exception ends the loop and clears
            // bAlive.
            try
            {
                fileLength = 0;
                do
                {
                    fileLength = 0;
                    String[] fileList = Directory.GetFileSystemEntries(MyUpdateFolder);

                    foreach (String file in fileList)
                    {
                        fileLength += FileSize(file);
                        
                    }

                    if (fileLength < Program.TotalLength)
                    {
                        // The long product avoids overflowing int before dividing: with
                        // TotalLength 2,000,000 and 500,000 bytes present the bar gets 250 and the
                        // label 25%. A TotalLength of 0 throws here and lands in the catch.
                        UpdateProgressBar.Value = (int)(fileLength * 1000 / Program.TotalLength);
                    }
                    else
                    {
                        // Clamped because the folder may briefly exceed the expected total, and a
                        // value above Maximum 1000 is rejected by the progress bar.
                        fileLength = Program.TotalLength;
                        UpdateProgressBar.Value = 1000;
                    }
                    int percent = (int)((fileLength * 100) / Program.TotalLength);
                    PercentOfDownload.Text = percent.ToString() + "%";
                    
                } while (fileLength < Program.TotalLength);

            }
            catch (Exception)
            {
                bAlive = false;
            }

           
        }

        ////////////updata progress bar display thread//////
        private void UpdateProgressBarUIEx()
        {
            // Apply-phase counterpart: counts files rather than bytes, and stops only when the bar
            // reaches 1000 or an exception occurs.
            try
            {
                string backupPath = Program.LocalAppData + Program.BackupPath;
                coverCount = 0;
                TotalFileCount = Program.UpdateFileCount;
                do
                {
                    //get file count which has backup one time
                    if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfRecover)
                    {
                       
                        // During recovery it counts backup files that pass IsUpdateFile; as
                        // RecoverFile moves them out the count falls, and the bar falls with it.
                        coverCount = GetFolderFileCount(backupPath, true);
                       
                    }
                    //process of cover files 
                    if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfUpdate)
                    {
                       // CoverFile deletes each source after copying, so fewer files left means
                       // more done: UpdateFileCount 10 with 4 left gives coverCount 6, bar 600,
                       // label 60%. Until the worker sets a state, neither branch runs and
                       // coverCount keeps its last value.
                       int currentCount = GetFolderFileCount(MyUpdateFolder, false);
                        coverCount = Program.UpdateFileCount - currentCount;
                     
                    }
                  
                    if (coverCount < TotalFileCount)
                    {
                        // A TotalFileCount of 0 throws here and clears bAlive through the catch.
                        UpdateProgressBar.Value = coverCount * 1000 / TotalFileCount;
                    }
                    else
                    {
                        coverCount = TotalFileCount;
                        UpdateProgressBar.Value = 1000;
                    }
                    int percent = (coverCount * 100) / TotalFileCount;
                    PercentOfDownload.Text = percent.ToString() + "%";
                } while (UpdateProgressBar.Value != 1000);

            }
            catch (Exception)
            {
                bAlive = false;
            }
        }
        public void StartCoverUpdateFile()
        {
            // Set first so the polling thread and the closing handler see the apply phase at once.
            stateOfDownLoad = StateOfDownLoad.DoApplicationOfUpdate;
            
            string unpackPath = Program.LocalAppData + Program.UpdatePath;
            string backupPath = Program.LocalAppData + Program.BackupPath;
            try
            {
                // AppNumber from the Common section sets how many AppName keys are read; a missing
                // or non-numeric value makes Parse throw into the recovery catch.
                string number = Program.GetUpdateData("Common", "AppNumber", Program.IniFile);
                int Number = Int32.Parse(number);
                System.Diagnostics.Process[][] process = new System.Diagnostics.Process[Number][];
                bool isFirstApp = true;
				List<string> appShortNameList = new List<string>();
                for (int i = 0; i < Number; i++)
                {
                    string aAppName = "AppName" + i.ToString();
                    string appName = Program.GetUpdateData("AppShortName", aAppName, Program.IniFile);
                    if (!string.IsNullOrEmpty(appName))
                    {
						appShortNameList.Add(appName);
                        // For each listed name with a running process, Program.SendMSG is called
                        // with CyteTia_CoverNewFileNow and the index i.
                        process[i] = System.Diagnostics.Process.GetProcessesByName(appName);

                        if (process[i].Length > 0)
                        {
                            Program.SendMSG(Program.CyteTia_CoverNewFileNow, 1, 0, "", i);
                        }
                        if (isFirstApp)
                        {
                            isFirstApp = false;
                            // Only the first non-empty name becomes the restart target, built
                            // under the startup folder.
                            RestartAppPath = System.Windows.Forms.Application.StartupPath + "\\" + appName + ".exe";
                        }
                    }
                }

                ////Judge whether the process is close///
                /////if we wait for 10s and the process is still working,we will stop our update processs/////
                int count = 0;
                bool isComplete = false;
                // Each pass sleeps one second and then checks every listed name. On the eleventh
                // pass, after about ten seconds, it shows a message and throws into the recovery
                // catch. With no names, the first check passes after one sleep.
                while (isComplete == false)
                {
                    count++;
                    if (count > 10)
                    {
                        string closeAp = Program.GetWindowText("StringTable", "CloseRunningAp");
                        string caption = Program.GetWindowText("StringTable", "Title");
                        MessageBox.Show(closeAp, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                        throw (new Exception());
                        
                }
                    Thread.Sleep(1000);

                    isComplete = true;
					foreach (string appName in appShortNameList) {
						System.Diagnostics.Process[] runningProcess = System.Diagnostics.Process.GetProcessesByName(appName);
                        if (runningProcess.Length > 0)
                        {
                            isComplete = false;
                            break;
                        }
                    }
                }

                ////start to cover file////
                
                try
                {
                    if (!backupPath.EndsWith("\\"))
                    {
                        backupPath += "\\";
                    }
                    // The assignment inside the argument permanently adds a backslash to AppPath,
                    // which later joins such as AppPath + "LUTRAY.ini" depend on. Backup runs
                    // before CoverFile so every installed .exe is saved before any overwrite.
                    BackupFile(AppPath = AppPath + "\\", backupPath, ".exe");
                    // Throws if any downloaded file in a folder finds no matching list entry,
                    // sending control to the recovery path.
                    CoverFile(unpackPath, Program.NeedUpdateFileList);

                }
                catch (Exception ex)
                {
                    throw ex;
                }



                try
                {
                    // Without overwrite, only backups whose target no longer exists are copied
                    // back: .exe files that BackupFile removed and the update did not replace. The
                    // rest stay in the backup folder until DeleteAllFile.
                    RecoverFile(backupPath, AppPath, false);
                }
                catch (Exception ex)
                {
                    throw ex;
                }



                ////Make sure process had done!///////
                int k = 0;
                // Gives the polling thread up to about three seconds (30 times 100 ms); the loop
                // ends as soon as either the bar reads 1000 or the label reads 100%.
                do
                {
                    k++;
                    Thread.Sleep(100);
                } while (UpdateProgressBar.Value != 1000 && !PercentOfDownload.Text.Equals("100%") && k < 30);

                string Success = Program.GetWindowText("StringTable", "UpdateSuccess");
                WorkInfo.Text = Success;

                ///we'll modify Version in registry
                string sLutrayIniPath = AppPath + "LUTRAY.ini";
                // The product name from LUTRAY.ini picks the vendor registry subkey, and the
                // version comes from CustomVersion in the ProductInfo section of the other ini in
                // the install folder.
                string sProductName = Program.GetUpdateData("RenvoRia", "ProductName", sLutrayIniPath);

                
                string iniFile = AppPath + "BizCard.ini";
                string version = Program.GetUpdateData("ProductInfo", "CustomVersion", iniFile);
                string subKey = @"SOFTWARE\RenvoRia\" + sProductName;
                string subKey64 = @"SOFTWARE\Wow6432Node\RenvoRia\" + sProductName;
                string subKey_BizCard = @"SOFTWARE\RenvoRia\Presto! BizCard 6";
                string subKey64_BizCard = @"SOFTWARE\Wow6432Node\RenvoRia\Presto! BizCard 6";

                Microsoft.Win32.RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey rKey;         
                // If the Wow6432Node key exists, only the redirected keys are updated: Version on
                // both product keys and DisplayVersion on the uninstall entry, each only when
                // present. Any registry exception also lands in the recovery catch.
                if ((rKey = HKLM.OpenSubKey(subKey64, true)) != null)
                {
                    // Convert.ToString of a missing value gives an empty string, so a missing
                    // Version counts as different and is written.
                    String s_version = Convert.ToString(rKey.GetValue("Version"));
                    if (!s_version.Equals(version))
                    {
                        rKey.SetValue("Version", version);
                    }
                    if ((rKey = HKLM.OpenSubKey(subKey64_BizCard, true)) != null)
                    {
                        rKey.SetValue("Version", version);
                    }
                    string subKeyPublish64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{4F9D15B4-0F57-4B84-94AE-C1286C8D4443}";
                    if ((rKey = HKLM.OpenSubKey(subKeyPublish64, true)) != null)
                    {
                        rKey.SetValue("DisplayVersion", version);
                    }
                }
                else
                {
                    // CreateSubKey opens the key writable, creating it if needed, so this branch
                    // always has a key to write.
                    rKey = HKLM.CreateSubKey(subKey);
                    String s_Version = Convert.ToString(rKey.GetValue("Version"));
                    if (!s_Version.Equals(version))
                    {
                        rKey.SetValue("Version", version);
                    }
                     if ((rKey = HKLM.OpenSubKey(subKey_BizCard, true)) != null)
                    {
                        rKey.SetValue("Version", version);
                    }
                    string subKeyPublish = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4F9D15B4-0F57-4B84-94AE-C1286C8D4443}";
                    if ((rKey = HKLM.OpenSubKey(subKeyPublish, true)) != null)
                    {
                        rKey.SetValue("DisplayVersion", version);
                    }


                }
                /// create xml file
                CreateXmlFile(Program.NeedUpdateFileList, AppPath);
                /// delete backup files
                Program.DeleteAllFile(backupPath);
              
                /////sleep for a while,wait to close
                Thread.Sleep(300);

            }
            catch (Exception)
            {
                // Reached on any failure in the phase: the process wait timeout, a parse error, a
                // copy mismatch or a registry error.
                string CoverFileFail = Program.GetWindowText("StringTable", "CoverFileFail");
                string caption = Program.GetWindowText("StringTable", "Title");
                MessageBox.Show(CoverFileFail, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                // Switches the polling thread to counting backups and makes closing ask about
                // recovery instead.
                stateOfDownLoad = StateOfDownLoad.DoApplicationOfRecover;
                CancelDownload.Text = Program.GetWindowText("StringTable", "IDS_CLOSE");
                WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo4");

                //let progress start 
                if (coverCount != 0)
                {
                    // Rescales the bar so recovery starts from where it stood: TotalFileCount 10,
                    // coverCount 4 and backupCount 6 give a new total of 15 with coverCount 6. The
                    // guard avoids dividing by zero when nothing was counted yet.
                    TotalFileCount = backupCount * TotalFileCount / coverCount;
                    coverCount = backupCount;
                }

                // Overwrite restores every backup over the install folder, then the backup folder
                // is emptied.
                RecoverFile(backupPath, AppPath, true);
                Program.DeleteAllFile(backupPath);
                // No time limit: it waits until the bar or label shows zero or the polling thread
                // has ended.
                do
                {
                    Thread.Sleep(100);
                } while (UpdateProgressBar.Value != 0 && !PercentOfDownload.Text.Equals("0%") && pBarThread.IsAlive);
                WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo5");
            }

            // Runs after success and after recovery, re-enabling the close command that
            // CancelDownload_Click greyed before starting this phase.
            int ret = GetSystemMenu((int)this.Handle, 0);
            EnableMenuItem(ret, SC_CLOSE, MF_ENABLED);
            isSysCloseDisabled = 0;

            // The button was disabled when the phase started; its label is Finish after success or
            // the IDS_CLOSE text after recovery.
            CancelDownload.Enabled = true;
        }

        public void StartDownloadUpdateFile()
        {
            WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo1");
            PercentOfDownload.Text = "0%";
            try
            {
                stateOfDownLoad = StateOfDownLoad.ProcessInDownLoad;
                ///////////////////set server update folder//////////////
                if (!Program.UpdateFolder.EndsWith("/"))
                {
                    Program.UpdateFolder += "/";
                }
                if (!Program.ServerUpdateFolder.EndsWith("/"))
                {
                    Program.ServerUpdateFolder += "/";
                }

                // The URL is base plus server folder plus update folder, e.g. server folder "s"
                // and update folder "u" add "s/u/"; a non-empty ExtraInfo adds one more segment
                // with its own slash.
                string Url = Program.DownloadUrl + Program.ServerUpdateFolder + Program.UpdateFolder;
                string extraInfo = Program.GetUpdateData("Common", "ExtraInfo", Program.IniFile);
                if (!string.IsNullOrEmpty(extraInfo))
                {
                    Url = Url + extraInfo + "/";
                }
                
                if (Url == null)
                {
                    string LoseUrl = Program.GetWindowText("StringTable", "LoseUrl");
                    string caption = Program.GetWindowText("StringTable", "Title");
                    MessageBox.Show(LoseUrl, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }
                else
                {
                    //check update folder
                    DirectoryInfo myUpdateFolder = new DirectoryInfo(MyUpdateFolder);
                    if (!myUpdateFolder.Exists)
                    {
                        Directory.CreateDirectory(MyUpdateFolder);

                    }
                    // Files are fetched one at a time on this thread, and entries with CanUpdate
                    // false are skipped.
                    foreach (Object item in Program.NeedUpdateFileList)
                    {
                        DownloadFile myFile = (DownloadFile)item;
                        if (!myFile.CanUpdate)
                        {
                            continue;
                        }
                        string name = myFile.Name;
                        string DownloadUrl = Url;
                        string SaveFilePath = MyUpdateFolder;
                        // For InPlace entries the first character of Path is dropped, then the
                        // rest becomes both a URL segment and a local subfolder: Path "\Data" and
                        // name "a.dll" give Url + "Data/a.dll" and the update folder's
                        // "Data\a.dll".
                        if (myFile.Method.Equals("InPlace"))
                        {
                            string path = myFile.Path;
                            if (!string.IsNullOrEmpty(path))
                            {
                                path = path.Remove(0, 1);
                                string myPath = path;
                                path = path.Replace("\\", "/");
                                if (!path.EndsWith("/"))
                                {
                                    path = path + "/";
                                }
                                DownloadUrl = DownloadUrl + path;
                                myPath = myPath.Replace("/", "\\");
                                if (!myPath.EndsWith("\\"))
                                {
                                    myPath = myPath + "\\";
                                }
                                SaveFilePath = SaveFilePath + myPath;
                                if (!System.IO.Directory.Exists(SaveFilePath))
                                {
                                    System.IO.Directory.CreateDirectory(SaveFilePath);
                                }
                            }

                        }
                        DownloadUrl = DownloadUrl + name;
                        SaveFilePath = SaveFilePath + name;
                        MyClient = new WebClient();
                        if (bAlive == false)
                        {
                            throw (new System.SystemException());
                        }
                        // An earlier copy is removed before downloading so the polling thread's
                        // byte count does not include stale data.
                        if (File.Exists(SaveFilePath))
                        {
                            File.Delete(SaveFilePath);
                        }
                        // Flag is set before the download so IsUpdateFile lets the polling thread
                        // count this file's bytes while it is written.
                        myFile.Flag = true;
                        MyClient.DownloadFile(DownloadUrl, SaveFilePath);
                        FileInfo finfo = new FileInfo(SaveFilePath);
                        // The saved length must equal the listed Size; a mismatch or a failed
                        // polling thread aborts all remaining files.
                        if (myFile.Size != finfo.Length || bAlive == false)
                        {
                            throw (new System.SystemException());
                        }
                    }


                    ///////Make sure DownLoad thread is done with all files!!!!!
                    do
                    {
                        System.Threading.Thread.Sleep(100);
                    } while (UpdateProgressBar.Value != 1000 && !PercentOfDownload.Text.Equals("100%") && bAlive);

                    WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo2");
                    // From here the relabelled CancelDownload button starts the apply phase
                    // through CancelDownload_Click.
                    stateOfDownLoad = StateOfDownLoad.Success_DownLoad;

                    CancelDownload.Text = Program.GetWindowText("StringTable", "DoUpdate");
                    DoUpdate.Enabled = true;
                    CancelUpdate.Enabled = true;

                }
            }
            catch (Exception)
            {
                // Any failure lands here; the state stays ProcessInDownLoad, so the button and the
                // close box both go through the cancel dialog.
                WorkInfo.Text = Program.GetWindowText("StringTable", "DownloadFileFail");
                CancelDownload.Text = Program.GetWindowText("StringTable", "IDS_CLOSE");
            }
        }



		private void button1_Click(object sender, System.EventArgs e)
		{

		}

        private void Download_Load(object sender, System.EventArgs e)
        {
            CancelDownload.Visible = true;

            // Both download-phase threads start together when the form loads.
            UpdateTS = new ThreadStart(StartDownloadUpdateFile);
            UpdateUI = new ThreadStart(UpdateProgressBarUI);

            oThread = new Thread(UpdateTS);
            pBarThread = new Thread(UpdateUI);

            oThread.Start();
            pBarThread.Start();
        }




        /////////get target update file path////
        private string GetTargetPath(string RelativePath)
        {
            string targetPath = "";
            // Only "AppPath" and "CommonApplicationData" are recognised; any other value yields an
            // empty string, and CoverFile then leaves that file uncounted and throws.
            if (RelativePath.CompareTo("AppPath") == 0)
            {
                targetPath = AppPath;
            }
            if (RelativePath.CompareTo("CommonApplicationData") == 0)
            {
                targetPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            return targetPath;

        }
        /////////***********cover all need update file to application folder///////////////////////////
        private void CoverFile(string SourcePath, ArrayList FileList)
        {
          
            // Subfolders are processed first by recursion, each call keeping its own i and count,
            // so a mismatch in any folder throws.
            DirectoryInfo SourceFolder = new DirectoryInfo(SourcePath);
            int count = 0;
            int i = 0;
            if (SourceFolder.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo folder in SourceFolder.GetDirectories())
                {
                    if (!SourcePath.EndsWith("\\"))
                    {
                        SourcePath = SourcePath + "\\";
                    }
                    string PathFromSource = SourcePath + folder.ToString();

                    CoverFile(PathFromSource, FileList);
                }
            }

            foreach (FileInfo file in SourceFolder.GetFiles())
            {
                i++;
                string fileName = file.Name;
                // CyteTia.exe is handled apart from the list: the installed copy is moved aside to
                // CyteTia_N.exe, after deleting any earlier one so the move cannot collide, then
                // the new one is copied in.
                if (fileName.Equals(@"CyteTia.exe"))
                {
                    ///cover self
                    string oldExe = AppPath + @"\CyteTia_N.exe";
                    string srcExe = AppPath + @"\CyteTia.exe";
                    if (File.Exists(oldExe))
                    {
                        File.Delete(oldExe);
                    }
                    File.Move(srcExe, oldExe);
                    File.Copy(SourcePath + @"CyteTia.exe", srcExe);
                    File.Delete(SourcePath + @"CyteTia.exe");
                    bCoverOneself = true;
                    count++;
                    continue;
                }
                foreach (Object item in FileList)
                {
                    DownloadFile myFile = (DownloadFile)item;

                    if (fileName.Equals(myFile.Name) )
                    {
						if (!SourcePath.EndsWith("\\")) {
							SourcePath = SourcePath + "\\";
						}
						string sFullSourceFile = SourcePath + fileName;

						// Path is normalised in place to leading and trailing backslashes, e.g.
						// "Data/Sub" becomes "\Data\Sub\" and an empty Path becomes "\";
						// CreateXmlFile later converts these list entries back.
						myFile.Path = myFile.Path.Replace("/", "\\");
						if (!myFile.Path.StartsWith("\\")) {
							myFile.Path = "\\" + myFile.Path;
						}
						if (!myFile.Path.EndsWith("\\")) {
							myFile.Path = myFile.Path + "\\";
						}

						string sTargetPath = GetTargetPath(myFile.RelativePath);
						if (sTargetPath.EndsWith("\\")) {
							sTargetPath = sTargetPath.TrimEnd('\\');
						}
						if (string.IsNullOrEmpty(sTargetPath)) {
							break;
						}
						string downloadPath = Program.LocalAppData + Program.UpdatePath;
						if (downloadPath.EndsWith("\\")) {
							downloadPath = downloadPath.TrimEnd('\\');
						}
						downloadPath += myFile.Path;

						////this file is need update by server
						if (SourcePath.Equals(downloadPath)) {
							string sFullTargetPath = sTargetPath + myFile.Path;
							if (!System.IO.Directory.Exists(sFullTargetPath)) {
								System.IO.Directory.CreateDirectory(sFullTargetPath);
							}
							string sFullTargetFile = sFullTargetPath + fileName;
							string sBackupPath = Program.LocalAppData + Program.BackupPath + myFile.Path;
							if (!System.IO.Directory.Exists(sBackupPath)) {
								System.IO.Directory.CreateDirectory(sBackupPath);
							}
							sBackupPath += fileName;
							// A target is backed up only the first time and only if it exists, so
							// an earlier backup from BackupFile is never overwritten; backupCount
							// counts these too.
							if (!System.IO.File.Exists(sBackupPath) && System.IO.File.Exists(sFullTargetFile)) {
								System.IO.File.Copy(sFullTargetFile, sBackupPath, true);
								backupCount++;
							}
							System.IO.File.Copy(sFullSourceFile, sFullTargetFile, true);
							// Deleting the source is what advances the apply-phase bar, since the
							// polling thread counts files left in the update folder.
							System.IO.File.Delete(sFullSourceFile);
							count++;
							break;
						}
                    }
                }
            }
            // Every file in this folder must have been copied or be CyteTia.exe; otherwise the
            // whole apply phase fails into recovery.
            if (i != count)
            {
                throw (new Exception());
            }
        }

        private void Download_Shown(object sender, System.EventArgs e)
        {

        }




        ////create XML file //////
        public void CreateXmlFile(ArrayList FileList, string FilePath)
        {
            // Builds a root FileList with a fixed ProductName attribute and one Update element,
            // containing one file element per list entry, including entries with CanUpdate false.
            XmlDocument xmlDoc = new XmlDocument();

            ///create first line
            try
            {
                XmlNode xnode;
                xnode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xnode);

                ///create parents node
                XmlNode xRoot;
                XmlElement xElem1;
                XmlElement xElem2;

                xRoot = xmlDoc.CreateElement("FileList");
                xElem1 = xmlDoc.CreateElement("Update");
                xRoot.AppendChild(xElem1);
                XmlElement root = (XmlElement)xRoot;
                root.SetAttribute("ProductName", "Presto! BizCard");
                xmlDoc.AppendChild(xRoot);

                xRoot = xElem1;

                ///////////create childs node ///////
                foreach (Object item in FileList)
                {
                    DownloadFile myFile = (DownloadFile)item;

                    xElem2 = xmlDoc.CreateElement("file");
                    xElem2.SetAttribute("Name", myFile.Name);
                    xElem2.SetAttribute("Version", myFile.Version);
                    // Converts each entry's Path back to forward slashes without a trailing one,
                    // e.g. "\Data\" becomes "/Data"; this changes the list entries themselves.
                    myFile.Path = myFile.Path.Replace("\\", "/");
                    myFile.Path = myFile.Path.TrimEnd('/');
                    xElem2.SetAttribute("Path", myFile.Path);
                    xRoot.AppendChild(xElem2);

                }

                //////cover file
   
                FilePath = FilePath + "\\" + Program.FileVersionXMLName;
               
                // Any existing list is replaced; exceptions are rethrown into
                // StartCoverUpdateFile's recovery catch.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                    
                }
                xmlDoc.Save(FilePath);
                

            }
            catch (Exception)
            {
                throw;
            }



        }

        #region MyZone

        private void WorkInfo_Click(object sender, System.EventArgs e)
        {

        }

        private void CancelUpdate_Click(object sender, System.EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Starts the apply phase with fresh threads. CancelDownload_Click calls it after download
        /// success, since this button itself is never made visible.
        /// </summary>
        private void DoUpdate_Click(object sender, System.EventArgs e)
        {
			WorkInfo.Text = Program.GetWindowText("StringTable", "WorkInfo3");
    		PercentOfDownload.Text = "0%";
    		UpdateProgressBar.Value = 0;
    		DoUpdate.Enabled = false;
    		CancelUpdate.Enabled = false;
            UpdateTS = new ThreadStart(StartCoverUpdateFile);
            UpdateUI = new ThreadStart(UpdateProgressBarUIEx);

            oThread = new Thread(UpdateTS);
            pBarThread = new Thread(UpdateUI);

            oThread.Start();
            pBarThread.Start();
        }
   

        #endregion
        ////when we close form, we use this event //////
        private void Download_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Once a cancel has been confirmed, closing skips every dialog and ends the process.
            if (!IsExecute )
            {
                
                 string caption = Program.GetWindowText("StringTable", "Cancel");
                switch (stateOfDownLoad)
                { 
                    case StateOfDownLoad.InitOfState:
                        break;
                    // Reuses the cancel dialog; confirming exits the process inside that call, and
                    // declining sets bCancel so the close is cancelled.
                    case StateOfDownLoad.ProcessInDownLoad:
                        CancelDownload_Click(sender, e);
                        IsExecute = false;

                        if (bCancel)
                        {
                            e.Cancel = true;
                        }
                        break;
                    // After a finished download, closing aborts any threads and exits without
                    // asking.
                    case StateOfDownLoad.Success_DownLoad:
                        {
                            ///skip confirmed to close
                            if (oThread != null && oThread.IsAlive)
                            {
                                oThread.Abort();
                            }
                            if (pBarThread != null && pBarThread.IsAlive)
                            {
                                pBarThread.Abort();
                            }
                            this.Dispose();
                            Environment.Exit(0);
                        }
                        break;

                    // The first application is restarted before the question is asked;
                    // IsCancelUpdate exits on OK, and any exception it throws also exits.
                    case StateOfDownLoad.DoApplicationOfUpdate:
                        /////This part is restart bizcard
                        if (!string.IsNullOrEmpty(RestartAppPath) && File.Exists(RestartAppPath))
                        {
                            Process.Start(RestartAppPath);
                        }
                        string sCancelUpdate = Program.GetWindowText("StringTable", "IfCancelUpdate");

                        ///need recover
						try
						{
							IsCancelUpdate(sCancelUpdate, caption);
						}
						catch (Exception)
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
                        /////This part is restart bizcard
                        if (!string.IsNullOrEmpty(RestartAppPath) && File.Exists(RestartAppPath))
                        {
                            Process.Start(RestartAppPath);
                        }
                        /////need recover
                        string cancelRecover = Program.GetWindowText("StringTable", "IfCancelRecover");


						try
						{
							IsCancelUpdate(cancelRecover, caption);
						}
						catch (Exception)
						{
							Environment.Exit(0);
						}
                        IsExecute = false;

                        if (bCancel)
                        {
                            e.Cancel = true;
                        }

                        break;
                    default:

                        e.Cancel = false;
                        break;
                }
            }
            else
            {
                this.Dispose();
                Environment.Exit(0);
            }       
        }
        /////use for cancel download////
        private void CancelDownload_Click(object sender, System.EventArgs e)
        {
            // One button with three roles chosen by state: cancel during download, start the apply
            // phase after it, and exit during or after applying.
            if (stateOfDownLoad == StateOfDownLoad.InitOfState || stateOfDownLoad == StateOfDownLoad.ProcessInDownLoad)
            {
                ///process hadn't finished
                string WarningUpdateRunning = Program.GetWindowText("StringTable", "IfCancelUpdate");
                string caption = Program.GetWindowText("StringTable", "Cancel");

                try
                {
                    if (oThread != null)
                    {
                        if (oThread.IsAlive)
                        {
                            // The worker is paused while the dialog is open; it is resumed before
                            // being aborted on OK, or resumed to continue on Cancel.
                            oThread.Suspend();
                            if (MessageBox.Show(WarningUpdateRunning, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                            {
                                oThread.Resume();
                                oThread.Abort();
                                if (pBarThread != null && pBarThread.IsAlive)
                                {
                                    pBarThread.Abort();
                                }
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
                            // If the worker has already finished or failed, the process exits
                            // without asking.
                            if (pBarThread != null && pBarThread.IsAlive)
                            {
                                pBarThread.Abort();
                            }
                            bCancel = false;
                            IsExecute = true;

                            Environment.Exit(0);
                        }
                    }
                    else
                    {
                        if (MessageBox.Show(WarningUpdateRunning, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        {
                            if (pBarThread != null && pBarThread.IsAlive)
                            {
                                pBarThread.Abort();
                            }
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
                catch (Exception)
                {
                    // Any exception during cancelling ends the process.
                    Environment.Exit(0);
                } 
            }
            else
            {
                if (stateOfDownLoad == StateOfDownLoad.Success_DownLoad)
                {

                    // Greys the close command for the apply phase; isSysCloseDisabled makes
                    // OnPaint keep it greyed until StartCoverUpdateFile re-enables it.
                    int ret = GetSystemMenu((int)this.Handle, 0);
                    EnableMenuItem(ret, SC_CLOSE, MF_GRAYED);
                    isSysCloseDisabled = 1;
                    CancelDownload.Text = Program.GetWindowText("StringTable", "Finish");
                    CancelDownload.Enabled = false;
                    DoUpdate_Click(sender, e);
                }
                else if (stateOfDownLoad == StateOfDownLoad.DoApplicationOfUpdate || stateOfDownLoad == StateOfDownLoad.DoApplicationOfRecover)
                {
                    ///Stop all thread
                    if (oThread != null && oThread.IsAlive)
                    {
                        oThread.Abort();
                    }
                    if (pBarThread != null && pBarThread.IsAlive)
                    {
                        pBarThread.Abort();
                    }
                    /////This part is restart bizcard
                    if (!string.IsNullOrEmpty(RestartAppPath) && File.Exists(RestartAppPath))
                    {
                        Process.Start(RestartAppPath);
                    }
                    this.Dispose();
                    Environment.Exit(0);
                }

            }
        }

        /// <summary>
        /// Same decision as CancelDownload_Click with a caller-supplied message: every outcome
        /// except declining ends the process, and declining sets bCancel so FormClosing keeps the
        /// form open.
        /// </summary>
        private void IsCancelUpdate(string text, string caption)
        {
            if (oThread != null)
            {

                if (oThread.IsAlive)
                {
                    oThread.Suspend();


                    if (MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                    {
                        oThread.Resume();
                        oThread.Abort();
                        if (pBarThread != null && pBarThread.IsAlive)
                        {
                            pBarThread.Abort();
                        }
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
                    if (pBarThread != null && pBarThread.IsAlive)
                    {
                        pBarThread.Abort();
                    }
                    bCancel = false;
                    IsExecute = true;
                    Environment.Exit(0);
                }
            }
            else
            {
                if (pBarThread != null && pBarThread.IsAlive)
                {
                    pBarThread.Abort();
                }
                bCancel = false;
                IsExecute = true;
                Environment.Exit(0);
            }
        }

        //////recover file function////
        private void RecoverFile(string SourcePath, string TargetPath, bool bOverWrite)
        {
            // Mirrors the backup tree onto TargetPath, moving each file by copying then deleting
            // it. Without bOverWrite only files whose target is missing are restored.
            DirectoryInfo SourceFolder = new DirectoryInfo(SourcePath);
            if (!SourcePath.EndsWith("\\"))
            {
                SourcePath = SourcePath + "\\";
            }
            if (!TargetPath.EndsWith("\\"))
            {
                TargetPath = TargetPath + "\\";
            }

            if (SourceFolder.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo folder in SourceFolder.GetDirectories())
                {
                    string sourcePath = SourcePath + folder.ToString();
                    string targetPath = TargetPath + folder.ToString();
                    RecoverFile(sourcePath, targetPath,bOverWrite);
                }
            }

            foreach (FileInfo file in SourceFolder.GetFiles())
            {
                string sourcePath = SourcePath + file.Name;
                string targetPath = TargetPath + file.Name;

                if (bOverWrite || !File.Exists(targetPath))
                {
                    // BackupFile never deletes the installed CyteTia.exe, so when it was not
                    // replaced its backup is dropped rather than copied over it.
                    if (file.Name.Equals("CyteTia.exe") && !bCoverOneself)
                    {
                        File.Delete(sourcePath);
                        continue;
                    }

                    File.Copy(sourcePath, targetPath, true);
                    File.Delete(sourcePath);
                }
            }
        }
    
        ////always set close button enable
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int ret = GetSystemMenu((int)this.Handle, 0);
            if (isSysCloseDisabled==1)
            {
                EnableMenuItem(ret, SC_CLOSE, MF_GRAYED);
            }
            else
            {
                EnableMenuItem(ret, SC_CLOSE, MF_ENABLED);
            }
        }

        /// <summary>
        /// Counts files recursively; with isOnlyUpdateFile only names passing IsUpdateFile count,
        /// otherwise every file does.
        /// </summary>
        private int GetFolderFileCount(string SourcePath,bool isOnlyUpdateFile)
        {
            int count = 0;
            DirectoryInfo SourceFolder = new DirectoryInfo(SourcePath);

            if (SourceFolder.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo folder in SourceFolder.GetDirectories())
                {
                    if (!SourcePath.EndsWith("\\"))
                    {
                        SourcePath = SourcePath + "\\";
                    }
                    string PathFromSource = SourcePath + folder.ToString();

                    count += GetFolderFileCount(PathFromSource,isOnlyUpdateFile);
                }
            }

           
            if (isOnlyUpdateFile)
            {
                foreach (FileInfo file in SourceFolder.GetFiles())
                {
                    if (IsUpdateFile(file.Name))
                    {
                        count++;
                    }
                }
            }
            else
            {
                count += SourceFolder.GetFiles().Length;
            }
            return count;

        }

        ///////backup file function && delete old update file
        private void BackupFile(string SourcePath, string BackupPath, string FileType)
        {
            // Walks the install tree recursively, copying each file whose name ends with FileType
            // into the same relative folder under BackupPath and creating that folder only when
            // needed.
            DirectoryInfo SourceFolder = new DirectoryInfo(SourcePath);
            if (!SourcePath.EndsWith("\\"))
            {
                SourcePath = SourcePath + "\\";
            }
            if (!BackupPath.EndsWith("\\"))
            {
                BackupPath = BackupPath + "\\";
            }
            
            if (SourceFolder.GetDirectories().Length > 0)
            {
                foreach (DirectoryInfo folder in SourceFolder.GetDirectories())
                {
                    string sourcePath = SourcePath + folder.ToString();
                    string targetPath = BackupPath + folder.ToString();
                    BackupFile(sourcePath,targetPath, FileType);
                }
            }

            foreach (FileInfo file in SourceFolder.GetFiles())
            {
                string fileName = file.Name;
                if (fileName.EndsWith(FileType))
                {
                    string sourceFile = file.FullName;
                    if (!Directory.Exists(BackupPath))
                    {
                        Directory.CreateDirectory(BackupPath);
                    }
                    string targetFile = BackupPath + fileName;
                    // Copy does not overwrite, so a backup of the same name left from an earlier
                    // run makes this throw.
                    File.Copy(sourceFile, targetFile);
                    ////delete old file;
                    if(!fileName.Equals("CyteTia.exe"))
                    {
                        File.Delete(sourceFile);
                    }
                    backupCount++;
                }
            }
        }

	}
}
