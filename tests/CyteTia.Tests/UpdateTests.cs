/*
 * Checks that Update's version check keeps only files not already installed with the same version
 * and path, and lowers the total size by the skipped ones.
 */
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace CyteTia.Tests
{
    public class UpdateTests : UpdaterFixture
    {
        [Test]
        public void OnlyFilesWhoseVersionDiffersFromTheInstalledListGoOn()
        {
            DownloadFile same = NewFile("a.dll", "6.0.1", @"\Plugins", 10);
            DownloadFile changed = NewFile("b.dll", "6.0.2", "", 20);
            DownloadFile added = NewFile("c.dll", "6.0.1", "", 40);
            Program.NeedUpdateFileList.AddRange(new[] { same, changed, added });
            Program.TotalLength = 70;
            Program.FileVersionXMLName = "CyteTia.Tests.FileVersion.xml";
            // The check reads from Application.StartupPath, not Root, so the list is written there
            // and deleted afterwards.
            string installed = Application.StartupPath + "/" + Program.FileVersionXMLName;

            // The constructor alone runs the check. Disposing without showing means Load, and so
            // the download, never runs.
            new Update().Dispose();
            Assert.That(Program.UpdateFileCount, Is.EqualTo(3), "no installed list: every file is new");
            Assert.That(Program.TotalLength, Is.EqualTo(70));

            File.WriteAllText(installed, "<FileList ProductName=\"Product\"><Update>" +
                "<file Name=\"a.dll\" Version=\"6.0.1\" Path=\"/Plugins\" /><file Name=\"b.dll\" Version=\"6.0.1\" Path=\"\" />" +
                "</Update></FileList>");
            try
            {
                new Update().Dispose();
            }
            finally
            {
                File.Delete(installed);
            }
            // a.dll matches even though its path is "/Plugins" on one side and "\Plugins" on the
            // other, b.dll differs in version, and c.dll is not listed. Only a.dll's 10 bytes
            // leave the 70, giving 60.
            Assert.That(new[] { same.CanUpdate, changed.CanUpdate, added.CanUpdate }, Is.EqualTo(new[] { false, true, true }));
            Assert.That(Program.UpdateFileCount, Is.EqualTo(2));
            Assert.That(Program.TotalLength, Is.EqualTo(60));
        }
    }
}
