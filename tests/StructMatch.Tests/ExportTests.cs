using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using StructMatch.Revit2024;
using Xunit;

namespace StructMatch.Tests {
    public class ExportTests {
        /// <summary>
        /// Bulge of a quarter-circle arc: bulge is tan(sweep / 4), and tan(90° / 4) = tan(22.5°) ≈
        /// 0.41421356237; a leading minus turns the arc clockwise, as in the I's fillets.
        /// </summary>
        const string B = "0.41421356237";
        /// <summary>
        /// Falls just short of 2π ≈ 6.2831853, so the beam given this arc value must be rejected as
        /// a closed or nearly closed curve.
        /// </summary>
        const string ClosedArc = "6.283184";

        /// <summary>
        /// The first item of a signature is the shape's name, checked separately; the rest must
        /// match to 9 decimal places, and the length check rules out extra values.
        /// </summary>
        static void AssertSignature(double[] expected, object signature) {
            object[] actual = (object[])signature;
            Assert.Equal(expected.Length + 1, actual.Length);
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], (double)actual[i + 1], 9);
        }

        [Fact]
        public void SampleModelExportsEveryMember() {
            Exporter exporter = new Exporter();
            Dictionary<string, object> export = (Dictionary<string, object>)exporter.Export(new Application("2023").OpenDocumentFile("sample-model.json"));
            Dictionary<string, Dictionary<string, object>> rows = Models.Rows(export);
            // Four members are comparable and one, the brace checked below, fails with no
            // geometry.
            Assert.Equal(new[] { 4, 0, 1 }, new[] { exporter.Comparable, exporter.DisplayOnly, exporter.Failed });
            Assert.Equal("Sample structure", export["document_title"]);
            Dictionary<string, object> beam = rows["300x600mm"], column = rows["W12x40"], curved = rows["300x600mm curved"];
            Assert.Equal("0Xb4UqK0n7Hf3sM9pLqR1a", beam["ifc_guid"]);
            Assert.True(((MeshData)beam["mesh"]).vertices.Count > 0);
            Assert.Equal("line", ((Dictionary<string, object>)beam["axis"])["kind"]);
            // The beam's top lies on its line, so its physical centre is a foot lower.
            Assert.Equal(9 * 0.3048, ((double[][])((Dictionary<string, object>)beam["axis"])["points"])[0][2], 9);
            AssertSignature(new[] { 0.3048, 0.6096 }, beam["profile_sig"]);
            Assert.Equal("revit_structural_section", beam["profile_source"]);
            // In feet these are 1, 0.8, 0.05 and 0.08, the same numbers as the I's expected
            // signature below.
            AssertSignature(new[] { 0.3048, 0.24384, 0.01524, 0.024384 }, column["profile_sig"]);
            Assert.Equal("IfcColumn", column["type"]);
            Assert.Equal("revit_section_parameters", rows["240x450mm"]["profile_source"]);
            Assert.Equal("polyline", ((Dictionary<string, object>)curved["axis"])["kind"]);
            Assert.Contains(exporter.Report, line => line.Contains("[failed] Generic Brace: No geometry No display geometry"));
            // A fresh Exporter on a freshly opened copy must give the same native_id and
            // export_guid, so ids hold steady between runs.
            Dictionary<string, object> again = Models.Rows(new Exporter().Export(new Application("2023").OpenDocumentFile("sample-model.json")))["300x600mm"];
            Assert.Equal(new[] { beam["native_id"], beam["export_guid"] }, new[] { again["native_id"], again["export_guid"] });
        }

        [Fact]
        public void CurvedBeamFollowsItsPhysicalCentre() {
            // The profile's centroid lies half a foot toward the centre and a foot below the arc.
            string offset = "[[[0,-2],[1,-2],[1,0],[0,0]]]";
            Dictionary<string, Dictionary<string, object>> rows = Models.Rows(new Exporter().Export(Models.Open(
                Models.CurvedBeam("curved", offset, 1.2), Models.CurvedBeam("closed", offset, double.Parse(ClosedArc)),
                Models.CurvedBeam("slanted", "[[[-0.5,-2],[0.5,-2],[0.3,0],[-0.3,0]]]", 1.2))));
            Dictionary<string, object> curved = rows["curved"], axis = (Dictionary<string, object>)curved["axis"];
            Assert.True((bool)curved["comparable"]);
            Assert.Equal("physical_center", axis["role"]);
            List<double[]> points = (List<double[]>)axis["points"];
            Assert.True(points.Count > 10);
            foreach (double[] p in points) {
                // Each axis point must lie within 5e-4 m of a 14.5 ft circle about the vertical
                // through the origin, 9 ft up, which is where the centroid sits.
                Assert.InRange(Math.Sqrt(p[0] * p[0] + p[1] * p[1]) - 14.5 * 0.3048, -5e-4, 5e-4);
                Assert.InRange(p[2] - 9 * 0.3048, -5e-4, 5e-4);
            }
            AssertSignature(new[] { 0.3048, 0.6096 }, curved["profile_sig"]);
            Assert.Equal("revit_original_internal_section", curved["profile_source"]);
            Assert.NotNull(curved["section_major_world"]);
            Assert.Contains(Models.Warnings(curved), w => w.StartsWith("CURVE_ACCEPTED"));
            Assert.False((bool)rows["closed"]["comparable"]);
            Assert.Contains("CURVE_REJECTED: InvalidOperationException: CURVE_UNSUPPORTED: closed or nearly closed reference curve", Models.Warnings(rows["closed"]));
            // A failed cut or section is told apart from a curve that never got as far as cutting.
            Assert.Contains(Models.Warnings(rows["closed"]), w => w.StartsWith("SECTION_NOT_RUN"));
            // The slanted profile is a trapezoid, 1 ft wide at the bottom and 0.6 ft at the top;
            // it must warn SECTION_UNRESOLVED rather than SECTION_NOT_RUN.
            Assert.Contains(Models.Warnings(rows["slanted"]), w => w.StartsWith("SECTION_UNRESOLVED"));
        }

        [Fact]
        public void SectionsAreReadFromEndFaceOutlines() {
            // Loops are [u, v] or [u, v, bulge] in feet, top at v = 0; the box's outer corners are
            // quarter arcs of radius 0.1, such as [0.4, -1.5] to [0.5, -1.4], and its second loop
            // is the hole.
            Dictionary<string, Dictionary<string, object>> rows = Models.Rows(new Exporter().Export(Models.Open(
                Models.Beam("rect", Models.Rectangle),
                Models.Beam("box", "[[[-0.4,-1.5],[0.4,-1.5," + B + "],[0.5,-1.4],[0.5,-0.1," + B + "],[0.4,0],[-0.4,0," + B + "],[-0.5,-0.1],[-0.5,-1.4," + B + "]]," +
                    "[[-0.35,-1.4],[0.35,-1.4," + B + "],[0.4,-1.35],[0.4,-0.15," + B + "],[0.35,-0.1],[-0.35,-0.1," + B + "],[-0.4,-0.15],[-0.4,-1.35," + B + "]]]"),
                Models.Beam("I", "[[[-0.4,-1],[0.4,-1],[0.4,-0.92],[0.075,-0.92,-" + B + "],[0.025,-0.87],[0.025,-0.13,-" + B + "],[0.075,-0.08],[0.4,-0.08],[0.4,0]," +
                    "[-0.4,0],[-0.4,-0.08],[-0.075,-0.08,-" + B + "],[-0.025,-0.13],[-0.025,-0.87,-" + B + "],[-0.075,-0.92],[-0.4,-0.92]]]"),
                Models.Beam("T", "[[[-0.05,-1],[0.05,-1],[0.05,-0.2],[0.4,-0.2],[0.4,0],[-0.4,0],[-0.4,-0.2],[-0.05,-0.2]]]"),
                Models.Beam("C", "[[[-0.2,-1],[0.2,-1],[0.2,-0.85],[-0.1,-0.85],[-0.1,-0.15],[0.2,-0.15],[0.2,0],[-0.2,0]]]"),
                Models.Beam("L", "[[[0,-1],[0.6,-1],[0.6,-0.9],[0.1,-0.9],[0.1,0],[0,0]]]"),
                Models.Beam("unequal", "[[[-0.3,-1],[0.3,-1],[0.3,-0.9],[0.05,-0.9],[0.05,-0.1],[0.4,-0.1],[0.4,0],[-0.4,0],[-0.4,-0.1],[-0.05,-0.1],[-0.05,-0.9],[-0.3,-0.9]]]"),
                Models.Beam("parameters", Models.Rectangle, ",\"type_parameters\":{\"h\":2,\"b\":1}"))));
            // Box: 1.5 deep, 1 wide (u from -0.5 to 0.5), walls 0.1 (inner u from -0.4 to 0.4). I:
            // 1 deep, 0.8 wide, web 0.05 (u ±0.025), flanges 0.08.
            Dictionary<string, double[]> expected = new Dictionary<string, double[]> {
                { "rect", new[] { 1.0, 2 } }, { "box", new[] { 1.5, 1, 0.1 } }, { "I", new[] { 1, 0.8, 0.05, 0.08 } },
                { "T", new[] { 1, 0.8, 0.1, 0.2 } }, { "C", new[] { 1, 0.4, 0.1, 0.15 } }, { "L", new[] { 1, 0.6, 0.1 } }
            };
            foreach (KeyValuePair<string, double[]> shape in expected) {
                Dictionary<string, object> row = rows[shape.Key];
                Assert.Equal("revit_original_end_face", row["profile_source"]);
                // The name is the upper-cased key, such as BOX or L.
                Assert.Equal(shape.Key.ToUpperInvariant(), ((object[])row["profile_sig"])[0]);
                AssertSignature(shape.Value.Select(v => v * 0.3048).ToArray(), row["profile_sig"]);
                Assert.NotNull(row["section_major_world"]);
            }
            // The depth of the I runs vertically; the facing of the T points from its centroid, near the
            // flange on top, to its bounding box's centre below.
            Assert.Equal(new[] { 0.0, 0, 1 }, (double[])rows["I"]["section_major_world"]);
            Assert.Equal(-1.0, ((double[])rows["T"]["section_major_world"])[2], 9);
            // The top flange spans 0.8 ft and the bottom only 0.6 ft, so there is a warning
            // instead of a signature.
            Assert.Null(rows["unequal"]["profile_sig"]);
            Assert.Contains(Models.Warnings(rows["unequal"]), w => w.Contains("unequal flanges"));
            // The same rectangle with type parameters h and b takes its section from those
            // parameters, not from the end face.
            Assert.Equal("revit_section_parameters", rows["parameters"]["profile_source"]);
        }

        [Fact]
        public void DiagnosticsHoldEveryDisplayOnlyMember() {
            Exporter exporter = new Exporter();
            MemoryStream zip = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes the zip's central directory yet
            // leaves the MemoryStream readable for zip.ToArray().
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
                exporter.Diagnostics = archive;
                exporter.Export(Models.Open(Models.Beam("rect", Models.Rectangle), Models.CurvedBeam("closed", Models.Rectangle, double.Parse(ClosedArc))));
            }
            Assert.Equal(1, exporter.DisplayOnly);
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip.ToArray()))) {
                List<string> names = archive.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("members/100003/member.json", names);
                Assert.Contains("members/100003/solid-0/summary.json", names);
                Assert.Contains("members/100003/solid-0/face-0.json", names);
                // Files appear for the display-only member under 100003, and nothing under 100001.
                Assert.DoesNotContain(names, n => n.StartsWith("members/100001/"));
                using (StreamReader reader = new StreamReader(archive.GetEntry("members/100003/member.json").Open()))
                    Assert.Contains("\"capture_errors\":[]", reader.ReadToEnd());
            }
            // The report line names the member file and repeats its count of capture errors, zero
            // to match the empty list above.
            Assert.Contains("100003 DIAGNOSTIC: members/100003/member.json; capture_errors=0", exporter.Report);
        }

        [Fact]
        public void ExportWithoutComparableMembersFails() {
            // A column with a line but no profile leaves nothing comparable, so Export throws, and
            // its message carries the report's failure line.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => new Exporter().Export(Models.Open(
                "{\"category\":\"OST_StructuralColumns\",\"structural_type\":\"Column\",\"family\":\"F\",\"type\":\"empty\",\"line\":[[0,0,0],[0,0,10]]}")));
            Assert.StartsWith("No supported comparable structural members found.", error.Message);
            Assert.Contains("[failed] F: empty No display geometry", error.Message);
        }
    }
}
