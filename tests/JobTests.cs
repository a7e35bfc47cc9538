/*
 * Runs each add-in command, start-up path and event through AcadHost against the clean state set
 * up by AddInTest. Each test then checks the stored LoadLand4 value, the registered partial menus,
 * console output, the log file and the captured dialog texts. A test chooses the licence branch
 * with the .lic lines it writes, with HoldLicense, which fills the private handle, and with
 * RLMLicense.SetLicenseValid. Console answers are queued with Type before each prompting command,
 * and dialog answers with Dialogs.Answer before Start.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RegClass.Tests
{
    /// <summary>
    /// One test for each job of the add-in, run as the host example runs it.
    /// </summary>
    public class JobTests : AddInTest
    {
        [Fact]
        public void StartUpAsksOnceAndNoStoresZeroWithoutCheck()
        {
            WriteLicense("land4.lic", "LICENSE land4 L4AD 1.0 31-dec-2027 1");
            Dialogs.Answer(DialogResult.No);
            // The second Start after Acad.Reset reads the stored "0", so Single proves the
            // settings dialog opened only once. The absent rlm_init shows no check ran even though
            // a licence file exists.
            Start();
            Acad.Reset();
            Start();

            Assert.Contains("Land4 settings dialog box", Dialogs.Texts.Single());
            Assert.Equal("0", Stored());
            Assert.DoesNotContain("rlm_init", Log);
            Assert.Equal(1, Acad.GetSystemVariable("MENUBAR"));
            Assert.Equal(1, Acad.GetSystemVariable("FILEDIA"));
        }

        [Fact]
        public void StartUpWithOneChecksAndUnloadsOnRefusal()
        {
            WriteLicense("land4.lic", "LICENSE land4 L4AD 1.0 31-dec-2027 1");
            Register(MenuEntry("dk"));
            // Setting "1" makes start-up run the check; the in-use dialog follows, and the menu
            // registered beforehand is removed.
            Start("1");

            Assert.Contains("All Land4 licenses in the license file are in use.", Dialogs.Texts.Single());
            Assert.False(LandClass.LicenseOk);
            Assert.Empty(Registered);
        }

        [Fact]
        public void CheckLicenseLispAnswersByValidity()
        {
            Start("0");
            // Both results come from the same load, so the LISP function reads validity on each
            // call rather than once at start-up.
            Assert.Equal(-1, Host.Run("(CheckLicense)"));
            RLMLicense.SetLicenseValid(1);
            Assert.Equal(2, Host.Run("(CheckLicense)"));
        }

        [Fact]
        public void LinfoSaysThereIsNoLicence()
        {
            Start("0");
            Host.Run("LINFO");
            Assert.Contains("There is no valid license.", Dialogs.Texts.Single());
        }

        [Fact]
        public void LL4FlipsTheSettingAndLoadsOrUnloadsTheMenu()
        {
            Start("0");
            HoldLicense();
            // A user's own land4dk.mnu is placed first; the first LL4 copies the menus around it
            // and keeps its "mine" content.
            Directory.CreateDirectory(MenuFolder);
            File.WriteAllText(MenuFolder + @"\land4dk.mnu", "mine");
            Type("Y");
            Host.Run("LL4");
            Assert.Equal("1", Stored());
            Assert.Equal(8, Directory.GetFiles(MenuFolder).Length);
            Assert.Equal("mine", File.ReadAllText(MenuFolder + @"\land4dk.mnu"));
            Assert.Equal(new[] { MenuEntry("dk") }, Registered);

            // Type is needed again because each call supplies only one answer.
            Type("Y");
            Host.Run("LL4");
            Assert.Equal("0", Stored());
            Assert.Contains("MENUUNLOAD", Output.ToString());
            Assert.Empty(Registered);

            // With Menu.txt present, LL4 replaces the existing land4dk.mnu instead of keeping it,
            // and consumes Menu.txt.
            File.WriteAllText(MenuTxt, "");
            Type("Y");
            Host.Run("LL4");
            Assert.Equal("", File.ReadAllText(MenuFolder + @"\land4dk.mnu"));
            Assert.False(File.Exists(MenuTxt));
        }

        [Fact]
        public void UnloadLicDeletesTheLicenceChecksInAndUnloads()
        {
            Start("0");
            // Without any .lic file the command only reports this and changes nothing.
            Host.Run("UNLOADLIC");
            Assert.Contains("No license files found in application directory.", Output.ToString());

            WriteLicense("land4.lic", "LICENSE land4 L4AD 1.0 31-dec-2027 1");
            Register(MenuEntry("dk"));
            HoldLicense();
            Host.Run("UNLOADLIC");
            Assert.False(File.Exists(LandClass.currentPath + @"\land4.lic"));
            Assert.Equal((nint)0, License);
            Assert.Empty(Registered);
        }

        [Fact]
        public void MenuLoadedWithoutLicenceIsCheckedUnloadedAndItsPathsRemoved()
        {
            Start("0");
            CopyMenus();
            // Loading the menu by CUILOAD without a licence triggers the check from the load
            // itself. The add-in then unloads the menu and removes its folder from the support and
            // trusted paths.
            Host.Run(@"CUILOAD " + MenuFolder + @"\land4dk.cuix");

            Assert.Contains("No valid Land4 license file found.", Dialogs.Texts.Single());
            Assert.Contains("can't be loaded due to a problem with a license file", Output.ToString());
            Assert.Empty(Registered);
            Assert.DoesNotContain(LandClass.currentPath, SupportPath);
            Assert.DoesNotContain(LandClass.currentPath, (string)Acad.GetSystemVariable("TRUSTEDPATHS"));
        }

        [Fact]
        public void LangstdLoadsTheLanguageMenuUnlessOneIsLoaded()
        {
            Start("0");
            CopyMenus();
            HoldLicense();
            Register("land4dk.cuix");
            // A lock-mode change carrying the langstd text, followed by queued commands, leaves
            // the registration unchanged.
            Acad.DocumentManager.RaiseLockModeChanged("(langstd \"SE\")", DocumentLockMode.ProtectedAutoWrite);
            Acad.DocumentManager.MdiActiveDocument.RunQueuedCommands();
            Assert.Equal(new[] { "land4dk.cuix" }, Registered);

            // The bare land4dk.cuix entry does not block this load. Only once an entry from
            // MenuFolder exists is the UK menu refused.
            Host.Run("(langstd \"SE\")");
            Assert.Equal(new[] { "land4dk.cuix", MenuEntry("se") }, Registered);

            Host.Run("(langstd \"UK\")");
            Assert.Equal(new[] { "land4dk.cuix", MenuEntry("se") }, Registered);
            Assert.Contains("Customization file already loaded.", Output.ToString());
        }

        [Fact]
        public void NewDrawingGetsThePathsTheWatchAndTheLicenceRecord()
        {
            Start("0");
            Host.Run("NEW");
            Host.Run("NEW");
            // This Assert.Single overload counts elements equal to the value, so two NEW commands
            // still leave one copy of the folder in each path list.
            Assert.Single(SupportPath.Split(';'), LandClass.currentPath);
            Assert.Single(((string)Acad.GetSystemVariable("TRUSTEDPATHS")).Split(';'), LandClass.currentPath);

            HoldLicense();
            RLMLicense.SetLicenseValid(1);
            Host.Run("NEW");
            Database database = Acad.DocumentManager.MdiActiveDocument.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBDictionary named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                Xrecord record = (Xrecord)transaction.GetObject(named.GetAt("RLM"), OpenMode.ForRead);
                // With a handle held and validity 1, a new drawing gets an RLM Xrecord in its
                // named objects dictionary holding START, 1, END.
                Assert.Equal(new object[] { "START", 1, "END" }, record.Data.Select(value => value.Value));
            }

            CopyMenus();
            Host.Run(@"CUILOAD " + MenuFolder + @"\land4dk.cuix");
            Assert.True(LandClass.LicenseOk);
        }

        [Fact]
        public void LicenceCheckTriesProductsInOrderAndEndsRefused()
        {
            WriteLicense("land4.lic",
                "LICENSE land4 L4AD 1.0 15-jan-2027 1 CUSTOMER Acme",
                "LICENSE land4 L4AD-STUDENT 1.0 01-jan-2027 1",
                "LICENSE land4 L4AD-GS 1.0 01-jan-2027 1",
                "LICENSE land4 L4AD-DEMO 1.0 01-jan-2027 1",
                "LICENSE land4 L4AD-X 1.0 01-jun-2030 1",
                "LICENSE land4 L4AD 1.0 15-jan-2027 1");
            Start("0");

            Assert.False(LandClass.CheckLicense());
            // The log shows an order different from the file's: L4AD is tried once though listed
            // twice, and L4AD-GS is never tried. The company still comes from the CUSTOMER field
            // on the first line.
            Assert.Equal(new[] { "L4AD-X", "L4AD", "L4AD-DEMO", "L4AD-STUDENT" },
                Regex.Matches(Log, @"Checkout of product: (\S+);").Cast<Match>().Select(match => match.Groups[1].Value));
            Assert.Equal("Acme", LandClass.company);
            Assert.Contains("All Land4 licenses in the license file are in use.", Dialogs.Texts.Single());
            Assert.Equal(0, RLMLicense.GetLicenseData());
            Assert.Equal((nint)0, License);
        }

        [Fact]
        public void HeartbeatWithBadHealthChecksTheLicenceIn()
        {
            Start("0");
            HoldLicense();
            LandClass.LicenseOk = true;
            RLMLicense.SetLicenseValid(1);
            // The private handler is bound to the shared static timer, which then ticks every 50
            // ms.
            ElapsedEventHandler beat = (ElapsedEventHandler)typeof(LandClass)
                .GetMethod("sendHeartbeat", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(ElapsedEventHandler));
            LandClass.timer.Interval = 50;
            LandClass.timer.Elapsed += beat;
            LandClass.timer.Enabled = true;
            // Polls for up to 100 × 50 ms, about five seconds, until the handle is released.
            for (int i = 0; i < 100 && License != 0; i++)
            {
                Thread.Sleep(50);
            }
            // Set back to 60000 ms so the static timer does not keep ticking at 50 ms during later
            // tests.
            LandClass.timer.Interval = 60000;

            Assert.Equal((nint)0, License);
            // The heartbeat stops the timer itself as well as checking the licence in.
            Assert.False(LandClass.timer.Enabled);
            Assert.False(LandClass.LicenseOk);
            Assert.Equal(0, RLMLicense.GetLicenseData());
            Assert.Contains("Heartbeat problem", Log);
        }

        [Fact]
        public void QuitKeepsARefusedLicenceAndTerminateUnhooksDrawings()
        {
            Start("0");
            nint held = HoldLicense();
            // Quit leaves the held handle in place.
            Host.Quit();
            Assert.Equal(held, License);

            // After Quit, a new drawing no longer gets the add-in folder in its support or trusted
            // paths.
            Host.Run("NEW");
            Assert.DoesNotContain(LandClass.currentPath, SupportPath);
            Assert.Equal("", Acad.GetSystemVariable("TRUSTEDPATHS"));
        }
    }
}
