/*
 * Runs a single-instance updater that reads its settings from an INI file under local application
 * data and exits quietly whenever a required setting or step is missing. It checks the arguments,
 * empties or creates the update and backup folders, and can write a version value to the registry
 * once. It then downloads a version XML and picks the file list for the product named in the local
 * XML copy, or in the INI if that copy gives none. The entries go into the shared static fields
 * NeedUpdateFileList, UpdateFolder and TotalLength. For Auto or Manual runs it then opens the
 * Update form, which reads those fields, and SendMSG can pass data to another window through
 * WM_COPYDATA.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Net;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using Microsoft.Win32;


/// <summary>
/// Values match the Win32 ShowWindow constants; Main passes SW_SHOW to ShellExecute.
/// </summary>
public enum ShowCommands : int
{
    SW_HIDE = 0,
    SW_SHOWNORMAL = 1,
    SW_NORMAL = 1,
    SW_SHOWMINIMIZED = 2,
    SW_SHOWMAXIMIZED = 3,
    SW_MAXIMIZE = 3,
    SW_SHOWNOACTIVATE = 4,
    SW_SHOW = 5,
    SW_MINIMIZE = 6,
    SW_SHOWMINNOACTIVE = 7,
    SW_SHOWNA = 8,
    SW_RESTORE = 9,
    SW_SHOWDEFAULT = 10,
    SW_FORCEMINIMIZE = 11,
    SW_MAX = 11
}

namespace CyteTia
{
    public enum StateOfDownLoad
    {
        InitOfState = 0,
        ProcessInDownLoad = 1,
        Success_DownLoad = 2,
        DoApplicationOfUpdate = 3,
        DoApplicationOfRecover = 4
    }

    static class Program
    {
        /// <summary>
        /// Assigned in Main before the first GetWindowText call, which uses it as the fallback
        /// string source.
        /// </summary>
        public static ResourceManager RM;
        public static string RunType = "";
        /// <summary>
        /// Holds DownloadFile entries added by ConvertToList; Main exits if it is still empty after
        /// parsing.
        /// </summary>
        public static ArrayList NeedUpdateFileList = new ArrayList();
        public static int CyteTia_CoverNewFileNow = 3400;
        public static string FileVersionXMLName = "";
        public static string DownloadUrl = "";
        public static string ProductName = "";
        public static string UpdateFolder = "";
        public static int UpdateFileCount = 0;
        public static string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Built once when the type initializes; each setting is read from it, and
        /// GetLanguageFolder derives the sibling Bizcard.ini by replacing the file name.
        /// </summary>
        public static string IniFile = LocalAppData + @"\RenvoRia\BizCard\6.0" + @"\Setting" + @"\CyteTia.ini";
        public static string UpdatePath = "";
        public static string ServerUpdateFolder = "";
        /// <summary>
        /// Running sum of every listed file's Size, added to inside ConvertToList.
        /// </summary>
        public static long TotalLength = 0;
        public static string LanguageFile = "";
        public static string BackupPath = "";
        public static string sOldProductName = "";

        /// <summary>
        /// Copies at most nSize - 1 characters plus a terminator into the buffer and uses lpDefault
        /// when the key or file is missing.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            int nSize,
            string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WritePrivateProfileString(
            string section,
            string key,
            string val,
            string filePath);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr ShellExecute(IntPtr hwnd,
           string lpOperation, string lpFile, string lpParameters,
           string lpDirectory, int nShowCmd);

        [DllImport("User32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);
        [DllImport("User32.dll")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Message id that SendMSG sends so the receiving window gets a copy of the unmanaged
        /// buffer.
        /// </summary>
        const int WM_COPYDATA = 0x004A;


        /// <summary>
        /// Reads UI/Language from Bizcard.ini into a 10-character buffer, so only 9 characters
        /// survive. "Auto" turns into the current culture name, and other values are used as the
        /// folder name. For example, with LanguageFolder "Lang" and culture "en-US" the result is
        /// StartupPath\Lang\en-US\ with a trailing backslash.
        /// </summary>
        private static string GetLanguageFolder(string parentWindow)
        {
            string IniFile_GarteMex = IniFile.Replace("CyteTia.ini", "Bizcard.ini");
            StringBuilder sb = new StringBuilder(10);
            GetPrivateProfileString("UI", "Language", "Auto", sb, 10, IniFile_GarteMex);
            string language = sb.ToString().Trim();
            string langFolder = "";

            // The comparison is case-sensitive, so "auto" is taken as a literal folder name.
            if (language.Equals("Auto"))
            {
                langFolder = CultureInfo.CurrentCulture.Name;
                if (ReadBool("Common", "CovertLanguage", IniFile))
                {
                    langFolder = ConvertLanguageName(langFolder);
                }
            }
            else
            {
                langFolder = language;
            }

            string langFilePath = Application.StartupPath + @"\" + GetUpdateData("Common", "LanguageFolder", IniFile) + @"\" + langFolder + @"\";
            return langFilePath;
        }

        /// <summary>
        /// Looks up the culture name as a key in the [Language] section of IniFile; a missing key
        /// yields "DEFAULT".
        /// </summary>
        private static string ConvertLanguageName(string OSLanguage)
        {
            string LangName = "";
            LangName = GetUpdateData("Language", OSLanguage, IniFile);
            if (string.IsNullOrEmpty(LangName)) LangName = "DEFAULT";
            return LangName;
        }

        public static string GetWindowText(string section, string key)
        {
            string value = GetUpdateData(section, key, LanguageFile);
            if (string.IsNullOrEmpty(value))
            {
                value = RM.GetString("@" + key);
            }
            return value;
        }

        /// <summary>
        /// A 255-character buffer caps values at 254 characters. A missing key or file gives an
        /// empty string, never null.
        /// </summary>
        public static string GetUpdateData(string section, string key, string file)
        {
            StringBuilder change = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", change, 255, file);
            string vl = change.ToString();
            return vl.Trim();
        }

        /// <summary>
        /// Reads from IniFile. Convert.ToBoolean accepts "true" or "false" in any case, and empty
        /// or other text throws FormatException, which becomes false.
        /// </summary>
        private static bool ReadBool(string section, string key, string file)
        {
            bool vl = false;
            try
            {
                return Convert.ToBoolean(GetUpdateData(section, key, IniFile));
            }
            catch (Exception)
            {
                return vl;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew = false;
            // A second concurrent instance gets false and Main returns without doing anything.
            createdNew = runMutex();
            if (createdNew)
            {
                // Needs exactly two arguments, and the trimmed second one must be "P" or "S"; the
                // first is compared untrimmed against "Auto" and "Manual" later.
                if (args.Length != 2)
                {
                    Environment.Exit(0);
                }
                else
                {
                    if ((args[1].Trim().CompareTo("P") != 0) && (args[1].Trim().CompareTo("S") != 0))
                    {
                        Environment.Exit(0);
                    }
                }
                UpdatePath = GetUpdateData("Common", "UpdatePath", IniFile);
                if (string.IsNullOrEmpty(UpdatePath)) Environment.Exit(0);
                string updateTempPath = LocalAppData + UpdatePath;
                if (!Directory.Exists(updateTempPath))
                {
                    Directory.CreateDirectory(updateTempPath);
                }
                else
                {
                    // An existing folder is emptied so that leftovers from an earlier run do not
                    // mix with new downloads.
                    DeleteAllFile(updateTempPath);
                }

                BackupPath = GetUpdateData("Common", "BackupPath", IniFile);
                if (string.IsNullOrEmpty(BackupPath)) Environment.Exit(0);
                string backupTempPath = LocalAppData + BackupPath;
                if (!Directory.Exists(backupTempPath))
                {
                    Directory.CreateDirectory(backupTempPath);
                }
                else
                {
                    DeleteAllFile(backupTempPath);
                }

                //update reg
                if (ReadBool("Common", "WriteReg", IniFile))
                {
                    // WriteReg clears the WriteReg INI flag after a successful write, so this runs
                    // once per flag setting.
                    WriteReg();
                }

                LanguageFile = GetLanguageFolder(args[1].Trim()) + "CyteTia.str";
                RM = new ResourceManager(@"CyteTia.Properties.Language.ENG", Assembly.GetExecutingAssembly());

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                FileVersionXMLName = GetUpdateData("Common", "XMLFileName", IniFile);
                if (string.IsNullOrEmpty(FileVersionXMLName)) Environment.Exit(0);
                string strTempXml = LocalAppData + UpdatePath + FileVersionXMLName;
                DownloadUrl = GetUpdateData("Common", "DownloadUrl", IniFile);
                if (string.IsNullOrEmpty(DownloadUrl)) Environment.Exit(0);
                // DownloadUrl is concatenated directly, so it must end with a slash.
                string UrlXml = DownloadUrl + FileVersionXMLName;
                WebClient myWebClient = new WebClient();
                try
                {
                    myWebClient.DownloadFile(UrlXml, strTempXml);
                }
                catch (Exception)
                {
                    // Only a Manual run shows the timeout message; an Auto run exits silently.
                    if (args.Length == 2 && args[0] == "Manual")
                    {
                        string ConnectTimeout = GetWindowText("StringTable", "ConnectTimeout");
                        string Title = GetWindowText("StringTable", "Title");
                        MessageBox.Show(ConnectTimeout, Title, MessageBoxButtons.OK, MessageBoxIcon.None,
                            MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    Environment.Exit(0);
                }
                // Stops the run if the download returned without leaving a file behind.
                if (!File.Exists(strTempXml)) Environment.Exit(0);
                ServerUpdateFolder = GetUpdateData("Common", "ServerUpdateFolder", IniFile);
                if (string.IsNullOrEmpty(ServerUpdateFolder)) Environment.Exit(0);

                //from xml                
                ProductName = GetInfoFromXML("ProductName");
                // GetInfoFromXML returns null when the startup copy of the XML is missing and an
                // empty string when it lacks the attribute; both fall back to the INI.
                if (string.IsNullOrEmpty(ProductName))
                {
                    //from new ini
                    ProductName = GetUpdateData("Common", "ProductName", IniFile);
                    if (string.IsNullOrEmpty(ProductName)) Environment.Exit(0);
                }

                try
                {
                    // A missing FileList node, a non-element child or a non-numeric Size throws
                    // inside ConvertToList and ends the process here.
                    ConvertToList(ProductName, strTempXml, NeedUpdateFileList);
                }
                catch (Exception)
                {
                    Environment.Exit(0);
                }

                File.Delete(strTempXml);
                // UpdateFolder stays empty when no FileList child carries this product name.
                if (string.IsNullOrEmpty(UpdateFolder)) Environment.Exit(0);
                if (NeedUpdateFileList.Count == 0) Environment.Exit(0);

                string strTempXml2 = Application.StartupPath + @"\" + FileVersionXMLName;
                if (!File.Exists(strTempXml2))
                {
                    string sTempExe = Application.StartupPath + @"\XMLAssistant.exe";
                    // ShellExecute returns at once, so the loop below polls every 100 ms until no
                    // XMLAssistant process is running, and only then deletes the helper and its
                    // INI.
                    ShellExecute(IntPtr.Zero, "open", sTempExe, strTempXml2, null, (int)ShowCommands.SW_SHOW);

                    Process[] pVelteNia =
                       Process.GetProcessesByName("XMLAssistant");
                    while (pVelteNia.Length > 0)
                    {
                        Thread.Sleep(100);
                        pVelteNia = Process.GetProcessesByName("XMLAssistant");
                    }
                    File.Delete(sTempExe);
                    
                    string TempIniPath = Application.StartupPath + @"\NorveTo_Modify.ini";
                    File.Delete(TempIniPath);
                }

                // RunType is stored for the Update form, and ShowDialog blocks until that form
                // closes.
                if (args[0] == "Auto" || args[0] == "Manual")
                {
                    RunType = args[0];
                    Update upd = new Update();
                    upd.StartPosition = FormStartPosition.CenterScreen;
                    upd.ShowDialog();
                }
                else
                {
                    Environment.Exit(0);
                }
                // Reached only on the normal path; every Environment.Exit call above ends the
                // process before this line.
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Encodes with the system default code page into exactly len bytes, cutting longer input
        /// and padding with _fillChar. For example, "abc" with len 5 gives 97 98 99 0 0; input of
        /// len bytes or more leaves no terminating zero.
        /// </summary>
        public static byte[] CodeBytes(string str, int len)
        {
            if (string.IsNullOrEmpty(str)) str = string.Empty;
            byte[] ch = new byte[len];
            byte[] st = Encoding.Default.GetBytes(str);
            for (int i = 0; i < len; i++)
                ch[i] = i < st.Length ? st[i] : _fillChar;
            return ch;
        }

        /// <summary>
        /// A static initializer, so it is already 0 before CodeBytes first runs.
        /// </summary>
        private static byte _fillChar = 0;
        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT, with its size and pointer fields held as int.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public int lpData;
        }
        /// <summary>
        /// data3 is marshaled inline as 260 bytes, so Marshal.SizeOf reports 268 bytes for the
        /// whole struct.
        /// </summary>
        public struct WebStruct
        {

            public int data1;
            public int data2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
            public byte[] data3;
        }

        /// <summary>
        /// Send a message with COPYDATASTRUCT structure to interlock process
        /// </summary>
        /// <param name="MsgType">MsgType for COPYDATASTRUCT structure</param>
        /// <param name="val1">data1 for WebStruct structure</param>
        public static void SendMSG(int MsgType, int val1, int val2, string val3, int nIndexOfAp)
        {
            // Finds the target window from the ClassNameOrTitle section, copies a WebStruct into
            // unmanaged memory and sends it as WM_COPYDATA. Nothing is sent when the key is empty
            // or no window matches.
            string FrontWindowName = "";
            // For example, nIndexOfAp 2 reads the key "AppWindow2".
            string key = "AppWindow" + nIndexOfAp.ToString();
            FrontWindowName = GetUpdateData("ClassNameOrTitle", key, IniFile);
            if (string.IsNullOrEmpty(FrontWindowName))
            {
                return;
            }

            // The INI value is tried first as a window class name, then as a window title.
            int WINDOW_HANDLER = FindWindow(FrontWindowName, null);
            if (WINDOW_HANDLER == 0)
            {
                WINDOW_HANDLER = FindWindow(null, FrontWindowName);
            }
            if (WINDOW_HANDLER != 0)
            {
                COPYDATASTRUCT cds;
                cds.dwData = MsgType;

                WebStruct stData;
                stData = new WebStruct();
                stData.data1 = val1;
                stData.data2 = val2;
                stData.data3 = CodeBytes(val3, 260);

                int cbStruct = Marshal.SizeOf(stData);
                IntPtr pStruct = Marshal.AllocHGlobal(cbStruct);
                Marshal.StructureToPtr(stData, pStruct, true);
                cds.lpData = pStruct.ToInt32();
                cds.cbData = cbStruct;
                // SendMessage waits until the receiver has handled the message, so freeing the
                // buffer right after is done only once the receiver has finished with it.
                SendMessage(WINDOW_HANDLER, WM_COPYDATA, 0, ref cds);
                Marshal.FreeHGlobal(pStruct);
            }
        }

        /// <summary>
        /// Parses the first FileList element and takes the first child whose ProductName attribute
        /// matches exactly. It copies that child's UpdateFolder and adds one DownloadFile per
        /// grandchild element. Later matches are ignored because of the break, and a comment or
        /// text child fails the XmlElement cast.
        /// </summary>
        private static void ConvertToList(string ProductName, string TempXmlFile, ArrayList list)
        {
            XmlDocument mydoc = new XmlDocument();
            // Setting the resolver to null stops the loader from fetching external DTDs or
            // entities.
            mydoc.XmlResolver = null;
            mydoc.Load(TempXmlFile);

            XmlNodeList nodes = mydoc.SelectSingleNode("//FileList").ChildNodes;//获得<parent>所有的子节点
            foreach (XmlNode node in nodes)//遍历所有子节点
            {
                XmlElement xe = (XmlElement)node;//子节点类型转换
                if (xe.GetAttribute("ProductName").Equals(ProductName))
                {
                    UpdateFolder = xe.GetAttribute("UpdateFolder");
                    XmlNodeList nodesChild = xe.ChildNodes;
                    foreach (XmlNode nodeChild in nodesChild)//遍历所有子节点
                    {
                        XmlElement xeChildXmlElement = (XmlElement)nodeChild;//子节点类型转换                        
                        DownloadFile nsFile = new DownloadFile();
                        {
                            nsFile.Name = xeChildXmlElement.GetAttribute("Name");
                            nsFile.Version = xeChildXmlElement.GetAttribute("Version");
                            nsFile.RelativePath = xeChildXmlElement.GetAttribute("RelativePath");
                            nsFile.Path = xeChildXmlElement.GetAttribute("Path");
                            nsFile.Method = xeChildXmlElement.GetAttribute("Method");
                            // A missing Size attribute gives "", which makes Convert.ToInt32 throw
                            // FormatException.
                            nsFile.Size = Convert.ToInt32(xeChildXmlElement.GetAttribute("Size"));
                            TotalLength = TotalLength + nsFile.Size;
                            nsFile.CanUpdate = true;
                            list.Add(nsFile);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Reads one attribute of the FileList element in the XML copy beside the executable. It
        /// returns null if the file or the node is missing, because the NullReferenceException from
        /// the cast is caught.
        /// </summary>
        private static string GetInfoFromXML(string KeyWord)
        {
            string strTemp = Application.StartupPath;
            strTemp = strTemp + @"\" + FileVersionXMLName;

            if (!File.Exists(strTemp)) return null;
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(strTemp);
            try
            {
                XmlNode route = xdoc.SelectSingleNode("//FileList");
                XmlElement xe = (XmlElement)route;
                return xe.GetAttribute(KeyWord);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Empties a folder recursively: each subfolder is emptied and then deleted, and files are
        /// set to Normal attributes so read-only ones can be removed. The first exception stops the
        /// remaining deletions with no error shown.
        /// </summary>
        public static void DeleteAllFile(string Folder)
        {
            DirectoryInfo dir = new DirectoryInfo(Folder);
            try
            {
                if (dir.GetDirectories().Length > 0)
                {
                    foreach (DirectoryInfo d1 in dir.GetDirectories())
                    {
                        if (!Folder.EndsWith("\\"))
                            Folder += "\\";
                        string f1 = Folder + d1.ToString();
                        DeleteAllFile(f1);
                        d1.Delete(true);
                    }
                }
                if (dir.GetFiles().Length > 0)
                {

                    foreach (FileInfo d in dir.GetFiles())
                    {
                        string f = d.FullName;
                        FileInfo FileInfo_Temp = new FileInfo(f);
                        FileInfo_Temp.Attributes = FileAttributes.Normal;
                        File.Delete(f);
                    }
                }
            }
            catch (Exception)
            {
                ////有关文件不存在
            }
        }

        /// <summary>
        /// Needs both WriteReg/Version and Common/ProductName in the INI. It opens the 64-bit
        /// registry path under HKLM first and falls back to the 32-bit one, writing Version only
        /// when it differs. Any failure returns before the INI flag is cleared, so the write is
        /// tried again on the next run.
        /// </summary>
        private static void WriteReg()
        {
            string sTempVersion = "";
            string sTempProdName = "";
            try
            {
                sTempVersion = GetUpdateData("WriteReg", "Version", IniFile);
                sTempProdName = GetUpdateData("Common", "ProductName", IniFile);
            }
            catch (Exception)
            {
                return;
            }
            if (string.IsNullOrEmpty(sTempVersion) || string.IsNullOrEmpty(sTempProdName))
            {
                return;
            }

            try
            {
                string szRegPath_32 = GetUpdateData("WriteReg", "RegPath_32", IniFile);
                string szRegPath_64 = GetUpdateData("WriteReg", "RegPath_64", IniFile);
                RegistryKey myReg;
                RegistryKey local = Registry.LocalMachine;
                if ((myReg = local.OpenSubKey(szRegPath_64, true)) != null)
                {
                    string vsValue = Convert.ToString(myReg.GetValue("Version"));
                    if (!vsValue.Equals(sTempVersion))
                    {
                         myReg.SetValue("Version", sTempVersion);
                    }
                }
                else
                {
                   myReg=local.OpenSubKey(szRegPath_32, true);
                   string vsValue = Convert.ToString(myReg.GetValue("Version"));
                   if (!vsValue.Equals(sTempVersion))
                   {
                       myReg.SetValue("Version", sTempVersion);
                   }
                 
                }
                myReg.Close();
                WritePrivateProfileString("Common", "WriteReg", "false", IniFile);
            }
            catch (Exception)
            {
                return;
            }
        }

        private static bool runMutex()
        {
            bool createdNew;
            // initiallyOwned true makes the first process the owner, and the Global prefix makes
            // the name shared across sessions.
            mutex = new Mutex(true, @"Global\" + Application.ProductName, out createdNew);
            return createdNew;
        }
        /// <summary>
        /// Kept in a static field so the mutex stays referenced until Main releases it.
        /// </summary>
        private static Mutex mutex;
    }
}
