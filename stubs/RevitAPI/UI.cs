// Stand-in for Revit's UI API (RevitAPIUI.dll, here inside the stand-in's RevitAPI assembly). Revit
// can't run here; the stand-in's host program (stubs/Revit) creates these and calls the command.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI {
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>Writes its title and text to standard output.</summary>
    public static class TaskDialog {
        public static void Show(string title, string mainInstruction) {
            Console.WriteLine(title);
            Console.WriteLine(mainInstruction);
        }
    }
}
