/*
 * Builds JSON model text for the tests, opens it as a Revit document and reads exported rows back
 * by type name. Beam and CurvedBeam produce member objects, Open wraps them in a members array,
 * writes that to a temp file and opens it, and Rows indexes the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using StructMatch.Revit2024;

namespace StructMatch.Tests {
    /// <summary>Model files of the Revit stand-in, written for a test; lengths in feet.</summary>
    internal static class Models {
        /// <summary>
        /// One loop 1 ft wide and 2 ft deep, from y = -2 up to y = 0.
        /// </summary>
        public const string Rectangle = "[[[-0.5,-2],[0.5,-2],[0.5,0],[-0.5,0]]]";

        /// <summary>
        /// The extra text goes right after the profile inside the member object, so it must begin
        /// with a comma.
        /// </summary>
        public static string Beam(string type, string profile, string extra = "") {
            return "{\"category\":\"OST_StructuralFraming\",\"structural_type\":\"Beam\",\"family\":\"F\",\"type\":\"" + type +
                "\",\"line\":[[0,0,10],[20,0,10]],\"profile\":" + profile + extra + "}";
        }

        /// <summary>On a circle of 15 ft about (0, 0, 10) in plane, counter-clockwise from +X.</summary>
        public static string CurvedBeam(string type, string profile, double end) {
            // The "R" format with the invariant culture writes the end with a dot as decimal
            // separator and without losing digits on any locale.
            return "{\"category\":\"OST_StructuralFraming\",\"structural_type\":\"Beam\",\"family\":\"F\",\"type\":\"" + type +
                "\",\"arc\":{\"center\":[0,0,10],\"radius\":15,\"x\":[1,0,0],\"y\":[0,1,0],\"start\":0,\"end\":" +
                end.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "},\"profile\":" + profile + "}";
        }

        public static string Write(string model) {
            // A new GUID per call keeps tests from writing to the same file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, model);
            return path;
        }

        public static Document Open(params string[] members) {
            return new Application("2023").OpenDocumentFile(Write("{\"members\":[" + string.Join(",", members) + "]}"));
        }

        /// <summary>The exported rows by type name.</summary>
        public static Dictionary<string, Dictionary<string, object>> Rows(object export) {
            // Keys are the name text after its first ": "; ToDictionary throws if two rows share a
            // key.
            return ((List<object>)((Dictionary<string, object>)export)["members"]).Cast<Dictionary<string, object>>()
                .ToDictionary(row => ((string)row["name"]).Substring(((string)row["name"]).IndexOf(": ") + 2));
        }

        public static List<string> Warnings(Dictionary<string, object> row) { return (List<string>)row["warnings"]; }
    }
}
