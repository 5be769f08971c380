/*
 * Checks that the dialog's don't-show-again box starts from CheckByLaunch in CyteTia.ini and
 * writes its state straight back.
 */
using System.Windows.Forms;
using NUnit.Framework;

namespace CyteTia.Tests
{
    public class HasNewFileTests : UpdaterFixture
    {
        [Test]
        public void DontShowAgainBox_IsKeptInCheckByLaunch()
        {
            Write("CyteTia.ini", "[Common]\r\nCheckByLaunch=1\r\n");
            using (HasNewFile dialog = new HasNewFile())
            {
                CheckBox box = (CheckBox)Field(dialog, "CheckByLaunch");
                Assert.That(box.Checked, Is.True);

                // Unchecking alone, with no OK or close, is expected to store "0".
                box.Checked = false;
                Assert.That(Program.GetUpdateData("Common", "CheckByLaunch", Program.IniFile), Is.EqualTo("0"));
            }
        }
    }
}
