/*
 * Exercises the Download form against a sample update read from a file URL inside the temporary
 * folder. The tests cover fetching, failing, covering files into the program folder, restoring
 * them and the whole click-through run. Private fields and methods are reached by reflection, so
 * renaming oThread, pBarThread, WorkInfo, AppPath or the called methods breaks these tests. Each
 * test starts from the two 10-byte files that ServeSampleUpdate places on top of the fixture's
 * fresh folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using NUnit.Framework;

namespace CyteTia.Tests
{
    public class DownloadTests : UpdaterFixture
    {
        private DownloadFile readMe, plugin;

        [SetUp]
        public void ServeSampleUpdate()
        {
            Write("server/Update/6.0.1/ReadMe.txt", "new readme");
            Write("server/Update/6.0.1/Plugins/Plugin.txt", "new plugin");
            Directory.CreateDirectory(Root + "/Update");
            // The local server folder is given as a file URI, so downloads read straight from disk
            // under Root/server/Update/6.0.1.
            Program.DownloadUrl = new Uri(Root + "/server/").AbsoluteUri;
            Program.ServerUpdateFolder = "Update";
            Program.UpdateFolder = "6.0.1";
            // Each size matches its text, since "new readme" and "new plugin" are 10 characters
            // each, so the size check passes unless a test changes it. The two sizes sum to the
            // TotalLength of 20.
            readMe = NewFile("ReadMe.txt", "6.0.1", "", 10);
            readMe.Method = "Copy";
            // The "\Plugins" path is kept under the update folder, where the first test expects
            // Plugins/Plugin.txt.
            plugin = NewFile("Plugin.txt", "6.0.1", @"\Plugins", 10);
            Program.NeedUpdateFileList.AddRange(new[] { readMe, plugin });
            Program.TotalLength = 20;
            Program.UpdateFileCount = 2;
        }

        [Test]
        public void Download_FetchesEveryFileIntoTheUpdateFolderUpTo100Percent()
        {
            Download form = new Download();
            form.Show();
            // Both worker threads are read from private fields so the test can wait on them.
            // Joining with limits and aborting on timeout stops a stuck download from hanging the
            // test run.
            Thread download = (Thread)Field(form, "oThread"), progress = (Thread)Field(form, "pBarThread");
            bool ended = download.Join(20000) && progress.Join(5000);
            if (!ended)
            {
                download.Abort();
                progress.Abort();
            }
            form.Hide();

            Assert.That(ended, Is.True, "the download waits for 100% for ever");
            Assert.That(((Label)Field(form, "WorkInfo")).Text, Is.EqualTo(Program.GetWindowText("StringTable", "WorkInfo2")));
            Assert.That(((Label)Field(form, "PercentOfDownload")).Text, Is.EqualTo("100%"));
            Assert.That(File.ReadAllText(Root + "/Update/ReadMe.txt"), Is.EqualTo("new readme"));
            Assert.That(File.ReadAllText(Root + "/Update/Plugins/Plugin.txt"), Is.EqualTo("new plugin"));
        }

        [TestCase("wrong size")]
        [TestCase("missing file")]
        public void Download_EndsInDownloadFileFail(string fault)
        {
            // A size one byte over the served file's 10, or a file gone from the server, must each
            // end with the failure text.
            if (fault == "wrong size")
                plugin.Size = 11;
            else
                File.Delete(Root + "/server/Update/6.0.1/Plugins/Plugin.txt");
            Download form = new Download();

            // Called directly on the unshown form, so the download runs on this thread and the
            // labels are already set when it returns.
            form.StartDownloadUpdateFile();

            Assert.That(((Label)Field(form, "WorkInfo")).Text, Is.EqualTo(Program.GetWindowText("StringTable", "DownloadFileFail")));
            // On failure, the cancel button is expected to read Close instead.
            Assert.That(((Button)Field(form, "CancelDownload")).Text, Is.EqualTo(Program.GetWindowText("StringTable", "IDS_CLOSE")));
        }

        /// <summary>The program folder and the downloaded sample update in the update folder.</summary>
        private Download DownloadedSampleUpdate()
        {
            Write("App/ReadMe.txt", "old readme");
            Write("App/Plugins/Plugin.txt", "old plugin");
            Write("App/CyteTia.exe", "old updater");
            Write("App/Helper.exe", "helper");
            Write("Update/ReadMe.txt", "new readme");
            Write("Update/Plugins/Plugin.txt", "new plugin");
            // CyteTia.exe sits in the update folder but not in NeedUpdateFileList, which holds
            // only ReadMe.txt and Plugin.txt.
            Write("Update/CyteTia.exe", "new updater");
            Download form = new Download();
            // AppPath is set by reflection to point the form at the sample program folder instead
            // of its own.
            SetField(form, "AppPath", Root + @"\App\");
            return form;
        }

        /// <summary>Backs up the program folder's .exe files, covers the downloaded files into place and puts back
        /// the backed-up files that the update did not replace, as Download.StartCoverUpdateFile does.</summary>
        private Download ApplySampleUpdate()
        {
            Download form = DownloadedSampleUpdate();
            Call(form, "BackupFile", Root + @"\App\", Root + @"\Backup\", ".exe");
            Call(form, "CoverFile", Root + @"\Update\", Program.NeedUpdateFileList);
            Call(form, "RecoverFile", Root + @"\Backup\", Root + @"\App\", false);
            return form;
        }

        [Test]
        public void Apply_CoversTheFilesIntoPlaceAndWritesTheInstalledVersionList()
        {
            Download form = ApplySampleUpdate();
            // CreateXmlFile writes FileVersion.xml into the program folder from the same list the
            // cover step used.
            form.CreateXmlFile(Program.NeedUpdateFileList, Root + @"\App\");

            Assert.That(File.ReadAllText(Root + "/App/ReadMe.txt"), Is.EqualTo("new readme"));
            Assert.That(File.ReadAllText(Root + "/App/Plugins/Plugin.txt"), Is.EqualTo("new plugin"));
            Assert.That(File.ReadAllText(Root + "/App/Helper.exe"), Is.EqualTo("helper"));
            // the running updater is renamed, not overwritten
            Assert.That(File.ReadAllText(Root + "/App/CyteTia.exe"), Is.EqualTo("new updater"));
            Assert.That(File.ReadAllText(Root + "/App/CyteTia_N.exe"), Is.EqualTo("old updater"));
            // Files overwritten by CoverFile are expected in Backup, and the update folder is
            // expected to be emptied.
            Assert.That(File.ReadAllText(Root + "/Backup/ReadMe.txt"), Is.EqualTo("old readme"));
            Assert.That(File.ReadAllText(Root + "/Backup/Plugins/Plugin.txt"), Is.EqualTo("old plugin"));
            Assert.That(Directory.GetFiles(Root + "/Update", "*", SearchOption.AllDirectories), Is.Empty);

            XmlDocument installed = new XmlDocument();
            installed.Load(Root + "/App/FileVersion.xml");
            XmlNodeList files = installed.SelectNodes("/FileList/Update/file");
            Assert.That(files.Count, Is.EqualTo(2));
            Assert.That(((XmlElement)files[1]).GetAttribute("Name"), Is.EqualTo("Plugin.txt"));
            Assert.That(((XmlElement)files[1]).GetAttribute("Version"), Is.EqualTo("6.0.1"));
            // The stored Path is expected with forward slashes: "/Plugins" from the "\Plugins"
            // given in setup.
            Assert.That(((XmlElement)files[1]).GetAttribute("Path"), Is.EqualTo("/Plugins"));
        }

        [Test]
        public void Restore_PutsTheBackedUpFilesBack()
        {
            Download form = ApplySampleUpdate();

            // With true, RecoverFile is expected to put every backed-up file back, including
            // ReadMe.txt and Plugin.txt saved by the cover step, and to leave Backup empty.
            Call(form, "RecoverFile", Root + @"\Backup\", Root + @"\App\", true);

            Assert.That(File.ReadAllText(Root + "/App/ReadMe.txt"), Is.EqualTo("old readme"));
            Assert.That(File.ReadAllText(Root + "/App/Plugins/Plugin.txt"), Is.EqualTo("old plugin"));
            Assert.That(File.ReadAllText(Root + "/App/CyteTia.exe"), Is.EqualTo("old updater"));
            Assert.That(Directory.GetFiles(Root + "/Backup", "*", SearchOption.AllDirectories), Is.Empty);
        }

        /// <summary>Clicks the button that reads "Update" once the download is done, answers OK to each message
        /// box and waits until covering has ended.</summary>
        private void ClickUpdate(Download form)
        {
            Write("CyteTia.ini", "[Common]\r\nAppNumber=0\r\n");
            Program.UpdateFileCount = 3; // the sample update's three files, CyteTia.exe among them
            // Forcing the Success state makes the click take the apply branch without running a
            // download.
            SetField(form, "stateOfDownLoad", StateOfDownLoad.Success_DownLoad);
            Call(form, "CancelDownload_Click", form, EventArgs.Empty);
            Thread apply = (Thread)Field(form, "oThread");
            // The thread is made a background thread so that one stuck past the wait does not keep
            // the test process alive.
            apply.IsBackground = true;
            // Polls every 100 ms for up to 30 seconds, closing each open message box, found by its
            // type name, on its own UI thread through Invoke, which stands for pressing OK.
            for (int waited = 0; apply.IsAlive && waited < 30000; waited += 100)
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    box.Invoke(new MethodInvoker(box.Close));
                Thread.Sleep(100);
            }
            Assert.That(apply.IsAlive, Is.False, "covering never ends");
        }

        [Test]
        public void Apply_RecordsTheVersionFromExecuteIniInTheRegistry()
        {
            Download form = DownloadedSampleUpdate();
            Write("App/LUTRAY.ini", "[RenvoRia]\r\nProductName=CyteTiaTest\r\n");
            Write("App/Execute.ini", "[Version]\r\nVersion=6.0.1.100\r\n");
            try
            {
                ClickUpdate(form);

                Assert.That(((Label)Field(form, "WorkInfo")).Text, Is.EqualTo(Program.GetWindowText("StringTable", "UpdateSuccess")));
                Assert.That(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RenvoRia\CyteTiaTest").GetValue("Version"), Is.EqualTo("6.0.1"));
            }
            finally
            {
                // Passing false lets cleanup run even if the key was never created.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\RenvoRia\CyteTiaTest", false);
            }
            Assert.That(File.ReadAllText(Root + "/App/ReadMe.txt"), Is.EqualTo("new readme"));
            Assert.That(File.Exists(Root + "/App/FileVersion.xml"), Is.True);
            Assert.That(Directory.GetFiles(Root + "/Backup", "*", SearchOption.AllDirectories), Is.Empty);
        }

        [Test]
        public void Restore_WhenTheInstalledVersionListCannotBeWritten_PutsTheOldFilesBack()
        {
            Download form = DownloadedSampleUpdate();
            // A directory at the list's path makes writing FileVersion.xml fail. That failure must
            // set WorkInfo5 and roll every file back, Helper.exe included.
            Directory.CreateDirectory(Root + "/App/FileVersion.xml");

            ClickUpdate(form);

            Assert.That(((Label)Field(form, "WorkInfo")).Text, Is.EqualTo(Program.GetWindowText("StringTable", "WorkInfo5")));
            Assert.That(File.ReadAllText(Root + "/App/ReadMe.txt"), Is.EqualTo("old readme"));
            Assert.That(File.ReadAllText(Root + "/App/Plugins/Plugin.txt"), Is.EqualTo("old plugin"));
            Assert.That(File.ReadAllText(Root + "/App/Helper.exe"), Is.EqualTo("helper"));
        }
    }
}
