// Stand-in for the Revit host program (Revit.exe): Revit can't run here. Usage:
//   Revit.exe [--version YEAR] MANIFEST [MODEL]
// It opens MODEL (the stand-in's JSON model file) as the active document, loads the command that the
// .addin manifest names and calls it, as Revit does when the user clicks the add-in's button.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            return Run(args) == Result.Failed ? 1 : 0;
        }

        public static Result Run(string[] args) {
            string version = "2023";
            if (args.Length > 1 && args[0] == "--version") { version = args[1]; args = args.Skip(2).ToArray(); }
            if (args.Length < 1 || args.Length > 2) {
                Console.Error.WriteLine("Usage: Revit.exe [--version YEAR] MANIFEST [MODEL]");
                return Result.Failed;
            }
            Application application = new Application(version);
            UIApplication ui = new UIApplication(application);
            if (args.Length == 2) ui.ActiveUIDocument = new UIDocument(application.OpenDocumentFile(args[1]));
            XElement addIn = XDocument.Load(args[0]).Root.Elements("AddIn").First(e => (string)e.Attribute("Type") == "Command");
            string assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), (string)addIn.Element("Assembly"));
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(assembly).CreateInstance((string)addIn.Element("FullClassName"), false);
            string message = "";
            Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine("Result: " + result + (message.Length > 0 ? ": " + message : ""));
            return result;
        }
    }
}
