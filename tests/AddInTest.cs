/*
 * Gives each xUnit test a clean add-in session and a set of helpers for driving and inspecting it.
 * The constructor deletes leftover licence files and Menu.txt and resets the AutoCAD session. It
 * also resets private LandClass statics by reflection and redirects Console into Output; Dispose
 * undoes the redirection and removes UserData. Helpers write licence files, register partial
 * menus, store and read the LoadLand4 profile setting and queue console answers, while Dialogs
 * closes modal forms with queued results. Parallel runs are disabled because this state is
 * process-wide: console, culture, an environment variable and static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Host;
using Reprise;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegClass.Tests
{
    /// <summary>
    /// Each test starts from its own LocalApplicationData, the Danish culture, an add-in folder
    /// with no licence file or Menu.txt, a new AutoCAD session and the add-in's state as loaded.
    /// </summary>
    public abstract class AddInTest : IDisposable
    {
        /// <summary>
        /// Captured once, before any test redirects Console, so Dispose can put the real writer
        /// back.
        /// </summary>
        static readonly TextWriter console = Console.Out;

        protected readonly StringWriter Output = new StringWriter();
        protected readonly Dialogs Dialogs = new Dialogs();
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives every test its own folder, so
        /// one test's log, profile data or menus never reach another.
        /// </summary>
        protected readonly string UserData = @"\tmp\regclass-tests\" + Guid.NewGuid().ToString("N");
        protected readonly string MenuFolder;
        protected readonly string MenuTxt = LandClass.currentPath + @"\Menu.txt";
        protected AcadHost Host;

        protected AddInTest()
        {
            MenuFolder = UserData + @"\Land4425\Menu";
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so the add-in's
            // per-user files, including the log that Log reads, land under UserData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserData);
            CultureInfo.CurrentCulture = new CultureInfo("da-DK");
            // Append adds Menu.txt to the list of *.lic files so one loop clears both. File.Delete
            // does nothing for a file that is absent.
            foreach (string file in Directory.GetFiles(LandClass.currentPath, "*.lic").Append(MenuTxt))
            {
                File.Delete(file);
            }
            Acad.Reset();
            // The field is an nint, so the zero must be boxed as nint; a boxed int would make
            // SetValue throw. Tests treat 0 as no handle held.
            SetStatic("license", (nint)0);
            SetStatic("isStartUp", true);
            SetStatic("status", -1);
            LandClass.AcadVersion = 1;
            LandClass.LicenseOk = false;
            LandClass.company = "";
            RLMLicense.SetLicenseValid(0);
            Console.SetOut(Output);
        }

        /// <summary>
        /// Only UserData is removed here; licence files and Menu.txt in the add-in folder are
        /// cleared by the next test's constructor.
        /// </summary>
        public void Dispose()
        {
            Dialogs.Dispose();
            Console.SetOut(console);
            Directory.Delete(UserData, true);
        }

        /// <summary>
        /// Throws FileNotFoundException if the add-in has written no log yet.
        /// </summary>
        protected string Log => File.ReadAllText(UserData + @"\Land4425Log.txt");

        /// <summary>
        /// Reopens the main customization file on each read, so it shows what was last saved rather
        /// than a cached list.
        /// </summary>
        protected static List<string> Registered => new CustomizationSection(Acad.GetSystemVariable("MENUNAME") + ".cuix").PartialCuiFiles;

        protected static string SupportPath => ((AcadApplication)Acad.AcadApplication).Preferences.Files.SupportPath;

        protected static nint License => (nint)typeof(LandClass).GetField("license", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Stores the load setting when one is given, then loads the add-in as the host does.
        /// </summary>
        protected void Start(string setting = null)
        {
            if (setting != null)
            {
                // Stored before loading so the start-up path finds it; with null nothing is
                // written and start-up asks through its dialog.
                Profile().CreateSubsection("Land4425Settings").WriteProperty("LoadLand4", setting);
            }
            Host = new AcadHost(typeof(LandClass).Assembly);
        }

        protected static IConfigurationSection Profile()
        {
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.UserConfigurationManager.OpenCurrentProfile();
        }

        protected static string Stored()
        {
            return (string)Profile().OpenSubsection("Land4425Settings").ReadProperty("LoadLand4", "");
        }

        protected static void WriteLicense(string name, params string[] lines)
        {
            File.WriteAllLines(LandClass.currentPath + @"\" + name, lines);
        }

        /// <summary>
        /// Sets what a granted checkout sets: a handle held from the licence server, whose status
        /// the stand-in gives as refused.
        /// </summary>
        protected static nint HoldLicense()
        {
            nint license = RLM.rlm_checkout(0, "L4AD", "1.0", 1);
            // Writing the handle into the private field makes the add-in behave as if a checkout
            // were held; it is returned so tests can compare it later.
            SetStatic("license", license);
            return license;
        }

        protected static void Type(string answer)
        {
            // The trailing newline ends the line the prompt reads. Each call replaces standard
            // input, so only the next prompt gets this answer.
            Console.SetIn(new StringReader(answer + "\n"));
        }

        protected string MenuEntry(string language)
        {
            // The whole path is lower-cased so it equals what Registered returns; for "dk" it ends
            // in \land4425\menu\land4dk.cuix.
            return (MenuFolder + @"\land4" + language + ".cuix").ToLowerInvariant();
        }

        protected static void Register(string menu)
        {
            CustomizationSection main = new CustomizationSection(Acad.GetSystemVariable("MENUNAME") + ".cuix");
            // Appends without checking for duplicates, and saves so that Registered and the add-in
            // see the entry.
            main.PartialCuiFiles.Add(menu);
            main.Save();
        }

        protected void CopyMenus()
        {
            Directory.CreateDirectory(MenuFolder);
            // File.Copy without overwrite throws if a file already exists, so call this before
            // anything else writes into MenuFolder.
            foreach (string file in Directory.GetFiles(Path.Combine(LandClass.currentPath, "Menu")))
            {
                File.Copy(file, MenuFolder + @"\" + Path.GetFileName(file));
            }
        }

        static void SetStatic(string name, object value)
        {
            // GetField returns null for an unknown name, and the call then throws
            // NullReferenceException.
            typeof(LandClass).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }

    /// <summary>
    /// Answers the dialogs that open on the test's thread, in turn with the queued answers and
    /// then with Cancel, and keeps the text of each.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        readonly Queue<DialogResult> answers = new Queue<DialogResult>();
        /// <summary>
        /// A Windows Forms timer ticks on the creating thread's message loop, so it fires while a
        /// modal dialog pumps messages on the test thread.
        /// </summary>
        readonly Timer timer = new Timer();

        public Dialogs()
        {
            timer.Interval = 100;
            timer.Tick += AnswerOpenForm;
            timer.Start();
        }

        public List<string> Texts { get; } = new List<string>();

        public void Answer(params DialogResult[] results)
        {
            foreach (DialogResult result in results)
            {
                answers.Enqueue(result);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        void AnswerOpenForm(object sender, EventArgs e)
        {
            // Only visible forms count. Setting DialogResult hides a modal form, so the next tick
            // does not answer the same form twice.
            Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (form != null)
            {
                Texts.Add(TextOf(form));
                // Assigning DialogResult to a form shown with ShowDialog ends its modal loop with
                // that value.
                form.DialogResult = answers.Count > 0 ? answers.Dequeue() : DialogResult.Cancel;
            }
        }

        static string TextOf(Control control)
        {
            // Recurses through child controls; a form titled "T" holding one label "M" gives
            // "T\nM\n", so assertions can look for text in labels.
            return control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(TextOf));
        }
    }
}
