// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices and its Core namespace):
// the application, its system variables, profile, documents and their built-in menu commands. It
// keeps its files under LocalApplicationData. Only what the add-in and the host example use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// Holds the one session state that both Application classes share.
    /// </summary>
    public static class Application
    {
        static Dictionary<string, object> variables;

        static Application()
        {
            Reset();
        }

        public static DocumentCollection DocumentManager { get; private set; }

        public static UserConfigurationManager UserConfigurationManager { get; private set; }

        internal static AcadApplication AcadApplication { get; private set; }

        public static object GetSystemVariable(string name)
        {
            object value;
            variables.TryGetValue(name.ToUpperInvariant(), out value);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            variables[name.ToUpperInvariant()] = value;
        }

        /// <summary>
        /// Starts a new session with no documents, reading the files that outlive a session from
        /// the LocalApplicationData that is current now.
        /// </summary>
        internal static void Reset()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(folder);
            variables = new Dictionary<string, object>
            {
                { "ACADVER", "24.1s (LMS Tech)" },
                { "MENUNAME", folder + @"\acad" },
                { "FILEDIA", 1 },
                { "CMDECHO", 1 },
                { "MENUBAR", 0 },
                { "TRUSTEDPATHS", "" },
            };
            DocumentManager = new DocumentCollection();
            UserConfigurationManager = new UserConfigurationManager(folder + @"\Profile.txt");
            AcadApplication = new AcadApplication();
            AcadApplication.Preferences.Files.SupportPath = folder + @"\Support";
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static event EventHandler<BeginQuitEventArgs> BeginQuit;

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static object AcadApplication => Core.Application.AcadApplication;

        public static object GetSystemVariable(string name)
        {
            return Core.Application.GetSystemVariable(name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            Core.Application.SetSystemVariable(name, value);
        }

        public static void ShowAlertDialog(string message)
        {
            Console.WriteLine("\n[Alert] " + message);
        }

        /// <summary>
        /// The stand-in's menus are only their registrations, so there is nothing to reload.
        /// </summary>
        public static void ReloadAllMenus()
        {
        }

        /// <summary>
        /// The host's part at quit: raises BeginQuit.
        /// </summary>
        public static void Quit()
        {
            BeginQuit?.Invoke(null, new BeginQuitEventArgs());
        }

        /// <summary>
        /// The host's part at start: a new session, with no handlers and no documents.
        /// </summary>
        public static void Reset()
        {
            BeginQuit = null;
            Core.Application.Reset();
        }
    }

    public class BeginQuitEventArgs : EventArgs
    {
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public enum DocumentLockMode
    {
        NotLocked,
        Write,
        ProtectedAutoWrite,
    }

    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        public DocumentLockModeChangedEventArgs(string globalCommandName, DocumentLockMode currentMode)
        {
            GlobalCommandName = globalCommandName;
            CurrentMode = currentMode;
        }

        public string GlobalCommandName { get; }

        public DocumentLockMode CurrentMode { get; }
    }

    public class DocumentCollection
    {
        readonly List<Document> documents = new List<Document>();

        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;
        public event EventHandler<DocumentLockModeChangedEventArgs> DocumentLockModeChanged;

        public Document MdiActiveDocument { get; private set; }

        public Document CurrentDocument => MdiActiveDocument;

        /// <summary>
        /// Opens a new drawing, makes it the active one and raises DocumentCreated.
        /// </summary>
        public Document Add(string name)
        {
            Document document = new Document(name);
            documents.Add(document);
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }

        /// <summary>
        /// Raises DocumentToBeDestroyed, then closes the drawing; the last one left becomes active.
        /// </summary>
        public void Close(Document document)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            documents.Remove(document);
            MdiActiveDocument = documents.LastOrDefault();
        }

        /// <summary>
        /// Raised when a command or LISP expression starts in the active drawing.
        /// </summary>
        public void RaiseLockModeChanged(string globalCommandName, DocumentLockMode currentMode)
        {
            DocumentLockModeChanged?.Invoke(this, new DocumentLockModeChangedEventArgs(globalCommandName, currentMode));
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Document
    {
        readonly Queue<string> commands = new Queue<string>();

        internal Document(string name)
        {
            Name = name;
        }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandFailed;
        public event CommandEventHandler CommandCancelled;

        public string Name { get; }

        public Editor Editor { get; } = new Editor();

        public Database Database { get; } = new Database();

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        /// <summary>
        /// Queues the string; it runs once the current command has returned.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (commands)
            {
                commands.Enqueue(command);
            }
        }

        public void RunQueuedCommands()
        {
            string command;
            while ((command = NextCommand()) != null)
            {
                Execute(command);
            }
        }

        string NextCommand()
        {
            lock (commands)
            {
                return commands.Count > 0 ? commands.Dequeue() : null;
            }
        }

        /// <summary>
        /// Runs a built-in menu command: CUILOAD and MENULOAD register a file that exists (a .mnu
        /// as the .cuix of the same name) in the main customization file, lowercase and with
        /// backslashes; MENUUNLOAD and CUIUNLOAD remove the menu group of that name. Esc
        /// characters cancel and run nothing. Returns false for any other command.
        /// </summary>
        public bool Execute(string input)
        {
            if (input.IndexOf((char)27) >= 0)
            {
                Editor.WriteMessage("\n*Cancel*");
                return true;
            }

            string[] parts = input.Trim().TrimStart('_', '.').Split(new char[] { ' ' }, 2);
            string name = parts[0].ToUpperInvariant();
            string argument = parts.Length > 1 ? parts[1].Trim().Trim('"') : "";
            bool load = name == "CUILOAD" || name == "MENULOAD";
            if (!load && name != "MENUUNLOAD" && name != "CUIUNLOAD")
            {
                return false;
            }

            CommandEventArgs e = new CommandEventArgs(name);
            CommandWillStart?.Invoke(this, e);

            CustomizationSection main = new CustomizationSection(Core.Application.GetSystemVariable("MENUNAME") + ".cuix");
            bool done;
            if (load)
            {
                string entry = Path.ChangeExtension(argument, ".cuix").Replace('/', '\\').ToLowerInvariant();
                done = File.Exists(argument);
                if (done && !main.PartialCuiFiles.Contains(entry))
                {
                    main.PartialCuiFiles.Add(entry);
                }
            }
            else
            {
                done = main.PartialCuiFiles.RemoveAll(file => GroupName(file) == argument.ToUpperInvariant()) > 0;
            }
            main.Save();

            Editor.WriteMessage(done ? $"\n{name} {argument}" : $"\n{name}: \"{argument}\" not found.");
            (done ? CommandEnded : CommandFailed)?.Invoke(this, e);
            return true;
        }

        static string GroupName(string file)
        {
            string name = file.Substring(file.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            int dot = name.LastIndexOf('.');
            return (dot < 0 ? name : name.Substring(0, dot)).ToUpperInvariant();
        }
    }

    /// <summary>
    /// A section of the user's profile. Sections and string properties are kept in one file, a
    /// line each, so that they outlive the session.
    /// </summary>
    public interface IConfigurationSection : IDisposable
    {
        bool ContainsSubsection(string name);

        IConfigurationSection OpenSubsection(string name);

        IConfigurationSection CreateSubsection(string name);

        object ReadProperty(string name, object defaultValue);

        void WriteProperty(string name, object value);
    }

    public class UserConfigurationManager
    {
        readonly string file;

        internal UserConfigurationManager(string file)
        {
            this.file = file;
        }

        public IConfigurationSection OpenCurrentProfile()
        {
            return new ProfileSection(file, "");
        }
    }

    /// <summary>
    /// A line of the profile file is a key, a tab and a value. A property's key is its section's
    /// path and its name; a section is kept as its path ending in a backslash.
    /// </summary>
    class ProfileSection : IConfigurationSection
    {
        readonly string file;
        readonly string path;

        public ProfileSection(string file, string path)
        {
            this.file = file;
            this.path = path;
        }

        public bool ContainsSubsection(string name)
        {
            return Load().ContainsKey(Key(name) + @"\");
        }

        public IConfigurationSection OpenSubsection(string name)
        {
            return ContainsSubsection(name) ? new ProfileSection(file, Key(name)) : null;
        }

        public IConfigurationSection CreateSubsection(string name)
        {
            Store(Key(name) + @"\", "");
            return new ProfileSection(file, Key(name));
        }

        public object ReadProperty(string name, object defaultValue)
        {
            string value;
            return Load().TryGetValue(Key(name), out value) ? value : defaultValue;
        }

        public void WriteProperty(string name, object value)
        {
            Store(Key(name), value.ToString());
        }

        public void Dispose()
        {
        }

        string Key(string name)
        {
            return path == "" ? name : path + @"\" + name;
        }

        Dictionary<string, string> Load()
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split(new char[] { '\t' }, 2);
                    entries[parts[0]] = parts.Length > 1 ? parts[1] : "";
                }
            }
            return entries;
        }

        void Store(string key, string value)
        {
            Dictionary<string, string> entries = Load();
            entries[key] = value;
            File.WriteAllLines(file, entries.Select(entry => entry.Key + "\t" + entry.Value));
        }
    }

    /// <summary>
    /// The automation object, whose Preferences.Files.SupportPath the add-in reads and sets by
    /// late binding.
    /// </summary>
    public class AcadApplication
    {
        public AcadPreferences Preferences { get; } = new AcadPreferences();
    }

    public class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    public class AcadPreferencesFiles
    {
        public string SupportPath { get; set; }
    }
}
