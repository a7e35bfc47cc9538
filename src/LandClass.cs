/*
 * Connects an AutoCAD extension to RLM license checkout and to a culture-specific partial menu.
 * Initialize reads a per-user profile flag; when it is "1" on major version 24 or higher, it runs
 * CheckLicense, copies menu files from the add-in folder into a per-user Menu folder, removes
 * entries left by an older install and queues the menu load. Document events then watch MENULOAD,
 * MENUUNLOAD, CUI, CUILOAD and CUIUNLOAD, and when one ends CurrentDocument_CommandEnded checks a
 * license out if the menu is registered and none is held, or checks it in if the menu was removed.
 * The static license handle, LicenseOk and timer are shared state: a nonzero handle means a
 * checkout is held, and the 60-second timer polls its health. A Menu.txt marker in the add-in
 * folder forces the menu files to be recopied and the menu reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Reprise;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Acap = Autodesk.AutoCAD.ApplicationServices.Core.Application;



[assembly: ExtensionApplication(typeof(RegClass.LandClass))]

namespace RegClass
{
    /// <summary>
    /// Registered through the ExtensionApplication attribute above, so AutoCAD creates one
    /// instance, calls Initialize on load and Terminate on shutdown; all license and flag state
    /// lives in static fields shared with the static license helpers and the LISP function.
    /// </summary>
    public class LandClass : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Result of rlm_stat on the handle opened by the latest getLicenseStat call; checkoutStat
        /// reads it to choose between starting the heartbeat and checking in, and UnloadLic
        /// overwrites it with a health value.
        /// </summary>
        static int status = -1;
        /// <summary>
        /// Starts true; while it is true and the menu is not registered,
        /// CurrentDocument_CommandEnded does not check the license in, so an unload issued during
        /// startup keeps the checkout. Cleared when a menu command ends with the menu registered,
        /// when CUILOAD or MENUUNLOAD ends without it, or when RemoveLand4OldVersion finds the menu
        /// in this install's folders.
        /// </summary>
        static bool isStartUp = true;
        /// <summary>
        /// Major version parsed from the first two characters of ACADVER in Initialize; features
        /// are gated on 24 or higher. int.TryParse writes 0 on failure, so a non-numeric prefix
        /// lands below 24, as does the initial 1 when no document was open during Initialize.
        /// </summary>
        public static int AcadVersion = 1;

        /// <summary>
        /// True only while a checkout is treated as valid; the code that sets it also passes the
        /// same state to RLMLicense.SetLicenseValid as 1 or 0, so the helper and this flag agree.
        /// </summary>
        public static bool LicenseOk = false;
        /// <summary>
        /// Word after the CUSTOMER token in the current license file, read by GetCompanyName; shown
        /// in editor messages, license dialogs and LINFO, and cleared by UNLOADLIC.
        /// </summary>
        public static string company = "";

        /// <summary>
        /// Folder of this assembly. The .lic files, the Menu.txt marker, the menu source
        /// subfolders, the extra DLL and the support path and TRUSTEDPATHS entries are all resolved
        /// against it, and path checks compare it as a plain substring.
        /// </summary>
        public static string   currentPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Heartbeat timer with a 60000 ms (60 s) interval. checkoutStat enables it and attaches
        /// sendHeartbeat after a good checkout; each check-in path in this class disables it and
        /// detaches the handler once. With no SynchronizingObject set, System.Timers.Timer raises
        /// Elapsed on a thread-pool thread.
        /// </summary>
        public static System.Timers.Timer timer = new System.Timers.Timer(60000);

        /// <summary>
        /// Name of the subsection in the current AutoCAD user profile that holds the
        /// load-at-startup choice; Initialize creates it on first run and LL4 only edits it when it
        /// already exists.
        /// </summary>
        private const string sectionName = "Land4425Settings";
        /// <summary>
        /// Key inside that subsection: "1" means load the menu and check a license out at startup,
        /// "0" means skip; a missing key reads as the empty string and takes the same branch as
        /// "0".
        /// </summary>
        private const string LoadLand4 = "LoadLand4";


        /// <summary>
        /// Exposed to LISP as (CheckLicense): returns 2 when RLMLicense.GetLicenseData() gives 1,
        /// and -1 for any other value or any exception, wrapped with result type code 5003. The
        /// arguments are not read, and neither the license handle nor LicenseOk is touched.
        /// </summary>
        [LispFunction("CheckLicense")]
        public static TypedValue CheckLicenseForLisp(ResultBuffer rbArgs)
        {
            int licStat = 0;
            try
            {
                if (RLMLicense.GetLicenseData() == 1)
                {
                    licStat = 2;
                }
                else
                {
                    licStat = -1;
                }
                return (new TypedValue(5003, licStat));
            }
            catch
            {
                return (new TypedValue(5003, -1));
            }
        }

        /// <summary>
        /// Native handle returned by rlm_checkout; 0 means no checkout is held. checkoutStat
        /// replaces it on each attempt, and each check-in path sets it back to 0 so that later
        /// quit, terminate or unload code skips the checkin.
        /// </summary>
        static nint license;

        /// <summary>
        /// Runs once when AutoCAD loads the assembly. The four event hooks are added
        /// unconditionally; the profile, license and menu work happens only when a document is open
        /// and the version is 24 or higher, and its dialogs and fixed pauses block the caller.
        /// </summary>
        public void Initialize()
        {
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentCreated += DocumentManager_DocumentCreated;
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentToBeDestroyed += DocumentManager_DocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Application.BeginQuit += Application_BeginQuit;
            // Lock-mode changes carry the global command name, which VetoLangstdCommand inspects
            // to react to langstd calls.
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentLockModeChanged += VetoLangstdCommand;

            // With no open document only the event hooks are set; DocumentCreated later hooks
            // command events for new drawings, but the profile check and startup menu load are not
            // repeated.
            if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.CurrentDocument != null)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("FILEDIA", 1);
                HookCommandWillStart();

                // ACADVER is read as text; its first two characters carry the major version, so
                // "24.1" gives "24" and then 24.
                object AutoCADversion = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("ACADVER");
                if (AutoCADversion != null)
                {
                    string autocadVersion = AutoCADversion.ToString().Substring(0, 2);
                    if (autocadVersion != "")
                    {
                        // On a parse failure AcadVersion becomes 0, which takes the below-24
                        // branch further down.
                        int.TryParse(autocadVersion, out AcadVersion);
                        if (AcadVersion >= 24)
                        {
                            // The profile section is disposed at the end of this using block, so
                            // subsection handles opened inside are used only within it.
                            using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection settings = Acap.UserConfigurationManager.OpenCurrentProfile())
                            {
                                if (settings != null)
                                {
                                    // An existing subsection means the first-run question was
                                    // already answered, so no prompt appears in this branch.
                                    if (settings.ContainsSubsection(sectionName))
                                    {
                                        
                                        using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection l4 = settings.OpenSubsection(sectionName))
                                        {
                                            
                                            // ReadProperty returns the default "" when the key is
                                            // absent, which goes to the else branch like "0".
                                            if ((string)l4.ReadProperty(LoadLand4, "") == "1")
                                            {
                                                
                                                // CheckLicense may show warning and file dialogs and
                                                // loop until resolved. On success the menu files are
                                                // refreshed, entries from an older install are
                                                // removed, and the culture menu load is queued; the
                                                // load itself runs later, when the queued command
                                                // executes.
                                                if (CheckLicense())
                                                {
                                                    
                                                    CheckOrCreateMenuDirectory();
                                                    RemoveLand4OldVersion();
                                                    // Fixed 2-second block of the calling thread between
                                                    // the cleanup of an older install and the menu load.
                                                    System.Threading.Thread.Sleep(2000);
                                                    LoadLand4Menu();

                                                }
                                                else if (IsLand4MenuLoaded())
                                                {
                                                    // License check failed but the menu is still
                                                    // registered in the main customization file, so it
                                                    // is removed; the MENUUNLOAD this queues later
                                                    // passes through the command-end handler.
                                                    UnloadLand4Menu();
                                                }
                                            }
                                            else
                                            {
                                                // Profile says not to load: the license state is
                                                // forced invalid without contacting the license
                                                // server, and no menu is touched.
                                                LicenseOk = false;
                                                RLMLicense.SetLicenseValid(0);
                                            }
                                        }
                                        
                                    }
                                    else
                                    {
                                        // First run in this profile: the event is logged, the user
                                        // is asked once, and the answer is stored so later
                                        // sessions take the branch above.
                                        Log($"sectionName not exists: {sectionName}", true);
                                        
                                        // Opens the profile a second time to create the
                                        // subsection; it is created before the question, so it
                                        // exists whatever the answer and the question is not asked
                                        // again.
                                        using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection settings2 = Acap.UserConfigurationManager.OpenCurrentProfile())
                                        {
                                            using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection land4 = settings2.CreateSubsection(sectionName))
                                            {
                                                // Yes stores "1" and follows the same
                                                // license-and-load sequence as a stored "1"; No
                                                // stores "0" and loads nothing.
                                                DialogResult saveChoice = MessageBox.Show("Do you want to load 'Land4' app. now and save the option for future use?\nPlease note, it will require a valid license.", "Land4 settings dialog box", MessageBoxButtons.YesNo);
                                                if (saveChoice == DialogResult.Yes)
                                                {
                                                    land4.WriteProperty(LoadLand4, "1");
                                                    if (CheckLicense())
                                                    {
                                                        CheckOrCreateMenuDirectory();
                                                        RemoveLand4OldVersion();
                                                        System.Threading.Thread.Sleep(2000);
                                                        LoadLand4Menu();
                                                    }
                                                    else if (IsLand4MenuLoaded())
                                                    {
                                                        UnloadLand4Menu();
                                                    }
                                                }
                                                else if (saveChoice == DialogResult.No)
                                                {
                                                    land4.WriteProperty(LoadLand4, "0");
                                                }
                                            }
                                        }

                                    }

                                    // LicenseOk here reflects the CheckLicense call just made, or
                                    // false from the "0" branch; only a valid license loads the
                                    // extra DLL and reloads all menus.
                                    if (LicenseOk)
                                    {
                                        LoadDll();
                                        acad.ReloadAllMenus();
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Versions below 24 get no license or menu: the state is forced
                            // invalid.
                            LicenseOk = false;
                            RLMLicense.SetLicenseValid(0);
                        }
                        // Runs for every parsed version, including below 24, so the menu bar and
                        // file dialogs end up switched on after startup.
                        Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("MENUBAR", 1);
                        Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("FILEDIA", 1);

                    }
                }
                
            }

        }
        /// <summary>
        /// Releases the checkout when AutoCAD starts to quit. The checkin happens only when
        /// rlm_license_stat reports 0; any other status leaves the handle and the timer as they
        /// are. Setting license to 0 makes Terminate skip a second checkin.
        /// </summary>
        void Application_BeginQuit(object sender, Autodesk.AutoCAD.ApplicationServices.BeginQuitEventArgs e)
        {

            if (license != 0)
            {
                if (Reprise.RLM.rlm_license_stat(license) == 0)
                {
                    Reprise.RLM.rlm_checkin(license);
                    Log($"AutoCAD is quited:  License: " + license.ToString() + " is checked in.", true);
                    if (timer != null)
                    {
                        timer.Enabled = false;
                        timer.Elapsed -= sendHeartbeat;
                    }

                    license = 0;
                }
            }

        }
        /// <summary>
        /// This unhooks from the document being destroyed.
        /// </summary>
        void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            Document doc = e.Document;
            if (doc != null)
            {
                // A new delegate over the same instance and method compares equal to the one added
                // in HookCommandWillStart, so this removes that subscription.
                doc.CommandWillStart -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(Doc_CommandWillStart);
            }

        }
        /// <summary>
        /// For each new drawing, adds currentPath to the support path and TRUSTEDPATHS (no change
        /// when already present) and hooks command start on the active document. With version 24 or
        /// higher and a held checkout, the license data is written into that drawing; otherwise the
        /// license state is forced invalid.
        /// </summary>
        void DocumentManager_DocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null)
            {
                AddSupportPath();
                AddTrustedPath();
                HookCommandWillStart();

                if (AcadVersion >= 24)
                {
                    if (license != 0)
                    {
                        // Records RLMLicense.GetLicenseData() in the drawing's named objects
                        // dictionary under "RLM"; SetLicenseData does not read its argument.
                        SetLicenseData(true);
                    }
                    else
                    {
                        LicenseOk = false;
                        RLMLicense.SetLicenseValid(0);
                    }

                }
                else
                {
                    LicenseOk = false;
                    RLMLicense.SetLicenseValid(0);
                }

            }



        }
        /// <summary>
        /// Subscribes the active document's CommandWillStart, which the menu command handlers rely
        /// on. Called from Initialize for the drawing open at load and from DocumentCreated for
        /// each new one; does nothing when no document is active.
        /// </summary>
        private void HookCommandWillStart()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.CommandWillStart += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(Doc_CommandWillStart);

            }

        }


        /// <summary>
        /// Copies files from the first subfolder whose name contains MENU into the per-user Menu
        /// folder. If Menu.txt exists in the add-in folder, all files are overwritten and the
        /// marker is deleted, unless a Land4 menu is registered: LoadLand4Menu then reloads it, and
        /// that MENULOAD deletes the marker. Otherwise only missing files are copied, so the user's
        /// copies are kept.
        /// </summary>
        private  void CheckOrCreateMenuDirectory()
        {
            string[] files = null;
            string suffix = @"\Land4425\Menu";
            // Per-user destination, LocalApplicationData plus \Land4425\Menu; IsLand4MenuLoaded,
            // LoadLand4Menu, LoadLand4MenuWithLanguage and RemoveLand4OldVersion build the same
            // folder, so registered partial menu paths are compared against it.
            string targetDirName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;
            // Marker file: its presence switches the copy below from add-missing to overwrite-all.
            string rmFile = currentPath + @"\Menu.txt";

            try
            {

                // CreateDirectory also creates missing parent folders, so a fresh profile gets the
                // whole chain.
                if (!Directory.Exists(targetDirName))
                {
                    Directory.CreateDirectory(targetDirName);

                }

                DirectoryInfo root = new DirectoryInfo(currentPath);
                if (root != null)
                {
                    Log($"root: {root.FullName}", true);
                    // Only the first subfolder whose upper-cased name contains MENU is used, in
                    // GetDirectories order; "Menu", "menus" and "OldMenu" all match, and the
                    // breaks below stop after that one.
                    foreach (DirectoryInfo diri in root.GetDirectories())
                    {
                        if (diri.Name.ToUpper().Contains("MENU"))
                        {
                            
                            string srcDir = System.IO.Path.Combine(currentPath, diri.Name);
                            files = System.IO.Directory.GetFiles(srcDir);
                            if (files == null)
                            {
                                break;
                            }
                            else
                            {

                                // Because of the breaks, this marker test runs at most once per
                                // call.
                                if (File.Exists(rmFile))
                                {
                                    foreach (string f in files)
                                    {
                                        string fileName = Path.GetFileName(f);
                                        string destFile = System.IO.Path.Combine(targetDirName, fileName);
                                        // Overwrite mode replaces any edited per-user copies with
                                        // the shipped files.
                                        System.IO.File.Copy(f, destFile, true);
                                    }
                                    if (IsLand4MenuLoaded())
                                    {
                                        Log($"Copied all files to Menu directory: {srcDir}", true);
                                    }
                                    else
                                    {
                                        File.Delete(rmFile);
                                        Log($"Copied all files to Menu directory: {srcDir} and deleted 'Menu.txt' file", true);
                                    }
                                    break;
                                }
                                else
                                {
                                    // Add-missing mode: a file already in the destination is left
                                    // untouched, so user edits survive and a newer shipped file
                                    // does not replace it either.
                                    foreach (string f in files)
                                    {
                                        string fileName = Path.GetFileName(f);
                                        string destFile = System.IO.Path.Combine(targetDirName, fileName);
                                        if (!File.Exists(destFile))
                                        {
                                            System.IO.File.Copy(f, destFile, true);
                                        }
                                    }
                                    break;
                                }

                            }


                        }

                    }
                }
            }
            catch (System.Exception e)
            {

                // Any failure, such as missing rights or a locked file, is logged and ends the
                // copy; files already copied stay, and the caller goes on to load the menu.
                Log("Error, CheckOrCreateMenuDirectory(): " + e.Message, true);
            }


        }

        /// <summary>
        /// Reacts only to the five menu commands, compared exactly by global name. It adjusts
        /// dialog and echo variables, removes the Menu.txt marker when MENULOAD starts, and then
        /// attaches the end, fail and cancel handlers that CurrentDocument_CommandEnded later
        /// removes.
        /// </summary>
        void Doc_CommandWillStart(object sender, CommandEventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            string menuFile = currentPath + @"\Menu.txt";
            try
            {
                string cmdInProgress = e.GlobalCommandName;
                if (cmdInProgress == "MENULOAD" || cmdInProgress == "CUILOAD" || cmdInProgress == "CUI" || cmdInProgress == "MENUUNLOAD" || cmdInProgress == "CUIUNLOAD")
                {
                    // The substring test matches CUILOAD but not CUIUNLOAD, whose letters run
                    // CUIU-NLOAD. With FILEDIA 0 the command takes its file name from the queued
                    // command text instead of a dialog.
                    if (e.GlobalCommandName.ToUpper().Contains("CUILOAD"))
                    {
                        acad.SetSystemVariable("CMDECHO", 0);
                        acad.SetSystemVariable("FILEDIA", 0);
                    }

                    // MENULOAD and MENUUNLOAD each match only themselves here. With the marker
                    // present, FILEDIA 0 lets the .mnu path or group name queued by LoadLand4Menu
                    // or UnloadLand4Menu be read from the command line.
                    if (e.GlobalCommandName.ToUpper().Contains("MENUUNLOAD") || e.GlobalCommandName.ToUpper().Contains("MENULOAD"))
                    {
                        if (File.Exists(menuFile))
                        {
                            acad.SetSystemVariable("FILEDIA", 0);
                        }

                    }

                    // Deleting the marker at MENULOAD start ends the reload cycle: the next
                    // CheckOrCreateMenuDirectory copies only missing files and LoadLand4Menu stops
                    // reloading. The marker is gone even when the load itself then fails.
                    if (e.GlobalCommandName.ToUpper().Contains("MENULOAD"))
                    {
                        if (File.Exists(menuFile))
                        {
                            File.Delete(menuFile);
                            Log($"Menu is reloded. Menu.txt file is deleted", true);
                        }
                    }


                    // One method handles ended, failed and cancelled alike, so a cancelled load
                    // still runs the license bookkeeping.
                    doc.CommandEnded += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
                    doc.CommandFailed += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
                    doc.CommandCancelled += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("AutoCAD error, Doc_CommandWillStart(): " + ex.Message, true);

            }
        }
        /// <summary>
        /// Decides license state after a menu command by reading the saved main customization file,
        /// not by the command's outcome. Menu registered: a license is checked out when none is
        /// held. Menu not registered after startup: path entries are removed and the checkout is
        /// released. Then the handlers are detached and the menu bar is turned on.
        /// </summary>
        void CurrentDocument_CommandEnded(object sender, CommandEventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            try
            {

                string commandName = e.GlobalCommandName;

                // Other command names leave the three handlers attached, so they fire again at the
                // next command end until one of the five arrives.
                if (commandName == "MENULOAD" || commandName == "CUILOAD" || commandName == "CUI" || commandName == "MENUUNLOAD" || commandName == "CUIUNLOAD" )
                {

                    // Example: MENUUNLOAD of the menu after startup makes this false with
                    // isStartUp false, so the last branch releases the license.
                    if (IsLand4MenuLoaded())
                    {
                        // Below version 24 a registered menu is rejected, the user is alerted, and
                        // UnloadLand4Menu removes it again.
                        if (AcadVersion < 24)
                        {
                            LicenseOk = false;
                            RLMLicense.SetLicenseValid(0);
                            acad.ShowAlertDialog("This version of Land4 Software can be loaded into AutoCAD 2022 or higher.");
                            UnloadLand4Menu();
                        }
                        else
                        {
                            AddSupportPath();
                            AddTrustedPath();

                            // No checkout held: CheckLicense runs its full dialog flow, and on
                            // failure the menu is removed. On success the checkout is kept and
                            // LicenseOk is set inside CheckLicense.
                            if (license == 0)
                            {
                                if (!CheckLicense()) {
                                    LicenseOk = false;
                                    RLMLicense.SetLicenseValid(0);
                                    acad.ShowAlertDialog("'Land4' application can't be loaded due to a problem with a license file.");
                                    UnloadLand4Menu();
                                }
                                
                            }
                            else
                            {
                                // A checkout already exists, for example from startup, so it is
                                // only marked valid again; after the pause, file dialogs are
                                // turned back on.
                                LicenseOk = true;
                                RLMLicense.SetLicenseValid(1);
                                System.Threading.Thread.Sleep(2000);
                                acad.SetSystemVariable("FILEDIA", 1);
                                
                            }

                            // Any menu command that ends with the menu registered closes the
                            // startup phase.
                            if (isStartUp)
                            {
                                isStartUp = false;
                            }

                        }
                                          
                    }
                    else if (isStartUp)
                    {
                        // During startup an unregistered menu leaves the license alone; only
                        // CUILOAD or MENUUNLOAD ending here closes the startup phase, so a first
                        // MENULOAD or CUI does not.
                        if (e.GlobalCommandName.Equals("CUILOAD") || e.GlobalCommandName.Equals("MENUUNLOAD"))
                        {
                            isStartUp = false;
                        }
                    }
                    else
                    {
                        // After startup an unregistered menu means it was removed: both path
                        // entries are removed and the checkout released, on version 24 or higher
                        // only.
                        if (AcadVersion >= 24){

                            RemoveTrustedPath();
                            RemoveSupportPath();
                            
                            // Checkin requires rlm_license_stat 0, as at quit; a held handle with
                            // another status is kept, though LicenseOk is still cleared below.
                            if (license != 0)
                            {
                                if (Reprise.RLM.rlm_license_stat(license) == 0)
                                {
                                    Reprise.RLM.rlm_checkin(license);
                                    Log($"{e.GlobalCommandName}:  License: " + license.ToString() + " is checked in.", true);
                                    if (timer != null)
                                    {
                                        timer.Enabled = false;
                                        timer.Elapsed -= sendHeartbeat;
                                    }

                                    license = 0;
                                }
                            }

                            LicenseOk = false;
                            RLMLicense.SetLicenseValid(0);

                            System.Threading.Thread.Sleep(2000);
                            acad.SetSystemVariable("FILEDIA", 1);

                        }
                    }
                    // Pairs with the three attachments made at command start, so each handled menu
                    // command adds and removes one set.
                    RemoveEventHandlers(doc);

                    Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("MENUBAR", 1);


                }

            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("AutoCAD error, CurrentDocument_CommandEnded(): " + ex.Message, true);
            }
        }

        /// <summary>
        /// Each -= builds a delegate equal to the attached one (same instance and method), so one
        /// subscription per event is removed.
        /// </summary>
        private void RemoveEventHandlers(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            doc.CommandEnded -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
            doc.CommandFailed -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
            doc.CommandCancelled -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(CurrentDocument_CommandEnded);
        }

        /// <summary>
        /// Called by AutoCAD on shutdown. Removes the two document-collection hooks and releases a
        /// checkout still held, with the same status-0 rule as Application_BeginQuit; after
        /// BeginQuit has run, license is already 0 and nothing more is checked in.
        /// </summary>
        public void Terminate()
        {
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentCreated -= DocumentManager_DocumentCreated;
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentToBeDestroyed -= DocumentManager_DocumentToBeDestroyed;
            if (license != 0)
            {
                if (Reprise.RLM.rlm_license_stat(license) == 0)
                {
                    Reprise.RLM.rlm_checkin(license);
                    Log($"Program terminate:  License: " + license.ToString() + " is checked in.", true);
                    if (timer != null)
                    {
                        timer.Enabled = false;
                        timer.Elapsed -= sendHeartbeat;
                    }

                    license = 0;
                }
            }


        }


        /// <summary>
        /// Stores the value of RLMLicense.GetLicenseData() in the active drawing as an Xrecord
        /// named "RLM" in the named objects dictionary. The drawing is locked first because this
        /// runs from a document event, not from a command. On an exception the transaction is
        /// disposed without Commit, so the drawing keeps its previous entry, and the error is
        /// logged.
        /// </summary>
        private void SetLicenseData(bool justOpen)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                try
                {
                    using (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument())
                    {

                        using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                        {
                            // Opened for write because SetAt adds an entry to it.
                            DBDictionary nod = (DBDictionary)t.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForWrite);

                            Xrecord xRec = new Xrecord();

                            ResultBuffer args = new ResultBuffer();
                            // The record holds three values in order: START under DxfCode.Start,
                            // the license value with group code 1000, and END under DxfCode.Start.
                            args.Add(new TypedValue((int)DxfCode.Start, "START"));
                            args.Add(new TypedValue(1000, RLMLicense.GetLicenseData()));
                            args.Add(new TypedValue((int)DxfCode.Start, "END"));
                            xRec.Data = args;

                            if (xRec.Data != null)
                            {
                                // Adds the RLM entry to the named objects dictionary
                                // if it does not exist yet, otherwise updates it
                                if (!nod.Contains("RLM"))
                                {
                                    nod.SetAt("RLM", xRec);
                                    t.AddNewlyCreatedDBObject(xRec, true);

                                }
                                else
                                {
                                    ObjectId objId = nod.GetAt("RLM");
                                    var xrecord = (Xrecord)t.GetObject(objId, OpenMode.ForWrite);
                                    xrecord.Data = args;
                                }

                            }
                            else
                            {
                                if (nod.Contains("RLM"))
                                {
                                    ObjectId objId = nod.GetAt("RLM");
                                    var xrecord = (Xrecord)t.GetObject(objId, OpenMode.ForWrite);
                                    xrecord.Data = new ResultBuffer();
                                }
                            }
                            args.Dispose();
                            xRec.Dispose();
                            t.Commit();
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    Log("AutoCAD error, SetLicenseData(): " + ex.Message, true);
                }
                catch (System.Exception exc)
                {
                    Log("System error, SetLicenseData(): " + exc.Message, true);
                }
            }

        }

        /// <summary>
        /// Finds and validates the license file, showing dialogs until the problem is solved or the
        /// user gives up. Exactly one .lic in the add-in folder is checked straight away; none or
        /// several leads to a warning whose Yes answer lets the user pick a file. The finally block
        /// writes the result to LicenseOk and RLMLicense and, on failure, releases a checkout left
        /// behind. Returns true only when a product was checked out with status 0.
        /// </summary>
        public static bool CheckLicense()
        {
            bool ok = false;
            bool license_problem = true;
            // Dialog mode passed to LicenseWarningF; each failure case chooses its own value.
            DlgMode licWarnMode = DlgMode.T1;

            // Stays -999 until getLicenseStat answers, so when the file count is not one, finally
            // treats any handle still held as failed and checks it in.
            int stat = -999;
            string ex = "";

            string licenseFileName = "";

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            DirectoryInfo root = new DirectoryInfo(currentPath);

            try
            {

                // MENU : Check if a valid license file is found
                if (root.GetFiles("*.lic").Length == 1)
                {
                    // Only the bare file name is kept; GetCompanyName and getLicenseStat join it
                    // with currentPath again.
                    licenseFileName = root.GetFiles("*.lic")[0].Name;

                    //GetCompanyName has to be called to ensure valid company name after a new valid license file has been selected/loaded.
                    company = GetCompanyName(currentPath, licenseFileName);

                    // Returns the checkout result of the first product not fully in use, or -999
                    // when the file cannot be opened or lists no usable product.
                    stat = getLicenseStat(currentPath, licenseFileName);

                    // Status 0 is the only success; the editor message and log line both name the
                    // customer read above.
                    if (stat == 0)
                    {
                        license_problem = false;
                        ok = true;
                        doc.Editor.WriteMessage("Valid Land4 license is found and verified. License issued to: " + company);
                        Log($"Valid Land4 license is found and verified. License issued to: " + company, true);
                    }
                    else
                    {
                        switch (stat)
                        {
                            // -1000 comes from checkoutStat when the user chose No in the expiry
                            // or info dialog: the warning loop is skipped and false returned
                            // without another dialog.
                            case -1000:
                                {
                                    Log($"User selected to unload Land4 from Autocad", true);
                                    license_problem = false;
                                    ok = false;
                                    break;
                                }
                            // -999 here means the file yielded no checkout, or a replacement file
                            // picked inside checkoutStat failed; the user is told once and the
                            // loop is skipped.
                            case -999:
                                {
                                    Log($"There are problems with a new selected license file.", true);
                                    acad.ShowAlertDialog("There are problems with a new selected license file.");
                                    license_problem = false;
                                    ok = false;
                                    break;
                                }
                            // -43 and -22 set a message and dialog mode and leave license_problem
                            // true, so the warning loop below opens with that text.
                            case -43:
                                {
                                    Log($"Probably network error. Please check your internet connection and firewall settings.", true);
                                    ex = "\nProbably network error. Please check your internet connection and firewall settings.";
                                    license_problem = true;
                                    ok = false;
                                    licWarnMode = DlgMode.T2;

                                    break;
                                }
                            case -22:
                                {
                                    Log($"Error: " + stat.ToString() + ". All Land4 licenses in the license file are in use.", true);
                                    ex = "\nAll Land4 licenses in the license file are in use.";
                                    license_problem = true;
                                    ok = false;
                                    licWarnMode = DlgMode.T3;

                                    break;
                                }
                            // Any other code is reported with its number and uses the same dialog
                            // mode as -43.
                            default:
                                {
                                    ex = "\nLicencing error.Code Nr.: " + stat.ToString() + " Please contact support@vendor.example for support.";
                                    Log($"Error: " + stat.ToString(), true);
                                    license_problem = true;
                                    ok = false;
                                    licWarnMode = DlgMode.T2;
                                    break;
                                }
                        }

                    }


                }
                // MENU : License file is not found
                else if (root.GetFiles("*.lic").Length == 0)
                {
                    // No .lic file: the warning opens with mode T1, and Yes lets the user pick
                    // one.
                    ex = $"\nNo valid Land4 license file found.";
                    licWarnMode = DlgMode.T1;
                    license_problem = true;
                    ok = false;
                }
                //more than one valid files are found            
                else
                {
                    // Several .lic files: the user must pick one, and getLicenseStat then opens
                    // only the picked file.
                    ex = $"\nMore than one Land4 license file found in directory.";
                    licWarnMode = DlgMode.T9;
                    license_problem = true;
                    ok = false;

                }

                // MENU : Show license warning dialog box
                while (license_problem)
                {
                    LicenseWarningF licenseWarningF = new LicenseWarningF(ex, licWarnMode);

                    DialogResult dialogResultWarning = licenseWarningF.ShowDialog();

                    if (dialogResultWarning == DialogResult.Yes)
                    {

                        // Returns the bare name of a file now in currentPath, copying it there
                        // when it was picked elsewhere, or "" on cancel or copy failure.
                        licenseFileName = LoadLicenseFile(currentPath);
                        if (licenseFileName != "")
                        {
                            company = "";
                            //GetCompanyName has to be called to ensure valid company name after a new valid license file has been selected/loaded.
                            company = GetCompanyName(currentPath, licenseFileName);

                            stat = getLicenseStat(currentPath, licenseFileName);

                            if (stat == 0)
                            {
                                license_problem = false;
                                ok = true;
                                Log($"Valid Land4 license is found and verified. License issued to: " + company, true);
                                doc.Editor.WriteMessage("Valid Land4 license is found and verified. License issued to: " + company);
                            }
                            else
                            {
                                switch (stat)
                                {
                                    // Same outcomes as the first attempt above, except that -1000
                                    // also shows an alert before the loop ends.
                                    case -1000:
                                        {
                                            Log($"User have chosen to unload Land4 from Autocad", true);
                                            acad.ShowAlertDialog("Land4 wil be unloaded from Autocad");
                                            license_problem = false;
                                            ok = false;
                                            break;
                                        }
                                    case -999:
                                        {
                                            Log("There are some problems with a new selected license file.", true);
                                            acad.ShowAlertDialog("There are problems with a new selected license file.");
                                            license_problem = false;
                                            ok = false;
                                            break;
                                        }
                                    case -43:
                                        {
                                            Log($"Probably network error. Please check your internet connection and firewall settings.", true);
                                            ex = "\nProbably network error. Please check your internet connection and firewall settings.";
                                            license_problem = true;
                                            ok = false;
                                            licWarnMode = DlgMode.T2;

                                            break;
                                        }
                                    case -22:
                                        {
                                            Log($"Error: " + stat.ToString() + ". All Land4 licenses in the license file are in use.", true);
                                            ex = "\nAll Land4 licenses in the license file are in use.";
                                            license_problem = true;
                                            ok = false;
                                            licWarnMode = DlgMode.T3;
                                            break;
                                        }
                                    default:
                                        {
                                            ex = "\nLicencing error. Code Nr.: " + stat.ToString() + " Please contact support@vendor.example for support.";
                                            Log($"Error: " + stat.ToString(), true);
                                            license_problem = true;
                                            ok = false;
                                            licWarnMode = DlgMode.T2;
                                            break;
                                        }

                                }


                            }


                        }
                        else
                        {
                            license_problem = false;
                            ok = false;
                        }


                    }
                    else
                    {
                        license_problem = false;
                        ok = false;
                    }
                }


            }
            catch (System.Exception e1)
            {
                // Any exception, such as a folder that cannot be listed, ends with an alert; ok
                // keeps the value it had when thrown, and finally records it.
                Log($"Error: Could not read file from disk. Original error: " + e1.Message, true);
                acad.ShowAlertDialog("Error: Could not read license file from disk. Setup of Land4 can't continue.");
            }
            finally
            {
                // Runs on every exit, so LicenseOk and RLMLicense always match the value returned.
                LicenseOk = ok;
                if (LicenseOk)
                {
                    RLMLicense.SetLicenseValid(1);
                }
                else
                {
                    RLMLicense.SetLicenseValid(0);

                    if (license != 0)
                    {
                        // When a failure left a checkout behind, it is checked in and the
                        // heartbeat stopped; a handle whose stat is 0 is kept.
                        if (stat != 0)
                        {
                            Reprise.RLM.rlm_checkin(license);
                            Log($"License: " + license.ToString() + " is checked in. License status isn't 0", true);
                            if (timer != null)
                            {
                                timer.Enabled = false;
                                timer.Elapsed -= sendHeartbeat;
                            }
                            license = 0;
                        }

                    }
                }
            }


            return ok;


        }
        /// <summary>
        /// Shows a .lic file picker that opens at dirName and returns the picked file's name
        /// without its folder. A file from another folder is copied into dirName, replacing one
        /// with the same name, so later calls find it by name in currentPath. Example: picking
        /// D:\keys\a.lic with dirName C:\App copies it to C:\App\a.lic and returns "a.lic". Returns
        /// "" when the dialog is cancelled or the copy fails.
        /// </summary>
        static string LoadLicenseFile(string dirName)
        {
            string licenseFileName = "";
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.InitialDirectory = dirName;
            openFileDialog1.Filter = "license files (*.lic)|*.lic";
            openFileDialog1.FilterIndex = 2;
            openFileDialog1.Title = "Select a license file";
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {

                    if (openFileDialog1.FileName != null)
                    {

                        string fileFullName2 = openFileDialog1.FileName;
                        if (System.IO.Path.GetDirectoryName(fileFullName2) != dirName)
                        {
                            licenseFileName = System.IO.Path.GetFileName(fileFullName2);
                            string fileFullName = System.IO.Path.Combine(dirName, licenseFileName);
                            System.IO.File.Copy(fileFullName2, fileFullName, true);
                        }
                        else
                        {
                            licenseFileName = System.IO.Path.GetFileName(fileFullName2);
                        }

                    }


                }
                catch (System.Exception e)
                {
                    // A failed copy, for example without write access to the add-in folder,
                    // returns "" so the caller treats it like a cancel.
                    Log($"Error: Could not read file from disk. Original error: " + e.Message, true);
                    licenseFileName = "";
                    acad.ShowAlertDialog($"Error: Could not read a license file. Setup of Land4 can't continue.\nCheck that you have 'Administrator' rights to save a file in directory '{currentPath}'.");
                }

            }
            return licenseFileName;
        }


        /// <summary>
        /// Opens the license file with rlm_init and, when rlm_stat reports 0, builds a candidate
        /// product list and tries checkouts in order until one result is not -22. Commercial
        /// products go first, earliest ExpirationDate first, then L4AD-DEMO and then L4AD-STUDENT
        /// products. Returns -999 when the file fails to open, no candidate exists or an exception
        /// occurs; otherwise the last checkoutStat result.
        /// </summary>
        static int getLicenseStat(string dirName, string fileName)
        {
            int ok = -999;

            

            try
            {

                nint rhandle = Reprise.RLM.rlm_init(System.IO.Path.Combine(dirName, fileName), null, null);

                //Check that license file is found and valid
                status = Reprise.RLM.rlm_stat(rhandle);

                // status is a static field, so checkoutStat sees this value when deciding whether
                // to start the heartbeat.
                if (status != 0)
                {
                    Log($"rlm_init returns status: " + status.ToString(), true);
                }
                else
                {
                    Log($"rlm_init successful", true);

                    List<Product> productList = new List<Product>();

                    if (rhandle != 0)
                    {

                        // An empty result from FindProducts leaves ok at -999.
                        List<Product> productList0 = FindProducts(rhandle);


                        if (productList0 != null && productList0.Count > 0)
                        {
                            foreach (var product in productList0)
                            {
                                // Any product whose upper-cased name contains GS anywhere is
                                // dropped.
                                if (!product.ProductName.ToUpper().Contains("GS"))
                                {
                                    // Duplicate filtering relies on Product's own equality.
                                    if (!productList.Contains(product))
                                    {
                                        productList.Add(product);
                                    }
                                }
                            }
                        }

                        if (productList != null && productList.Count > 0)
                        {
                            // Demo and student products are pulled out and added back after the
                            // commercial ones. The removal matches any name containing DEMO (or
                            // STUDENT), but only names containing L4AD-DEMO (or L4AD-STUDENT) are
                            // added back, and only when at least one such name exists; when none
                            // exists, other DEMO or STUDENT names stay in the commercial list.
                            List<Product> DEMOproductList = productList.Where(p => p.ProductName.ToUpper().Contains("L4AD-DEMO")).ToList();
                            if (DEMOproductList != null && DEMOproductList.Count > 0)
                            {
                                var names = DEMOproductList.Select(pr => pr.ProductName).ToList();
                                productList.RemoveAll(p => p.ProductName.ToUpper().Contains("DEMO"));
                            }

                            List<Product> STUDENTproductList = productList.Where(p => p.ProductName.ToUpper().Contains("L4AD-STUDENT")).ToList();
                            if (STUDENTproductList != null && STUDENTproductList.Count > 0)
                            {
                                var names = STUDENTproductList.Select(pr => pr.ProductName).ToList();
                                productList.RemoveAll(p => p.ProductName.ToUpper().Contains("STUDENT"));
                            }

                            // Commercial products sorted ascending by ExpirationDate with that
                            // property's own ordering, so the one that sorts first is tried first.
                            List<Product> OReproductList = productList.OrderBy(p => p.ExpirationDate).ToList();

                            if (DEMOproductList != null && DEMOproductList.Count > 0)
                            {
                                OReproductList.AddRange(DEMOproductList);
                            }
                            if (STUDENTproductList != null && STUDENTproductList.Count > 0)
                            {
                                OReproductList.AddRange(STUDENTproductList);
                            }

                            // Example: products B (sorting first), A and L4AD-DEMO-X give the
                            // order B, A, L4AD-DEMO-X; if B returns -22, A is tried, and if A
                            // returns -43 the loop stops with -43.
                            for (int i = 0; i < OReproductList.Count; i++)
                            {
                                ok = checkoutStat(rhandle, OReproductList[i].ProductName, OReproductList[i].Version, 1, System.IO.Path.Combine(dirName, fileName));
                                // -22 means every license of that product is in use, so the next
                                // product is tried; any other result, success or failure, ends the
                                // search.
                                if (ok != -22)
                                {
                                    break;
                                }
                            }
                        }
                    }


                }
            }
            catch (System.Exception e)
            {
                Log($"Error: getLicenseStat(): " + e.Message, true);
            }

            return ok;
        }

        /// <summary>
        /// Timer callback, every 60 s while enabled. Health 0 means nothing to do. For -15, which
        /// the alert text ties to an administrator removing the license, the menu is first removed
        /// as in UnloadLand4Menu. Every non-zero value except -25 then checks the license in, stops
        /// the timer and clears the license state; -25 leaves everything running until the next
        /// tick.
        /// </summary>
        static void sendHeartbeat(object sender, System.Timers.ElapsedEventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            //send heartbeat to license server
            int health;
            string menuS = "";
            if (license != 0)
            {
                // Reads the health attribute of whatever handle the static field holds at this
                // tick; a later checkout replaces that handle.
                health = Reprise.RLM.rlm_get_attr_health(license);

                if (health != 0)
                {
                    if (health == -15)
                    {
                        // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                        // bricscad_85.cuix
                        // acad_123.cuix
                        CustomizationSection m_curCui = new CustomizationSection(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("MENUNAME")?.ToString() + ".cuix");

                        var modificationFiles = m_curCui.PartialCuiFiles;

                        acad.SetSystemVariable("CMDECHO", 0);
                        acad.SetSystemVariable("FILEDIA", 0);



                        // Removes the first registered partial whose path contains one of the four
                        // culture names: its group name is queued for MENUUNLOAD and the partial
                        // is removed from the in-memory section, which is saved below.
                        foreach (var partialCuiFile in m_curCui.PartialCuiFiles)
                        {
                            if (partialCuiFile.ToLower().Contains("land4dk"))
                            {
                                menuS = "LAND4DK";
                                doc.SendStringToExecute("_.menuunload " + menuS + " ", false, false, false);
                                m_curCui.RemovePartialMenu(partialCuiFile, menuS);
                                break;
                            }
                            else if (partialCuiFile.ToLower().Contains("land4uk"))
                            {
                                menuS = "LAND4UK";
                                doc.SendStringToExecute("_.menuunload " + menuS + " ", false, false, false);
                                m_curCui.RemovePartialMenu(partialCuiFile, menuS);
                                break;
                            }
                            else if (partialCuiFile.ToLower().Contains("land4se"))
                            {
                                menuS = "LAND4SE";
                                doc.SendStringToExecute("_.menuunload " + menuS + " ", false, false, false);
                                m_curCui.RemovePartialMenu(partialCuiFile, menuS);
                                break;
                            }
                            else if (partialCuiFile.ToLower().Contains("land4de"))
                            {
                                menuS = "LAND4DE";
                                doc.SendStringToExecute("_.menuunload " + menuS + " ", false, false, false);
                                m_curCui.RemovePartialMenu(partialCuiFile, menuS);
                                break;
                            }
                        }

                        // Saving writes the main customization file, so the removal persists
                        // beyond the queued unload.
                        if (m_curCui.IsModified)
                        {
                            m_curCui.Save();
                        }

                        Log($"license: " + license.ToString() + " removed by RLM server/administrator.", true);
                        acad.ShowAlertDialog("A license administrator removed a license using the rlmremove command or the RLM web interface.\nLand4 will be unloaded from AutoCAD.");

                    }

                    // -15 also reaches this test, so a removed license is checked in after the
                    // menu removal.
                    if (health != -25)
                    {
                        RLM.rlm_checkin(license);

                        Log($"License: " + license.ToString() + " is checked in. Heartbeat problem.", true);

                        if (timer != null)
                        {
                            timer.Enabled = false;
                            timer.Elapsed -= sendHeartbeat;
                        }

                        LicenseOk = false;
                        RLMLicense.SetLicenseValid(0);
                        license = 0;
                    }

                }
            }
        }


        /// <summary>
        /// Checks out one product from an opened license file and reacts to the result; the static
        /// license is replaced by the new handle. A non-zero rlm_license_stat is returned as is. A
        /// zero result starts the heartbeat and may show a dialog for demo, student or nearly
        /// expired commercial licenses, from which the user can switch files (Yes) or give up the
        /// license (No). Returns 0 on success, the error code, -999 when a switched file fails, or
        /// -1000 for No.
        /// </summary>
        static int checkoutStat(nint handle, string prod, string ver, int count, string currentLicenseFile)
        {
            int ok = -999;
            string ex;
            string exResult = "";
            string licenseFileName = "";
            string fileName = "";

            DlgMode licWarnMode = DlgMode.T1;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            license = Reprise.RLM.rlm_checkout(handle, prod, ver, count);
            // Status of the new checkout; 0 means it was granted.
            int health = Reprise.RLM.rlm_license_stat(license);
            // isShare appears only in log lines.
            var isShare = Reprise.RLM.rlm_license_share(license) != 0 ? true : false;


            Log($"Checkout of product: {prod}; License: {license.ToString()}; Share: {isShare.ToString()};", true);

            // A failed checkout is logged with RLM's error text for this license and file handle.
            if (health != 0)
            {


                Log($"Error: " + health.ToString() + " ; Checkout of product " + prod + " failed: " + Reprise.RLM.marshalToString(Reprise.RLM.rlm_errstring(license, handle, new byte[512])), true);
                // Tests status, which getLicenseStat set to 0 before calling, so here the failed
                // handle is checked in and the license state cleared.
                if (status != -25)
                {


                    RLM.rlm_checkin(license);

                    Log($"License: " + license.ToString() + " is checked in. License status isn't 0 eller in queue.", true);

                    if (timer != null)
                    {
                        timer.Enabled = false;
                        timer.Elapsed -= sendHeartbeat;
                    }

                    LicenseOk = false;
                    RLMLicense.SetLicenseValid(0);
                    license = 0;
                }

                // -22 returned here makes getLicenseStat try the next product.
                ok = health;
            }
            else
            {
                Log($"Checkout of product: " + prod, true);

                // With status 0, as getLicenseStat guarantees, the heartbeat starts: the timer is
                // enabled and one Elapsed subscription is added per good checkout, matching the
                // single removal in each check-in path.
                if (status == 0)
                {
                    //Heartbeat 
                    timer.Enabled = true;
                    // hook up "sendHeartbeat" to be called when the timer fires.
                    timer.Elapsed += sendHeartbeat;

                    ex = "";

                    string licType;
                    // License type comes from the product name: DEMO is tested before STUDENT, and
                    // anything else counts as Commercial. Example: a name containing both DEMO and
                    // STUDENT gives DEMO.
                    if (prod.ToUpper().Contains("DEMO"))
                    {
                        licType = "DEMO";
                    }
                    else if (prod.ToUpper().Contains("STUDENT"))
                    {
                        licType = "STUDENT";
                    }
                    else
                    {
                        licType = "Commercial";
                    }

                    // DEMO and STUDENT always fill exResult, so their dialog appears at each
                    // successful checkout; Commercial fills it only near expiry.
                    switch (licType)
                    {
                        case "DEMO":
                            {

                                ex = "";
                                ex += "Valid Land4 demo license is found and verified. License issued to: " + company;
                                ex += "\nLicense expiration date: " + Reprise.RLM.marshalToString(Reprise.RLM.rlm_license_exp(license));
                                ex += "\nYour demo license will expire in " + Reprise.RLM.rlm_license_exp_days(license) + " days";

                                exResult += ex;

                                licWarnMode = DlgMode.T7;

                                break;
                            }
                        case "STUDENT":
                            {

                                ex = "";
                                ex += "Valid Land4 student license is found and verified. Your license will expire in " + Reprise.RLM.rlm_license_exp_days(license) + " days\n";
                                ex += "\nLand4 Training License terms: \nBrightfield Tools A/S gives you a non-exclusive right to use this license in connection with training.";
                                ex += "\nThe license shall not be sold, leased or in any other way passed on to a third party.";
                                ex += "\nIn no event shall this license be used in a professional or commercial context.";
                                ex += "\nBreach hereof shall be considered a criminal act.";

                                exResult += ex;

                                licWarnMode = DlgMode.T8;

                                break;
                            }
                        case "Commercial":
                            {


                                // Commercial warning rule: the expiration text does not contain
                                // PERMANENT and exactly 30 or at most 7 days are left. Examples:
                                // 30 days warns, 29 down to 8 do not, 7 or fewer warn.
                                if (
                                    !Reprise.RLM.marshalToString(Reprise.RLM.rlm_license_exp(license)).ToUpper().Contains("PERMANENT") &&
                                    (Reprise.RLM.rlm_license_exp_days(license) == 30 || Reprise.RLM.rlm_license_exp_days(license) <= 7)
                                    )
                                {
                                    ex = "";
                                    ex += "\nYour Land4 license is about to expire!";
                                    ex += "\nLicense product: " + prod;
                                    ex += "\nLicense expiration date: " + Reprise.RLM.marshalToString(Reprise.RLM.rlm_license_exp(license));
                                    ex += "\nLicense will expire in " + Reprise.RLM.rlm_license_exp_days(license) + " days";

                                    exResult += ex;
                                    licWarnMode = DlgMode.T4;
                                }


                                break;
                            }

                    }




                }
                else if (status != -25)
                {


                    RLM.rlm_checkin(license);

                    Log($"License: " + license.ToString() + " is checked in. License status isn't 0 eller in queue.", true);

                    if (timer != null)
                    {
                        timer.Enabled = false;
                        timer.Elapsed -= sendHeartbeat;
                    }


                }


                ok = health;
            }


            // A message was built, so the dialog opens in the chosen mode; answers other than Yes
            // and No keep the checkout and return 0.
            if (exResult != "")
            {
                // MENU : Show license warning dialog box
                LicenseWarningF licenseWarningF = new LicenseWarningF(exResult, licWarnMode);


                DialogResult dialogResultWarning = licenseWarningF.ShowDialog();

                if (dialogResultWarning == DialogResult.Yes)
                {
                    // The new file is copied into currentPath first; only then is the old file
                    // moved out, the handle released and CheckLicense run again.
                    licenseFileName = LoadLicenseFile(currentPath);
                    if (licenseFileName != "")
                    {
                        string userDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                        // The previous file is moved to the user's profile folder. When the move
                        // fails with an IOException whose message contains "that file already
                        // exists", the previous file is deleted instead; other move errors are
                        // swallowed and the file stays.
                        if (File.Exists(currentLicenseFile))
                        {
                            fileName = Path.GetFileName(currentLicenseFile);
                            string destFile = System.IO.Path.Combine(userDir, fileName);
                            try
                            {
                                File.Move(currentLicenseFile, destFile);
                            }
                            catch (System.Exception e)
                            {
                                if (e.GetType() == typeof(System.IO.IOException) && e.Message.Contains("that file already exists"))
                                {
                                    Log($"License file " + fileName + " already exist in directory " + userDir, true);
                                    File.Delete(currentLicenseFile);
                                }
                            }

                        }

                        // Any exception in the check-in and recheck below is logged, and ok keeps
                        // its current value.
                        try
                        {
                            RLM.rlm_checkin(license);

                            Log($"License: " + license.ToString() + " is checked in. Share: " + isShare.ToString(), true);
                            if (timer != null)
                            {
                                timer.Enabled = false;
                                timer.Elapsed -= sendHeartbeat;
                            }

                            license = 0;



                            Log($"The previous license file '" + fileName + "' is moved to user directory: " + userDir, true);
                            // Waits 5 s on the calling thread before the nested CheckLicense,
                            // which counts the .lic files in currentPath again.
                            System.Threading.Thread.Sleep(5000);
                            // The nested CheckLicense sets LicenseOk, the static handle and the
                            // timer itself; its failure is passed up as -999, which getLicenseStat
                            // returns and the outer CheckLicense reports as a problem with the new
                            // file.
                            LicenseOk = CheckLicense();
                            if (!LicenseOk)
                            {
                                ok = -999;
                            }

                        }
                        catch (System.Exception e)
                        {
                            Log($"{e.Message}", true);
                        }


                    }
                    else
                    {
                        // Cancelled picker: the current checkout stays and 0 is returned.
                        Log($"Could not find a new license file. Setup of Land4 will continue with an existing license file.", true);
                        doc.Editor.WriteMessage("Setup of Land4 will continue with an exising license file.");
                    }


                }
                else if (dialogResultWarning == DialogResult.No)
                {

                    // No: work goes on without a license; the checkout is released and -1000 makes
                    // CheckLicense return false without further dialogs.
                    RLM.rlm_checkin(license);

                    Log($"User will run Autocad without license. License: " + license.ToString() + " is checked in. Share: " + isShare.ToString(), true);
                    if (timer != null)
                    {
                        timer.Enabled = false;
                        timer.Elapsed -= sendHeartbeat;
                    }
                    license = 0;

                    ok = -1000;


                }

            }




            return ok;

        }


        /// <summary>
        /// Lists the products in the opened license file through RLM's product iterator:
        /// rlm_product_first, read name, version and expiration as strings, then rlm_product_next
        /// until it returns a negative value, and finally rlm_products_free. Returns an empty list
        /// when rlm_products gives 0, after a message box, or when an exception occurs.
        /// </summary>
        static List<Product> FindProducts(nint handle)
        {
            List<Product> products = new List<Product>();
            try
            {
                nint list = Reprise.RLM.rlm_products(handle, null, null);
                if (list == 0)
                {
                    Log($"Could not find rml_products for this license file.", true);
                    MessageBox.Show("Error: Could not find rml_products for this license file. Setup of Land4 can't continue.");
                }
                else
                {
                    Reprise.RLM.rlm_product_first(list);
                    do
                    {
                        Product product = new Product(Reprise.RLM.marshalToString(Reprise.RLM.rlm_product_name(list)),
                            Reprise.RLM.marshalToString(Reprise.RLM.rlm_product_ver(list)),
                            Reprise.RLM.marshalToString(Reprise.RLM.rlm_product_exp(list)));
                        products.Add(product);
                    } while (Reprise.RLM.rlm_product_next(list) >= 0);
                    Reprise.RLM.rlm_products_free(list);
                }
            }
            catch (System.Exception err)
            {
                Log("Error in FindProducts(): " + err.Message, true);
            }

            return products;


        }



        /// <summary>
        /// Returns the word after the first CUSTOMER token (case-insensitive) in the license file,
        /// reading lines in order and splitting on single spaces. Example: the line "x CUSTOMER abc
        /// def" gives "abc", so a name of several words yields its first word only. CUSTOMER as the
        /// last word gives "" and the search goes on with the next line. A missing file or empty
        /// arguments give "".
        /// </summary>
        static string GetCompanyName(string dirName, string fileName)
        {
            string companyName = "";
            string[] words = null;

            if (dirName != "" && fileName != "")
            {
                string licenceFile = System.IO.Path.Combine(dirName, fileName);
                if (File.Exists(licenceFile))
                {

                    string[] lines = File.ReadAllLines(licenceFile);

                    foreach (string line in lines)
                    {
                        words = line.Split(' ');

                        for (int i = 0; i < words.Length; i++)
                        {
                            if (words[i].ToUpper() == "CUSTOMER")
                            {
                                if (i + 1 < words.Length)
                                {
                                    companyName = words[i + 1];
                                    break;
                                }
                                else
                                {
                                    companyName = "";
                                    break;
                                }


                            }

                        }

                        // A found name stops the scan; an empty result lets later lines be
                        // searched.
                        if (companyName != "")
                        {
                            break;
                        }
                    }
                }

            }

            return companyName;
        }



        /// <summary>
        /// Appends currentPath to AutoCAD's support file search path through the late-bound
        /// Preferences.Files.SupportPath COM property, with a ';' separator, only when currentPath
        /// does not occur anywhere in the current string (case-sensitive).
        /// </summary>
        void AddSupportPath()
        {

            object oApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;

            try
            {

                object oPref = oApp.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, oApp, null);
                object oFiles = oPref.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, oPref, null);

                string supportPath = (string)oFiles.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, oFiles, null);

                // Contains is an ordinal substring test, so an exact repeat of currentPath is
                // never appended twice.
                if (!supportPath.Contains(currentPath))
                {
                    supportPath += ";" + currentPath;
                    object[] args = { supportPath };
                    oFiles.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, oFiles, args);
                }


            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in AddSupportPath(): " + ex.Message, true);
            }

        }
        /// <summary>
        /// Reverse of AddSupportPath: only the first occurrence of currentPath is cut, then the
        /// string is written back through the same COM property.
        /// </summary>
        void RemoveSupportPath()
        {

            object oApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;

            try
            {

                object oPref = oApp.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, oApp, null);
                object oFiles = oPref.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, oPref, null);

                string supportPath = (string)oFiles.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, oFiles, null);

                if (supportPath.Contains(currentPath))
                {
                    // The entry is removed with the ";" before it; a first entry has none, so one is
                    // put in front. For example, "a;C:\X" and "C:\X;a" both become "a".
                    supportPath = (";" + supportPath).Remove((";" + supportPath).IndexOf(";" + currentPath), currentPath.Length + 1);
                    supportPath = supportPath.StartsWith(";") ? supportPath.Substring(1) : supportPath;
                    
                    object[] args = { supportPath };
                    oFiles.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, oFiles, args);
                }


            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in RemoveSupportPath(): " + ex.Message, true);
            }

        }

        /// <summary>
        /// Finds a support path entry from an older install and removes it. An empty argument
        /// searches for land4424; otherwise the argument is the search text. The last entry
        /// containing it, ignoring case, replaces the search text and is removed unless it equals
        /// currentPath ignoring case. Returns the resolved entry, or the search text when nothing
        /// matched.
        /// </summary>
        string RemoveLand4OldSupportPath(string oldPath)
        {

            object oApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;

            try
            {

                object oPref = oApp.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, oApp, null);
                object oFiles = oPref.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, oPref, null);

                string supportPath = (string)oFiles.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, oFiles, null);

                var paths = supportPath.Split(';');

                if (oldPath == "")
                {
                    oldPath = "land4424";
                }

                // Example: "" with SupportPath "a;C:\Old\Land4424\Bin;b" resolves to
                // C:\Old\Land4424\Bin; the removal below writes "a;b" and that entry is returned.
                foreach (var p in paths)
                {
                    if (p.ToLower().Contains(oldPath.ToLower()))
                    {
                        oldPath = p;
                    }
                }

                // The Contains test is case-sensitive; a resolved entry always passes it, while an
                // unmatched search text passes only when it occurs with that exact case.
                if (supportPath.Contains(oldPath) && !oldPath.ToUpper().Equals(currentPath.ToUpper()))
                {
                    supportPath = (";" + supportPath).Remove((";" + supportPath).IndexOf(";" + oldPath), oldPath.Length + 1);
                    supportPath = supportPath.StartsWith(";") ? supportPath.Substring(1) : supportPath;

                    object[] args = { supportPath };
                    oFiles.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, oFiles, args);
                }


            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in RemoveLand4OldSupportPath(): " + ex.Message, true);
            }

            return oldPath;
        }


        /// <summary>
        /// Adds currentPath to the TRUSTEDPATHS system variable with a ';' separator unless it
        /// already occurs in the string; a null value leaves the variable unchanged.
        /// </summary>
        void AddTrustedPath()
        {
            try
            {
                object svar = Acap.GetSystemVariable("TRUSTEDPATHS");
                if (svar != null && !svar.ToString().Contains(currentPath))
                {
                    string newsvar = svar.ToString() + ";" + currentPath;
                    Acap.SetSystemVariable("TRUSTEDPATHS", newsvar);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in AddTrustedPath(): " + ex.Message, true);
            }


        }
        /// <summary>
        /// Cuts the first occurrence of the currentPath text from TRUSTEDPATHS and writes the rest
        /// back; separators around it stay as they were.
        /// </summary>
        void RemoveTrustedPath()
        {
            try
            {
                object svar = Acap.GetSystemVariable("TRUSTEDPATHS");
                if (svar != null && svar.ToString().Contains(currentPath))
                {
                    string newsvar = svar.ToString().Remove(svar.ToString().IndexOf(currentPath), currentPath.Length);
                    Acap.SetSystemVariable("TRUSTEDPATHS", newsvar);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in RemoveTrustedPath(): " + ex.Message, true);
            }


        }
        /// <summary>
        /// Same cut for the path returned by RemoveLand4OldSupportPath; when no support path entry
        /// matched, that is the search text itself, such as land4424, and it is cut only where it
        /// occurs with the same case.
        /// </summary>
        void RemoveLand4OldTrustedPath(string oldPath)
        {
            try
            {
                object svar = Acap.GetSystemVariable("TRUSTEDPATHS");
                if (svar != null && svar.ToString().Contains(oldPath))
                {
                    string newsvar = svar.ToString().Remove(svar.ToString().IndexOf(oldPath), oldPath.Length);
                    Acap.SetSystemVariable("TRUSTEDPATHS", newsvar);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in RemoveLand4OldTrustedPath(): " + ex.Message, true);
            }


        }


        /// <summary>
        /// Maps the last two letters of the culture name to a menu file. For example, "da-DK" gives
        /// DK and "en-GB" gives GB, the UK file; others fall back to the Danish file. This assumes a
        /// name at least two characters long.
        /// </summary>
        string GetMenuFileNameFromCulture()
        {
            string menuFileName = "";

            string languageName = System.Globalization.CultureInfo.CurrentCulture.Name;

            string lang = languageName.Substring(languageName.Length - 2, 2).ToUpper();

            switch (lang)
            {
                case "DK":
                    {

                        menuFileName = "land4dk.cuix";
                        break;
                    }
                case "UK":
                case "GB":
                    {

                        menuFileName = "land4uk.cuix";
                        break;
                    }
                case "SE":
                    {

                        menuFileName = "land4se.cuix";
                        break;
                    }
                case "DE":
                    {

                        menuFileName = "land4de.cuix";
                        break;
                    }
                default:
                    {

                        menuFileName = "land4dk.cuix";
                        break;
                    }
            }

            return menuFileName;

        }
        /// <summary>
        /// Same culture mapping as GetMenuFileNameFromCulture, but for the .mnu files used when the
        /// marker forces a reload. Example: "sv-SE" gives land4se.mnu, and "de-AT" falls back to
        /// land4dk.mnu.
        /// </summary>
        string GetMnuFileNameFromCulture()
        {
            string menuFileName = "";

            string languageName = System.Globalization.CultureInfo.CurrentCulture.Name;

            // Needs a culture name of at least two characters; the invariant culture's empty name
            // makes Substring throw.
            string lang = languageName.Substring(languageName.Length - 2, 2).ToUpper();

            switch (lang)
            {
                case "DK":
                    {

                        menuFileName = "land4dk.mnu";
                        break;
                    }
                case "UK":
                case "GB":
                    {

                        menuFileName = "land4uk.mnu";
                        break;
                    }
                case "SE":
                    {

                        menuFileName = "land4se.mnu";
                        break;
                    }
                case "DE":
                    {

                        menuFileName = "land4de.mnu";
                        break;
                    }
                default:
                    {

                        menuFileName = "land4dk.mnu";
                        break;
                    }
            }

            return menuFileName;

        }

        /// <summary>
        /// Loads the culture's partial menu from the per-user Menu folder unless it is already
        /// registered in the main customization file. With the marker present and the menu
        /// registered, it unloads the menu and queues MENULOAD of the .mnu file instead, whose
        /// start deletes the marker. The commands are queued on the active document and run after
        /// this method returns, so a document must be active.
        /// </summary>
        void LoadLand4Menu()
        {
            string suffix = @"\Land4425\Menu";
            string targetDirName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;
            string loadMenuFileName = "";

            // Full paths of the four culture files in the per-user folder, compared lowercased
            // against the registered partial list.
            string dk_file_path = targetDirName + @"\land4dk.cuix";
            string uk_file_path = targetDirName + @"\land4uk.cuix";
            string se_file_path = targetDirName + @"\land4se.cuix";
            string de_file_path = targetDirName + @"\land4de.cuix";

            DocumentCollection docs = acad.DocumentManager;
            Editor ed = docs.MdiActiveDocument.Editor;
            Document activeDoc = docs.MdiActiveDocument;


            try
            {
                // Both additions leave the values unchanged when currentPath is already present.
                AddSupportPath();
                AddTrustedPath();

                // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                // bricscad_85.cuix
                // acad_123.cuix

                var menucustomizationFileName = $"{Acap.GetSystemVariable("MENUNAME")}.cuix";
                string rmFile = currentPath + @"\Menu.txt";
                CustomizationSection m_curCui = new CustomizationSection(menucustomizationFileName);


                var modificationFiles = m_curCui.PartialCuiFiles;


                // The collection's Contains compares whole strings, so only registered paths equal
                // to these lowercased paths count as loaded.
                if (modificationFiles.Contains(dk_file_path.ToLower()) ||
                    modificationFiles.Contains(uk_file_path.ToLower()) ||
                    modificationFiles.Contains(se_file_path.ToLower()) ||
                    modificationFiles.Contains(de_file_path.ToLower()))
                {
                    if (!File.Exists(rmFile))
                    {
                        ed.WriteMessage("\nCustomization file already loaded.");
                    }
                    else
                    {

                        // The unload is queued before the load, so MENUUNLOAD runs first.
                        UnloadLand4Menu();
                        // Find a platform independent way to load a mnu-format menufile for the product version Autocad/BricsCad

                        loadMenuFileName = GetMnuFileNameFromCulture();

                        if (loadMenuFileName != "")
                        {
                            string loadMenuFile = targetDirName + @"\" + loadMenuFileName;
                            
                            activeDoc.SendStringToExecute("_.menuload \"" + loadMenuFile + "\" ", false, false, false);

                            System.Threading.Thread.Sleep(2000);

                        }
                        
                    }

                }
                else
                {

                    // Not registered: the .cuix chosen by culture is loaded when it exists in the
                    // per-user folder; otherwise an alert names the absent path.
                    loadMenuFileName = GetMenuFileNameFromCulture();

                    string loadMenuFile = targetDirName + @"\" + loadMenuFileName;
                    // The queued CUILOAD receives the path with forward slashes.
                    string loadMenuFilePath = loadMenuFile.Replace('\\', '/');

                    if (File.Exists(loadMenuFile))
                    {

                        LoadMyCui(loadMenuFilePath);
                       
                    }
                    else
                    {
                        acad.ShowAlertDialog($"Can't find '{loadMenuFile}' customization file.");
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("Error in LoadLand4Menu() :" + ex.Message, true);
            }


        }
        /// <summary>
        /// Loads the partial menu for a two-letter code passed by VetoLangstdCommand. Codes are
        /// matched case-sensitively: DK, UK, SE and DE; anything else, including GB or lowercase
        /// codes, gets land4dk.cuix. Unlike LoadLand4Menu, any registered partial under the
        /// per-user Menu folder counts as loaded, whatever its language, and CUILOAD is queued with
        /// the activate flag set.
        /// </summary>
        void LoadLand4MenuWithLanguage(string lang)
        {
            string suffix = @"\Land4425\Menu";
            string targetDirName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;
            string checkInModule = targetDirName;
            string loadMenuFile = "";
            switch (lang)
            {
                case "DK":
                    {
                        loadMenuFile = targetDirName + @"\land4dk.cuix";
                        break;
                    }
                case "UK":
                    {
                        loadMenuFile = targetDirName + @"\land4uk.cuix";
                        break;
                    }
                case "SE":
                    {
                        loadMenuFile = targetDirName + @"\land4se.cuix";
                        break;
                    }
                case "DE":
                    {
                        loadMenuFile = targetDirName + @"\land4de.cuix";
                        break;
                    }
                default:
                    {
                        loadMenuFile = targetDirName + @"\land4dk.cuix";
                        break;
                    }
            }


            DocumentCollection docs = acad.DocumentManager;
            Editor ed = docs.MdiActiveDocument.Editor;
            Document activeDoc = docs.MdiActiveDocument;


            try
            {
                AddSupportPath();
                AddTrustedPath();

                // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                // bricscad_85.cuix
                // acad_123.cuix

                var menucustomizationFileName = $"{Acap.GetSystemVariable("MENUNAME")}.cuix";
                CustomizationSection m_curCui = new CustomizationSection(menucustomizationFileName);

                var modificationFiles = m_curCui.PartialCuiFiles;

                bool alreadyLoaded = false;


                // Prefix test ignoring case: a registered land4uk.cuix in that folder also blocks
                // a request for SE.
                foreach (var m in modificationFiles)
                {
                    if (m.StartsWith(checkInModule, StringComparison.OrdinalIgnoreCase))
                    {
                        alreadyLoaded = true;
                        break;
                    }
                }



                if (alreadyLoaded)
                {
                    ed.WriteMessage("\nCustomization file already loaded.");
                }
                else
                {


                    string loadMenuFilePath = loadMenuFile.Replace('\\', '/');

                    if (File.Exists(loadMenuFile))
                    {

                        activeDoc.SendStringToExecute("_.cuiload \"" + loadMenuFilePath + "\" ", true, false, false);
                    }
                    else
                    {
                        acad.ShowAlertDialog($"Can't find '{loadMenuFile}' customization file.");
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("Error in LoadLand4Menu() :" + ex.Message, true);
            }


        }



        /// <summary>
        /// Queues CUILOAD with echo and dialogs off. They are not restored here; later menu-command
        /// handlers set FILEDIA back to 1.
        /// </summary>
        void LoadMyCui(string cuiFile)

        {

            DocumentCollection docs = acad.DocumentManager;
            Document activeDoc = docs.MdiActiveDocument;

            acad.SetSystemVariable("CMDECHO", 0);
            acad.SetSystemVariable("FILEDIA", 0);

            try
            {
                activeDoc.SendStringToExecute("_.cuiload \"" + cuiFile + "\" ", false, false, false);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in LoadMyCui(): " + ex.Message, true);
            }
        }




        /// <summary>
        /// Reports whether the main customization file named by MENUNAME lists one of the four
        /// culture .cuix files in the per-user Menu folder. The section is read from that .cuix
        /// file, so the result follows the saved file; errors are logged and give false.
        /// </summary>
        bool IsLand4MenuLoaded()
        {
            bool ok = false;

            string suffix = @"\Land4425\Menu";
            string targetDirName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;

            string dk_file_path = targetDirName + @"\land4dk.cuix";
            string uk_file_path = targetDirName + @"\land4uk.cuix";
            string se_file_path = targetDirName + @"\land4se.cuix";
            string de_file_path = targetDirName + @"\land4de.cuix";

            try
            {
                // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                // bricscad_85.cuix
                // acad_123.cuix

                var menucustomizationFileName = $"{Acap.GetSystemVariable("MENUNAME")}.cuix";
                CustomizationSection m_curCui = new CustomizationSection(menucustomizationFileName);
                var modificationFiles = m_curCui.PartialCuiFiles;

                if (modificationFiles.Contains(dk_file_path.ToLower()) ||
                        modificationFiles.Contains(uk_file_path.ToLower()) ||
                        modificationFiles.Contains(se_file_path.ToLower()) ||
                        modificationFiles.Contains(de_file_path.ToLower()))
                {
                    ok = true;
                }

            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in IsLand4MenuLoaded(): " + ex.Message, true);
            }
            return ok;
        }

        /// <summary>
        /// Removes the first registered culture partial menu: its group name, the file's base name
        /// in upper case such as LAND4UK for land4uk.cuix, is queued for MENUUNLOAD, and the
        /// partial is removed from the in-memory section, which is saved when modified. With no
        /// matching partial nothing is queued or saved.
        /// </summary>
        void UnloadLand4Menu()
        {
            string unloadmenu = "";
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                // bricscad_85.cuix
                // acad_123.cuix

                var menucustomizationFileName = $"{Acap.GetSystemVariable("MENUNAME")}.cuix";
                CustomizationSection m_curCui = new CustomizationSection(menucustomizationFileName);

                // CMDECHO and FILEDIA are left at 0 here; the command-end handler turns FILEDIA
                // back on in several of its branches.
                acad.SetSystemVariable("CMDECHO", 0);
                acad.SetSystemVariable("FILEDIA", 0);

                foreach (var partialCuiFile in m_curCui.PartialCuiFiles)
                {
                    if (partialCuiFile.ToLower().Contains("land4dk"))
                    {
                        unloadmenu = "LAND4DK";
                        doc.SendStringToExecute("_.menuunload " + unloadmenu + " ", false, false, false);
                        m_curCui.RemovePartialMenu(partialCuiFile, unloadmenu);
                        break;
                    }
                    else if (partialCuiFile.ToLower().Contains("land4uk"))
                    {
                        unloadmenu = "LAND4UK";
                        doc.SendStringToExecute("_.menuunload " + unloadmenu + " ", false, false, false);
                        m_curCui.RemovePartialMenu(partialCuiFile, unloadmenu);
                        break;
                    }
                    else if (partialCuiFile.ToLower().Contains("land4se"))
                    {
                        unloadmenu = "LAND4SE";
                        doc.SendStringToExecute("_.menuunload " + unloadmenu + " ", false, false, false);
                        m_curCui.RemovePartialMenu(partialCuiFile, unloadmenu);
                        break;
                    }
                    else if (partialCuiFile.ToLower().Contains("land4de"))
                    {
                        unloadmenu = "LAND4DE";
                        doc.SendStringToExecute("_.menuunload " + unloadmenu + " ", false, false, false);
                        m_curCui.RemovePartialMenu(partialCuiFile, unloadmenu);
                        break;
                    }
                }


                if (m_curCui.IsModified)
                {
                    m_curCui.Save();
                }

            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($" Error in UnloadLand4Menu() " + ex.Message, true);
            }

        }

        /// <summary>
        /// Looks for a culture menu registered from another install folder. It proceeds only when
        /// the partial list contains a bare name such as land4dk.cuix; then, for each entry whose
        /// upper-cased text contains LAND4425, the folder part is rebuilt by joining every
        /// backslash segment but the last. Example: C:\A\Land4425\Menu\land4dk.cuix gives
        /// C:\A\Land4425\Menu. Returns "" when nothing qualifies or on error.
        /// </summary>
        string OldLand4PathLoaded()
        {
            string oldPath = "";
            string path = "";
            string dk_file_path = "land4dk.cuix";
            string uk_file_path = "land4uk.cuix";
            string se_file_path = "land4se.cuix";
            string de_file_path = "land4de.cuix";

            try
            {

                // Find a platform independent way to get the customization file name for the current product version Autocad/BricsCad.
                // bricscad_85.cuix
                // acad_123.cuix

                var menucustomizationFileName = $"{Acap.GetSystemVariable("MENUNAME")}.cuix";
                CustomizationSection m_curCui = new CustomizationSection(menucustomizationFileName);
                var modificationFiles = m_curCui.PartialCuiFiles;

                if (modificationFiles.Contains(dk_file_path.ToLower()) ||
                        modificationFiles.Contains(uk_file_path.ToLower()) ||
                        modificationFiles.Contains(se_file_path.ToLower()) ||
                        modificationFiles.Contains(de_file_path.ToLower()))
                {

                    foreach (var m in modificationFiles)
                    {
                        path = m;

                        if (path.ToUpper().Contains("LAND4425"))
                        {
                            if (path.Equals(dk_file_path) ||
                                path.Equals(uk_file_path) ||
                                path.Equals(se_file_path) ||
                                path.Equals(de_file_path)
                                )
                            {

                                oldPath = currentPath;
                            }
                            else
                            {
                                var info = path.Split('\\');
                                for (int i = 0; i < info.Length - 1; i++)
                                {
                                    oldPath += info[i];
                                    if (i < info.Length - 2)
                                    {
                                        oldPath += @"\";
                                    }

                                }
                            }

                        }
                    }


                }


            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log($"Error in IsLand4MenuLoaded(): " + ex.Message, true);
            }
            return oldPath;
        }


        /// <summary>
        /// Cleans up after an older install before loading. When OldLand4PathLoaded finds a folder
        /// that is neither currentPath nor the per-user Menu folder, the menu is unloaded and that
        /// folder's support path and TRUSTEDPATHS entries are removed. When the found folder is one
        /// of those two, only isStartUp is cleared. When nothing is found, entries containing
        /// land4424 are removed instead.
        /// </summary>
        public void RemoveLand4OldVersion()
        {

            string Land4OldPath = "";
            string oldPath = "";
            Land4OldPath = OldLand4PathLoaded();


            if (Land4OldPath != "")
            {
                string suffix = @"\Land4425\Menu";
                string targetDirName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;

                if (!Land4OldPath.ToUpper().Equals(currentPath.ToUpper()) &&
                    !Land4OldPath.ToUpper().Equals(targetDirName.ToUpper())
                    )
                {
                    UnloadLand4Menu();
                    oldPath = RemoveLand4OldSupportPath(Land4OldPath);
                    if (oldPath != "")
                    {
                        RemoveLand4OldTrustedPath(oldPath);
                    }

                }

                else
                {
                    isStartUp = false;
                }


            }
            else
            {
                // When no entry matched, the returned text is "land4424" itself, so the
                // TRUSTEDPATHS cut runs with that text.
                oldPath = RemoveLand4OldSupportPath("");
                if (oldPath != "")
                {
                    RemoveLand4OldTrustedPath(oldPath);
                }


            }


        }



        /// <summary>
        /// LINFO command: shows the held checkout's number, customer, expiration text and days left
        /// in a LicenseWarningF dialog with mode T10, or a no-license message when LicenseOk is
        /// false or no handle is held.
        /// </summary>
        [CommandMethod("LINFO")]
        public void LicData()
        {
            DlgMode licWarnMode = DlgMode.T10;
            string ex = "";

            if (LicenseOk && license != 0)
            {
                ex = $"Current license info:\nLicense nr.: {license.ToString()}," +
                    $"\nLicense issued to: {company}," +
                    $"\nLicense expiration date: {Reprise.RLM.marshalToString(Reprise.RLM.rlm_license_exp(license))}," +
                    $"\nLicense will expire in : {Reprise.RLM.rlm_license_exp_days(license)}";
            }
            else
            {
                ex = $"There is no valid license.";
            }

            // MENU : Show license warning dialog box
            LicenseWarningF licenseWarningF = new LicenseWarningF(ex, licWarnMode);

            licenseWarningF.ShowDialog();


        }



        /// <summary>
        /// LL4 command: toggles the load-at-startup setting after a Y/N prompt. It acts only on
        /// version 24 or higher and only when the profile subsection already exists, which the
        /// first-run question in Initialize creates.
        /// </summary>
        [CommandMethod("LL4")]
        public void SaveSettingForLoadLand4()
        {

            string load_unload = "";

            int acadVersionNumber = 0;

            Editor ed = acad.DocumentManager.MdiActiveDocument.Editor;

            try
            {

                object AutoCADversion = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("ACADVER");
                if (AutoCADversion != null)
                {
                    string acadVer = AutoCADversion.ToString().Substring(0, 2);
                    if (acadVer != "")
                    {
                        int.TryParse(acadVer, out acadVersionNumber);
                        if (acadVersionNumber>=24)
                        {
                            using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection settings = Acap.UserConfigurationManager.OpenCurrentProfile())
                            {
                                if (settings != null)
                                {
                                    if (settings.ContainsSubsection(sectionName))
                                    {

                                        using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection l4 = settings.OpenSubsection(sectionName))
                                        {

                                            string loadSetting = (string)l4.ReadProperty(LoadLand4, "");


                                            // A stored "1" offers unload; any other value offers
                                            // load.
                                            if (loadSetting == "1")
                                            {
                                                load_unload = "unload";                                            }
                                            else
                                            {
                                                load_unload = "load";
                                            }
                                            
                                            PromptResult pr;
                                            PromptStringOptions pso =
                                            new PromptStringOptions($"\nDo you want to {load_unload} 'Land4' application (Y/N)? : ");
                                            pr = ed.GetString(pso);
                                            // Only an OK result with "y" or "Y" acts; any other
                                            // answer leaves the setting unchanged.
                                            if ((pr.Status == PromptStatus.OK) && (pr.StringResult.ToUpper() == "Y"))
                                            {
                                                if (loadSetting == "1")
                                                {
                                                    // Unload stores "0" and queues MENUUNLOAD; the
                                                    // license is released later by the command-end
                                                    // handler once the startup phase is over.
                                                    l4.WriteProperty(LoadLand4, "0");

                                                    UnloadLand4Menu();



                                                }
                                                else
                                                {
                                                    // Load follows the startup sequence without checking
                                                    // the license first; CheckLicense runs when the
                                                    // queued CUILOAD ends with no checkout held.
                                                    l4.WriteProperty(LoadLand4, "1");

                                                    CheckOrCreateMenuDirectory();
                                                    RemoveLand4OldVersion();
                                                    System.Threading.Thread.Sleep(2000);
                                                    LoadLand4Menu();

                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }


                    }
                }


            }
            catch (System.Exception ex)
            {
                Log($"Error in SaveSettingForLoadLand4(): " + ex.Message, true);
            }

        }




        /// <summary>
        /// UNLOADLIC command: deletes a license file and unloads the menu. A single .lic in
        /// currentPath is deleted without asking; with several, the user picks the one to delete.
        /// With the menu registered, a checkout whose health is non-zero is checked in now, and a
        /// healthy one stays held until the queued MENUUNLOAD reaches the command-end handler.
        /// </summary>
        [CommandMethod("UNLOADLIC")]
        public void UnloadLic()
        {
            string licenseFileName = "";
            string foundLicenseFile = "";
            try
            {
                DirectoryInfo root = new DirectoryInfo(currentPath);
                // With no .lic file the command only shows an alert.
                if (root.GetFiles("*.lic").Length != 0)
                {
                    if (root.GetFiles("*.lic").Length == 1)
                    {
                        licenseFileName = root.GetFiles("*.lic")[0].Name;
                        foundLicenseFile = System.IO.Path.Combine(currentPath, licenseFileName);
                        System.IO.File.Delete(foundLicenseFile);
                        Log($"License file " + foundLicenseFile + " was deleted.", true);
                    }

                    else if (root.GetFiles("*.lic").Length > 0)
                    {

                        OpenFileDialog openFileDialog1 = new OpenFileDialog();
                        openFileDialog1.InitialDirectory = currentPath;
                        openFileDialog1.Filter = "license files (*.lic)|*.lic";
                        openFileDialog1.FilterIndex = 2;
                        openFileDialog1.Title = "Select a license file to delete it and unload Land4.";
                        openFileDialog1.RestoreDirectory = true;

                        if (openFileDialog1.ShowDialog() == DialogResult.OK)
                        {

                            if (openFileDialog1.FileName != null)
                            {
                                foundLicenseFile = openFileDialog1.FileName;

                                if (foundLicenseFile != "")
                                {
                                    System.IO.File.Delete(foundLicenseFile);
                                    Log($"License file " + foundLicenseFile + " was deleted.", true);

                                    company = "";

                                }


                            }


                        }
                    }


                    if (IsLand4MenuLoaded())
                    {
                        company = "";

                        if (license != 0)
                        {
                            // The health value is stored in the shared status field, which
                            // checkoutStat also reads.
                            status = Reprise.RLM.rlm_get_attr_health(license);

                            if (status != 0)
                            {
                                Reprise.RLM.rlm_checkin(license);

                                Log($"License: " + license.ToString() + " is checked in.", true);
                                if (timer != null)
                                {
                                    timer.Enabled = false;
                                    timer.Elapsed -= sendHeartbeat;
                                }
                                license = 0;
                                LicenseOk = false;
                                RLMLicense.SetLicenseValid(0);

                            }

                        }

                        UnloadLand4Menu();

                    }


                }

                else
                {
                    acad.ShowAlertDialog("No license files found in application directory.");
                }


            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("'UNDLOADLIC' error: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Watches lock-mode changes for langstd calls, identified by fixed character positions in
        /// the global command name; both tests are case-sensitive. A name like (langstd "DK") is
        /// answered with two escape characters, and a name like #(langstd "UK") under
        /// ProtectedAutoWrite also loads the partial menu for its code.
        /// </summary>
        void VetoLangstdCommand(object sender, DocumentLockModeChangedEventArgs e)
        {
            Document doc = acad.DocumentManager.MdiActiveDocument;
            try
            {
                if (doc != null && doc.Editor != null)
                {


                    string sLang = "DK";
                    string currentCommand = e.GlobalCommandName;

                    if (currentCommand != "")
                    {
                        // Example: (langstd "DK") has length 14, characters 1-7 equal to langstd,
                        // and its code DK at positions 10-11.
                        if (currentCommand.Length > 13 && currentCommand.Substring(1, 7) == "langstd")
                        {
                            sLang = currentCommand.Substring(10, 2);

                            // Two escape characters (char 27) queued to cancel the running
                            // command.
                            string esckeys = string.Format("{0}{0}", (char)27);
                            doc.SendStringToExecute(esckeys, false, false, false);

                        }
                        else if ((currentCommand.Length > 14) && currentCommand.Substring(0, 9) == "#(langstd" && e.CurrentMode == DocumentLockMode.ProtectedAutoWrite)
                        {
                            // Example: #(langstd "UK") has length 15 and its code UK at positions
                            // 11-12, which LoadLand4MenuWithLanguage maps to land4uk.cuix.
                            sLang = currentCommand.Substring(11, 2);

                            string esckeys = string.Format("{0}{0}", (char)27);
                            // Queued with the activate flag set, before the CUILOAD that
                            // LoadLand4MenuWithLanguage queues next.
                            doc.SendStringToExecute(esckeys, true, false, false);
                            LoadLand4MenuWithLanguage(sLang);

                        }

                    }

                }

            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Log("AutoCAD error, VetoLangstdCommand(): " + ex.Message, true);
            }

        }

        /// <summary>
        /// Appends a timestamp line, the message and a blank line to Land4425Log.txt in
        /// LocalApplicationData, creating the file on first use; with toFile false the message goes
        /// to the console. IO errors are not caught here and reach the caller.
        /// </summary>
        public static void Log(string str, bool toFile)
        {
            if (toFile)
            {
                string suffix = @"\Land4425Log.txt";
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + suffix;
                StreamWriter writer;
                if (!File.Exists(path))
                {
                    writer = new StreamWriter(path);
                }
                else
                {
                    writer = File.AppendText(path);
                }

                using (writer)
                {
                    writer.WriteLine(DateTime.Now);
                    writer.WriteLine(str);
                    writer.WriteLine();
                }
            }
            else
            {
                Console.WriteLine(str);
            }



        }


        /// <summary>
        /// Loads ImportLISPKoter.dll from this assembly's folder into the process with
        /// Assembly.LoadFrom when the file exists; Initialize calls it only after a valid license.
        /// Load errors are logged.
        /// </summary>
        public void LoadDll()
        {
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                if (File.Exists(Path.Combine(assemblyPath, "ImportLISPKoter.dll")))
                {
                    Assembly.LoadFrom(Path.Combine(assemblyPath, "ImportLISPKoter.dll"));
                }


            }
            catch (System.Exception ex)
            {
                Log(ex.Message, true);

            }
        }

    }






}
