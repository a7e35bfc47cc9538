/*
 * Checks the branches under the jobs: the Yes start-up answer, the version gate, Menu.txt
 * handling, several licence files, and removal of an old menu from another folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RegClass.Tests
{
    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests : AddInTest
    {
        [Fact]
        public void StartUpYesStoresOneAndChecksTheLicence()
        {
            Dialogs.Answer(DialogResult.Yes);
            Start();

            Assert.Equal("1", Stored());
            // Texts[1] is the second dialog, the licence result, after the settings dialog.
            Assert.Contains("No valid Land4 license file found.", Dialogs.Texts[1]);
            Assert.Equal(1, Acad.GetSystemVariable("MENUBAR"));
        }

        [Fact]
        public void OldAutoCadMarksTheLicenceInvalidAndUnloadsALoadedMenu()
        {
            // Set before Start so start-up sees it; validity is then reset to 0 even though it was
            // set to 1.
            Acad.SetSystemVariable("ACADVER", "23.1s (LMS Tech)");
            RLMLicense.SetLicenseValid(1);
            Start("1");
            Assert.Equal(0, RLMLicense.GetLicenseData());

            CopyMenus();
            Host.Run(@"CUILOAD " + MenuFolder + @"\land4dk.cuix");
            Assert.Contains("can be loaded into AutoCAD 2022 or higher", Output.ToString());
            Assert.Empty(Registered);
            // The refusal goes to the command line only, with no dialog.
            Assert.Empty(Dialogs.Texts);
        }

        [Fact]
        public void MenuloadConsumesMenuTxt()
        {
            Start("0");
            CopyMenus();
            File.WriteAllText(MenuTxt, "");
            Host.Run(@"MENULOAD " + MenuFolder + @"\land4dk.mnu");

            Assert.False(File.Exists(MenuTxt));
            Assert.Contains("Menu.txt file is deleted", Log);
        }

        [Fact]
        public void SeveralLicenceFilesAreNotChecked()
        {
            WriteLicense("a.lic", "LICENSE land4 L4AD 1.0 31-dec-2027 1");
            WriteLicense("b.lic", "LICENSE land4 L4AD 1.0 31-dec-2027 1");
            Start("0");

            // Two .lic files stop the check before any checkout.
            Assert.False(LandClass.CheckLicense());
            Assert.Contains("More than one Land4 license file found in directory.", Dialogs.Texts.Single());
        }

        [Fact]
        public void LL4RemovesAnOldVersionMenuFromAnotherFolder()
        {
            string old = @"\old\land4425";
            Register("land4dk.cuix");
            Register(old + @"\land4dk.cuix");
            Start("0");
            AcadApplication acadApplication = (AcadApplication)Acad.AcadApplication;
            acadApplication.Preferences.Files.SupportPath += ";" + old;
            Acad.SetSystemVariable("TRUSTEDPATHS", old);
            HoldLicense();
            // Answering N leaves the stored "0" unchanged.
            Type("N");
            Host.Run("LL4");
            Assert.Equal("0", Stored());

            Type("Y");
            Host.Run("LL4");
            // The bare entry and the one from the old folder are both removed, and the old folder
            // leaves both path lists.
            Assert.Equal(new[] { MenuEntry("dk") }, Registered);
            Assert.DoesNotContain(old, SupportPath);
            Assert.DoesNotContain(old, (string)Acad.GetSystemVariable("TRUSTEDPATHS"));
        }
    }
}
