using System;
using System.IO;
using System.Reflection;
using System.Resources;
using NUnit.Framework;

namespace CyteTia.Tests
{
    /// <summary>
    /// Points Program's settings at a temporary folder (LocalAppData, its Update and Backup folders and
    /// CyteTia.ini) and sets the built-in strings as Program.Main does. Tests run under MONO_IOMAP=all, as
    /// the program does, so the program's '\' paths reach the temporary folder. Mono's registry store is kept
    /// beside the tests (Mono reads MONO_REGISTRY_PATH once, at the first registry call).
    /// </summary>
    public abstract class UpdaterFixture
    {
        protected string Root;

        static UpdaterFixture()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestContext.CurrentContext.TestDirectory, "registry"));
        }

        [SetUp]
        public void SetUpFolders()
        {
            Root = Path.Combine(Path.GetTempPath(), "CyteTia.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Program.LocalAppData = Root;
            Program.UpdatePath = @"\Update\";
            Program.BackupPath = @"\Backup\";
            Program.IniFile = Root + @"\CyteTia.ini";
            Program.LanguageFile = "";
            Program.FileVersionXMLName = "FileVersion.xml";
            Program.NeedUpdateFileList.Clear();
            Program.TotalLength = 0;
            Program.UpdateFileCount = 0;
            Program.RM = new ResourceManager(@"CyteTia.Properties.Language.ENG", typeof(Program).Assembly);
        }

        [TearDown]
        public void DeleteFolders()
        {
            Directory.Delete(Root, true);
        }

        protected string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected static DownloadFile NewFile(string name, string version, string path, long size)
        {
            return new DownloadFile { Name = name, Version = version, RelativePath = "AppPath", Path = path, Method = "InPlace", Size = size };
        }

        protected static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(target is Type ? null : target, args);
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        protected static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
