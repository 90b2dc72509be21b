/*
 * Exports the active Revit project as a .smrevit package. Execute checks the document and the
 * Revit version, then asks for a target file and runs Exporter. When diagnostics are enabled it
 * also wires up a diagnostics zip and writes Exporter's report. The result is serialized to JSON
 * by JsonOutput and stored as a single model.json entry in a zip. The package is built in a
 * temporary file and moved to the chosen name only after both size checks pass, while MeshData
 * accumulates triangles as vertex arrays plus index triples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace StructMatch.Revit2024 {
    /// <summary>
    /// Read-only transaction mode, so Revit opens no write transaction around this command.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExportCommand : IExternalCommand {
        /// <summary>
        /// Returns Failed with a message for a missing or family document, a wrong Revit version,
        /// or any exception during export, and Cancelled when the save dialog is dismissed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument) {
                message = "Open a Revit project before exporting."; return Result.Failed;
            }
            string version = commandData.Application.Application.VersionNumber;
            // The running Revit version string must equal the build's target year exactly.
            if (version != BuildConfiguration.RevitYear) { message = "This build supports Revit " + BuildConfiguration.RevitYear + " only."; return Result.Failed; }
            bool developmentDiagnostics = BuildConfiguration.EnableDevelopmentDiagnostics;
            using(var dialog=new SaveFileDialog()){
                dialog.Filter="StructMatch Revit package (*.smrevit)|*.smrevit"; dialog.DefaultExt="smrevit"; dialog.FileName="StructMatch.smrevit";
                if(dialog.ShowDialog()!=DialogResult.OK) return Result.Cancelled;
                // A unique temporary name beside the target means a failed export never leaves a
                // partial file under the chosen name.
                string temporary=dialog.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";
                try{
                    var exporter=new Exporter(); object data;
                    string archiveFile=dialog.FileName+".diagnostics.zip";
                    if(developmentDiagnostics){
                        // The diagnostics archive is recreated on each export and stays open while
                        // Exporter runs; the report is written in finally so it exists even when
                        // Export throws.
                        using(var archive=new FileStream(archiveFile,FileMode.Create))using(var diagnosticZip=new ZipArchive(archive,ZipArchiveMode.Create)){
                            exporter.Diagnostics=diagnosticZip; exporter.Report.Add("Display-only geometry diagnostics: "+archiveFile);
                            try{ data=exporter.Export(uidoc.Document); }
                            finally{ File.WriteAllLines(dialog.FileName+".report.txt",exporter.Report,Encoding.UTF8); }
                        }
                    }else data=exporter.Export(uidoc.Document);
                    byte[] raw=Encoding.UTF8.GetBytes(JsonOutput.Serialize(data));
                    // The 64 MB limit applies to the UTF-8 JSON bytes before compression.
                    if(raw.Length>67108864) throw new InvalidOperationException("Export exceeds 64 MB uncompressed. Export a smaller structural model.");
                    // CreateNew fails if the temporary name already exists; disposing the entry
                    // stream, zip and file stream flushes the archive before its length is read
                    // below.
                    using(var stream=new FileStream(temporary,FileMode.CreateNew))using(var zip=new ZipArchive(stream,ZipArchiveMode.Create))
                    using(var part=zip.CreateEntry("model.json",CompressionLevel.Optimal).Open()) part.Write(raw,0,raw.Length);
                    // The compressed size is checked against 20 MB; on failure the catch deletes
                    // the temporary file.
                    if(new FileInfo(temporary).Length>20971520L) throw new InvalidOperationException("Package exceeds the website's 20 MB per-file upload limit.");
                    // File.Replace swaps the package into an existing target, and File.Move is
                    // used when there is none.
                    if(File.Exists(dialog.FileName)) File.Replace(temporary,dialog.FileName,null); else File.Move(temporary,dialog.FileName);
                    string reportFile = dialog.FileName + ".report.txt";
                    TaskDialog.Show("StructMatch " + BuildConfiguration.RevitYear, "Export complete.\nComparable members: "+exporter.Comparable+
                        "\nDisplay-only members: "+exporter.DisplayOnly+"\nFailed members: "+exporter.Failed+
                        "\n\n"+dialog.FileName+"\n\nUpload two IFC / .smrevit files to the updated StructMatch website."+
                        (developmentDiagnostics ? "\nDetails: "+reportFile+"\nGeometry diagnostics: "+archiveFile : ""));
                    return Result.Succeeded;
                }catch(Exception ex){ if(File.Exists(temporary)) File.Delete(temporary); message=ex.Message; return Result.Failed; }
            }
        }
    }

    /// <summary>
    /// Flat triangle list: each Triangle call appends three new vertices and their three indices,
    /// so vertices are never shared and indices.Count equals vertices.Count; for example the second
    /// call adds vertices and indices 3, 4 and 5.
    /// </summary>
    internal sealed class MeshData {
        /// <summary>
        /// The lowercase property names become the JSON keys that JavaScriptSerializer writes.
        /// </summary>
        public List<double[]> vertices { get; set; }
        public List<int> indices { get; set; }
        public MeshData(){ vertices=new List<double[]>(); indices=new List<int>(); }
        public void Triangle(XYZ a, XYZ b, XYZ c) {
            int start=vertices.Count; vertices.Add(Exporter.Metres(a)); vertices.Add(Exporter.Metres(b)); vertices.Add(Exporter.Metres(c));
            indices.Add(start); indices.Add(start+1); indices.Add(start+2);
        }
    }

    internal static class JsonOutput {
        public static string Serialize(object value) {
            // Raises the serializer's default length and recursion limits, using the same 67108864
            // figure as the byte check in Execute.
            var serializer=new JavaScriptSerializer { MaxJsonLength=67108864, RecursionLimit=100 };
            return serializer.Serialize(value);
        }
    }
}
