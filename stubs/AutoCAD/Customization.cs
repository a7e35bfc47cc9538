// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Customization): the main customization file
// is a plain text file with one registered partial menu a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        readonly string fileName;

        public CustomizationSection(string fileName)
        {
            this.fileName = fileName;
            PartialCuiFiles = File.Exists(fileName) ? File.ReadAllLines(fileName).Where(line => line != "").ToList() : new List<string>();
        }

        public List<string> PartialCuiFiles { get; }

        public bool IsModified { get; private set; }

        public bool RemovePartialMenu(string fileName, string menuGroupName)
        {
            bool removed = PartialCuiFiles.Remove(fileName);
            IsModified |= removed;
            return removed;
        }

        public bool Save()
        {
            File.WriteAllLines(fileName, PartialCuiFiles);
            IsModified = false;
            return true;
        }
    }
}
