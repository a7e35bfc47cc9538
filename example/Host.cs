// Host example: plays AutoCAD's part for the add-in on the AutoCAD stand-in in stubs/. It loads the
// add-in DLL, starts its ExtensionApplication, runs the lines typed at the console as AutoCAD's
// command line does, and quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Host
{
    /// <summary>
    /// Plays the AutoCAD process for one add-in. Every public method of the add-in's types is kept
    /// so that a typed command name or LISP call can be matched against its attribute, and one
    /// object of each command class is kept per drawing.
    /// </summary>
    public class AcadHost
    {
        /// <summary>
        /// Created once in the constructor; Quit terminates it after BeginQuit has been raised.
        /// </summary>
        readonly IExtensionApplication application;
        /// <summary>
        /// GetMethods gives the public static and instance methods, inherited ones included. Find
        /// takes the first match in this order.
        /// </summary>
        readonly MethodInfo[] methods;
        /// <summary>
        /// The key is the drawing that is active when the command runs, then the class declaring
        /// the method.
        /// </summary>
        readonly Dictionary<Document, Dictionary<Type, object>> instances = new Dictionary<Document, Dictionary<Type, object>>();
        /// <summary>
        /// Starts at 1 because the constructor opens Drawing1.dwg, so the first NEW gives
        /// Drawing2.dwg. CLOSE never lowers it, so NEW, CLOSE, NEW gives Drawing3.dwg.
        /// </summary>
        int drawings = 1;

        /// <summary>
        /// Opens Drawing1.dwg, then creates the add-in's ExtensionApplication and initializes it.
        /// </summary>
        public AcadHost(Assembly addIn)
        {
            methods = addIn.GetTypes().SelectMany(type => type.GetMethods()).ToArray();
            // The drawing opens before the add-in exists, so Initialize runs with an active
            // drawing, but no handler the add-in attaches sees Drawing1's DocumentCreated.
            Application.DocumentManager.Add("Drawing1.dwg");
            // An assembly without this attribute gives null here, and reading Type then throws
            // NullReferenceException.
            Type type = addIn.GetCustomAttribute<ExtensionApplicationAttribute>().Type;
            application = (IExtensionApplication)Activator.CreateInstance(type);
            application.Initialize();
            // Strings that Initialize queued with SendStringToExecute run only now, after
            // Initialize has returned.
            Application.DocumentManager.MdiActiveDocument.RunQueuedCommands();
        }

        /// <summary>
        /// Runs one typed line, then the active drawing's queued strings. A LISP function's value
        /// is returned.
        /// </summary>
        public object Run(string line)
        {
            DocumentCollection documents = Application.DocumentManager;
            string command = line.Trim();
            object result = null;
            MethodInfo method;
            if (command.StartsWith("("))
            {
                // The name is the text after the opening parentheses, up to the first space or
                // ')': "(myfn 1 2)" and "(myfn)" both give "myfn". The arguments are never parsed,
                // and the function gets an empty ResultBuffer.
                method = Find<LispFunctionAttribute>(command.TrimStart('(').Split(' ', ')')[0], attribute => attribute.GlobalName);
                if (method != null)
                {
                    // The function's return value is unboxed as a TypedValue, and only its Value
                    // reaches Main.
                    result = ((TypedValue)Invoke(method, new ResultBuffer())).Value;
                }
                else
                {
                    // An unknown expression is not evaluated. It only reaches the add-in's
                    // DocumentLockModeChanged handlers, as "#" followed by the whole text, e.g.
                    // "#(foo)".
                    documents.RaiseLockModeChanged("#" + command, DocumentLockMode.ProtectedAutoWrite);
                }
            }
            else if ((method = Find<CommandMethodAttribute>(command, attribute => attribute.GlobalName)) != null)
            {
                Invoke(method);
            }
            else if (command.ToUpperInvariant() == "NEW")
            {
                // Add-in commands are searched first, so an add-in command named NEW or CLOSE
                // (compared case-insensitively) hides these.
                drawings++;
                documents.Add($"Drawing{drawings}.dwg");
            }
            else if (command.ToUpperInvariant() == "CLOSE")
            {
                documents.Close(documents.MdiActiveDocument);
            }
            else if (!documents.MdiActiveDocument.Execute(command))
            {
                Console.WriteLine($"\nUnknown command \"{command}\".");
            }
            // The ?. is needed because closing the last drawing leaves no active one. This also
            // runs strings queued by the command that just ran.
            documents.MdiActiveDocument?.RunQueuedCommands();
            return result;
        }

        /// <summary>
        /// Raises BeginQuit, then terminates the add-in.
        /// </summary>
        public void Quit()
        {
            // BeginQuit handlers run while the add-in is still initialized; Terminate comes last.
            Application.Quit();
            application.Terminate();
        }

        MethodInfo Find<T>(string name, Func<T, string> globalName) where T : Attribute
        {
            // The comparison ignores case, and a method with several attributes of T matches on
            // any of their names.
            return methods.FirstOrDefault(m => m.GetCustomAttributes<T>().Any(a => string.Equals(globalName(a), name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A command of an instance method runs on one instance of its class per drawing.
        /// </summary>
        object Invoke(MethodInfo method, params object[] arguments)
        {
            object target = null;
            // Static methods are invoked with a null target. Otherwise the class is created
            // through its parameterless constructor on first use in each drawing and reused after
            // that.
            if (!method.IsStatic)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (!instances.ContainsKey(document))
                {
                    instances[document] = new Dictionary<Type, object>();
                }
                if (!instances[document].TryGetValue(method.DeclaringType, out target))
                {
                    target = Activator.CreateInstance(method.DeclaringType);
                    instances[document][method.DeclaringType] = target;
                }
            }
            return method.Invoke(target, arguments);
        }

        public static void Main(string[] args)
        {
            // Without an argument, the add-in is RegClass.dll next to the host.
            string addIn = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegClass.dll");
            AcadHost host = new AcadHost(Assembly.LoadFrom(addIn));
            Console.Write("\nCommand: ");
            string line;
            // Input ends at end of stream or at QUIT in any case and with any surrounding spaces.
            while ((line = Console.ReadLine()) != null && line.Trim().ToUpperInvariant() != "QUIT")
            {
                try
                {
                    // Blank lines never reach Run, so they neither run queued strings nor print
                    // anything.
                    object result = line.Trim() == "" ? null : host.Run(line);
                    if (result != null)
                    {
                        Console.Write("\n" + result);
                    }
                }
                catch (TargetInvocationException e)
                {
                    // Only failures inside the invoked add-in method arrive wrapped in
                    // TargetInvocationException. Any other exception ends the program.
                    Console.Write("\nError: " + e.InnerException.Message);
                }
                Console.Write("\nCommand: ");
            }
            Console.WriteLine();
            host.Quit();
        }
    }
}
