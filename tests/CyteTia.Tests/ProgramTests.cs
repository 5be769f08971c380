/*
 * Tests Program's static parts: reading the server file list for one product, window texts with
 * their built-in fallback, the registry version record, and how Main ends when started as a
 * separate Mono process. Like the other fixtures, it works against a fresh temporary folder for
 * each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using NUnit.Framework;

namespace CyteTia.Tests
{
    public class ProgramTests : UpdaterFixture
    {
        [Test]
        public void ConvertToList_TakesOnlyTheNamedProductsFiles()
        {
            // Only the Product entries count, so the Other product's 1000-byte file is skipped.
            // TotalLength is therefore 10 plus 32, which is 42, and UpdateFolder comes from the
            // matching Update element.
            string list = Write("FileVersion.xml",
                "<FileList>" +
                "<Update ProductName=\"Other\" UpdateFolder=\"9.0\">" +
                "<file Name=\"x.dll\" Version=\"9.0\" RelativePath=\"AppPath\" Path=\"\" Method=\"Copy\" Size=\"1000\" /></Update>" +
                "<Update ProductName=\"Product\" UpdateFolder=\"6.0.1\">" +
                "<file Name=\"a.dll\" Version=\"6.0.1\" RelativePath=\"AppPath\" Path=\"\" Method=\"Copy\" Size=\"10\" />" +
                "<file Name=\"b.txt\" Version=\"6.0.2\" RelativePath=\"AppPath\" Path=\"\\Plugins\" Method=\"InPlace\" Size=\"32\" />" +
                "</Update></FileList>");

            Call(typeof(Program), "ConvertToList", "Product", list, Program.NeedUpdateFileList);

            Assert.That(Program.UpdateFolder, Is.EqualTo("6.0.1"));
            Assert.That(Program.TotalLength, Is.EqualTo(42));
            Assert.That(Program.NeedUpdateFileList.Count, Is.EqualTo(2));
            DownloadFile b = (DownloadFile)Program.NeedUpdateFileList[1];
            Assert.That(new[] { b.Name, b.Version, b.Path, b.Method }, Is.EqualTo(new[] { "b.txt", "6.0.2", @"\Plugins", "InPlace" }));
            // New entries start with CanUpdate true, and Update's version check may clear it
            // later.
            Assert.That(b.CanUpdate, Is.True);
        }

        [Test]
        public void WindowText_ComesFromTheLanguageFileElseTheBuiltInStrings()
        {
            string[] keys = { "Cancel", "CancelUpdate", "CloseRunningAp", "ConnectTimeout", "CoverFileFail", "DoUpdate", "Download",
                "DownloadFileFail", "Finish", "HasNewFile", "IDS_CLOSE", "IDS_DONTSHOWMSGAGAIN", "IfCancelRecover", "IfCancelUpdate",
                "Later", "LoseUrl", "Title", "UpdateSuccess", "WorkInfo1", "WorkInfo2", "WorkInfo3", "WorkInfo4", "WorkInfo5" };
            foreach (string key in keys)
            {
                // The key is passed as the message so that a failing key is named in the output.
                Assert.That(Program.GetWindowText("StringTable", key), Is.Not.Empty, key);
            }
            // Download asks before closing another application by putting its name in place of the main one's
            Assert.That(Program.GetWindowText("StringTable", "CloseRunningAp"), Does.Contain("BizCard"));

            // A language file's value wins for the keys it holds. Later, absent from that file,
            // falls back to the ENG resource under "@Later".
            Program.LanguageFile = Write(@"Language/DEU/CyteTia.str", "[StringTable]\r\nTitle = Aktualisierung\r\n");
            Assert.That(Program.GetWindowText("StringTable", "Title"), Is.EqualTo("Aktualisierung"));
            Assert.That(Program.GetWindowText("StringTable", "Later"), Is.EqualTo(Program.RM.GetString("@Later")));
        }

        [Test]
        public void WriteReg_RecordsTheVersionInTheRegistryAndTurnsItselfOff()
        {
            Write("CyteTia.ini", "[Common]\r\nWriteReg=true\r\nProductName=Product\r\n" +
                "[WriteReg]\r\nVersion=6.0.1\r\nRegPath_32=SOFTWARE\\CyteTiaTest\r\nRegPath_64=SOFTWARE\\Wow6432Node\\CyteTiaTest\r\n");
            // The older value 6.0.0 is expected to be overwritten with the ini's 6.0.1.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CyteTiaTest").SetValue("Version", "6.0.0");
            try
            {
                Call(typeof(Program), "WriteReg");

                Assert.That(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyteTiaTest").GetValue("Version"), Is.EqualTo("6.0.1"));
                // After writing, the WriteReg switch is expected to read "false", so later runs
                // skip the write.
                Assert.That(Program.GetUpdateData("Common", "WriteReg", Program.IniFile), Is.EqualTo("false"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CyteTiaTest");
            }
        }

        [Test]
        public void Main_EndsQuietlyOnWrongArgumentsAndWhenAutoCannotReachTheServer()
        {
            // Binding to port 0 and then stopping the listener yields a port with nothing
            // listening, so the child's connections are refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The child reads its ini from RenvoRia/BizCard/6.0/Setting under its local data
            // folder, which StartProgram points at Root.
            Write(@"RenvoRia/BizCard/6.0/Setting/CyteTia.ini", "[Common]\r\nUpdatePath=\\Update\\\r\nBackupPath=\\Backup\\\r\n" +
                "XMLFileName=FileVersion.xml\r\nDownloadUrl=http://127.0.0.1:" + closedPort + "/\r\nServerUpdateFolder=Update\r\n");

            Assert.That(StartProgram("Auto X").WaitForExit(20000), Is.True, "wrong arguments");
            // With a wrong second argument, the program is expected to end before creating the
            // Update folder.
            Assert.That(Directory.Exists(Root + "/Update"), Is.False);

            Assert.That(StartProgram("Auto P").WaitForExit(20000), Is.True, "Auto, server unreachable");
            // An Auto run still creates Update and Backup before it fails to connect, then exits
            // without a message.
            Assert.That(Directory.Exists(Root + "/Update") && Directory.Exists(Root + "/Backup"), Is.True);

            // Manual waits on the ConnectTimeout message instead
            Process manual = StartProgram("Manual P");
            // Staying open for five seconds counts as waiting on the message, and the process is
            // then killed.
            bool ended = manual.WaitForExit(5000);
            if (!ended)
                manual.Kill();
            Assert.That(ended, Is.False, "Manual, server unreachable");
        }

        private Process StartProgram(string arguments)
        {
            // Runs the built assembly under the mono runtime. On Mono, the local application data
            // folder follows XDG_DATA_HOME, so setting it to Root keeps the child's files in the
            // temporary folder.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments);
            start.UseShellExecute = false;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Root;
            return Process.Start(start);
        }
    }
}
