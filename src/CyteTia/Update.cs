/*
 * Decides which listed update files still need downloading and, if any do, starts the download.
 * The constructor runs the version check at once, so Program.UpdateFileCount and
 * Program.TotalLength are already reduced before the hidden form loads. The Load handler then
 * either opens Download directly or asks first through HasNewFile, and it closes the form in every
 * case.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace CyteTia
{
    public class Update : System.Windows.Forms.Form
    {
        public Update()
        {
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.Update_Load);
            CheckFileVersion();
        }

        //与本地已安装的版本文件比较，版本相同的文件不再更新
        private void CheckFileVersion()
        {
            string strInstalledXml = Application.StartupPath + @"\" + Program.FileVersionXMLName;
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            // With no installed list, the empty document yields no nodes, so no file is marked and
            // every file whose CanUpdate is set is counted.
            if (File.Exists(strInstalledXml))
            {
                xdoc.Load(strInstalledXml);
            }
            XmlNodeList installedFiles = xdoc.SelectNodes("//FileList/Update/file");
            Program.UpdateFileCount = 0;
            foreach (DownloadFile df in Program.NeedUpdateFileList)
            {
                foreach (XmlElement xe in installedFiles)
                {
                    // A file is skipped only when name, version and path all match. Paths go
                    // through TrimPath first, so "\Plugins" and "/Plugins" both become "Plugins"
                    // and match.
                    if (xe.GetAttribute("Name").Equals(df.Name) && xe.GetAttribute("Version").Equals(df.Version)
                        && TrimPath(xe.GetAttribute("Path")).Equals(TrimPath(df.Path)))
                    {
                        df.CanUpdate = false;
                        // A matched file's size leaves the total. For example, 70 with a 10-byte
                        // file skipped gives 60.
                        Program.TotalLength -= df.Size;
                        break;
                    }
                }
                if (df.CanUpdate)
                {
                    Program.UpdateFileCount++;
                }
            }
        }

        private static string TrimPath(string path)
        {
            return path.Replace(@"\", "/").Trim('/');
        }

        private void Update_Load(object sender, EventArgs e)
        {
            if (Program.UpdateFileCount > 0)
            {
                //自动运行时先询问，手动运行时直接下载
                if (Program.RunType == "Manual" || new HasNewFile().ShowDialog() == DialogResult.OK)
                {
                    Download dl = new Download();
                    dl.StartPosition = FormStartPosition.CenterScreen;
                    dl.ShowDialog();
                }
            }
            this.Close();
        }
    }
}
