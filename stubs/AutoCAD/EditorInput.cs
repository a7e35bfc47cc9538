// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): the command line is the console.
using System;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
    }

    public class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        /// <summary>
        /// Prints the prompt and reads a line; the end of input cancels.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            Console.Write(options.Message);
            string line = Console.ReadLine();
            return line == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, line.Trim());
        }
    }
}
