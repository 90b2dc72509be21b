using System;
using System.Collections.Generic;
using System.Linq;

namespace StructMatch.Revit2024 {
    /// <summary>
    /// Reads which section the boundary loops of an end face or cut outline, in local 2-D
    /// coordinates in metres. Signatures follow Exporter.Positive and Exporter.ApiSection.
    /// </summary>
    internal static class SectionOutline {
        // Coordinates that differ by at most a micrometre are the same.
        private const double Tolerance = 1e-6;

        internal sealed class BoundaryEdge {
            public double[] Start;
            public double[] End;
            // Null for a straight edge.
            public double[] Center;
            // The arc's signed angle, counter-clockwise positive.
            public double Sweep;
        }

        /// <summary>
        /// The signature of the outlined section, or null with the reason. Straight edges must run
        /// along the local axes, and an arc only rounds the corner of two perpendicular straight
        /// edges, read as the corner where they meet. orientation is 0 when the major direction runs
        /// along x, 1 along y; roundedArea is the enclosed area with arcs and holes.
        /// </summary>
        public static object[] RecognizeRounded(List<List<BoundaryEdge>> boundaries, out int orientation,
            out double roundedArea, out string reason) {
            orientation = 0;
            List<double> areas = boundaries.Select(loop => Math.Abs(SignedArea(loop))).ToList();
            int outer = areas.IndexOf(areas.Max());
            roundedArea = 2.0 * areas[outer] - areas.Sum();
            List<List<double[]>> polygons = new List<List<double[]>>();
            foreach (List<BoundaryEdge> loop in boundaries) {
                List<double[]> polygon = Corners(loop, out reason);
                if (polygon == null) return null;
                polygons.Add(polygon);
            }
            if (boundaries.Count > 2) { reason = "extra hole: " + (boundaries.Count - 1) + " inner loops"; return null; }
            List<double[]> all = polygons[outer];
            double width = all.Max(p => p[0]) - all.Min(p => p[0]), height = all.Max(p => p[1]) - all.Min(p => p[1]);
            int along = width >= height ? 0 : 1;
            if (boundaries.Count == 2) {
                orientation = along;
                return Box(polygons[outer], polygons[1 - outer], width, height, out reason);
            }
            reason = null;
            // Rows stacked along y give a depth along y; rows stacked along x, a depth along x.
            string rowReason;
            for (int axis = 1; axis >= 0; axis--) {
                List<double[]> rows = Rows(polygons[0], axis);
                if (rows == null) continue;
                object[] section = Classify(rows, out rowReason);
                if (section != null) {
                    string kind = (string)section[0];
                    orientation = kind == "I" || kind == "T" || kind == "C" ? axis : along;
                    reason = "recognized " + kind + " outline";
                    return section;
                }
                reason = reason ?? rowReason;
            }
            reason = reason ?? "unsupported outline";
            return null;
        }

        private static double SignedArea(List<BoundaryEdge> loop) {
            double area = 0.0;
            foreach (BoundaryEdge edge in loop) {
                area += (edge.Start[0] * edge.End[1] - edge.End[0] * edge.Start[1]) / 2.0;
                if (edge.Center != null) {
                    double r = Math.Sqrt(Math.Pow(edge.Start[0] - edge.Center[0], 2) + Math.Pow(edge.Start[1] - edge.Center[1], 2));
                    // The circular segment between the chord and the arc.
                    area += r * r / 2.0 * (edge.Sweep - Math.Sin(edge.Sweep));
                }
            }
            return area;
        }

        /// <summary>0 for an edge along x, 1 along y, -1 for a slanted one.</summary>
        private static int Axis(BoundaryEdge edge) {
            if (Math.Abs(edge.End[1] - edge.Start[1]) <= Tolerance) return 0;
            return Math.Abs(edge.End[0] - edge.Start[0]) <= Tolerance ? 1 : -1;
        }

        private static double Level(BoundaryEdge edge) {
            return Axis(edge) == 0 ? edge.Start[1] : edge.Start[0];
        }

        /// <summary>The corners of the loop with its rounded corners made square.</summary>
        private static List<double[]> Corners(List<BoundaryEdge> loop, out string reason) {
            reason = null;
            int n = loop.Count;
            List<BoundaryEdge> straight = new List<BoundaryEdge>();
            for (int i = 0; i < n; i++) {
                BoundaryEdge edge = loop[i], before = loop[(i + n - 1) % n], after = loop[(i + 1) % n];
                if (edge.Center != null) {
                    if (before.Center != null || after.Center != null || Axis(before) < 0 || Axis(after) < 0 ||
                        Axis(before) == Axis(after) || Math.Abs(Math.Abs(edge.Sweep) - Math.PI / 2.0) > 1e-6) {
                        reason = "unsupported arc: not a quarter arc between two perpendicular straight edges";
                        return null;
                    }
                } else if (Math.Abs(edge.End[0] - edge.Start[0]) > Tolerance || Math.Abs(edge.End[1] - edge.Start[1]) > Tolerance) {
                    if (Axis(edge) < 0) { reason = "slanted edge: straight edges must run along the local axes"; return null; }
                    straight.Add(edge);
                }
            }
            List<double[]> corners = new List<double[]>();
            for (int i = 0; i < straight.Count; i++) {
                BoundaryEdge a = straight[i], b = straight[(i + 1) % straight.Count];
                if (Axis(a) != Axis(b)) corners.Add(Axis(a) == 0 ? new[] { Level(b), Level(a) } : new[] { Level(a), Level(b) });
                // Straight neighbours along one axis must be collinear, and then meet in no corner.
                else if (Math.Abs(Level(a) - Level(b)) > Tolerance) { reason = "unsupported outline: offset parallel edges"; return null; }
            }
            if (corners.Count < 4) { reason = "unsupported outline: fewer than four corners"; return null; }
            return corners;
        }

        /// <summary>A rectangle with one concentric rectangular hole and four equal walls.</summary>
        private static object[] Box(List<double[]> outer, List<double[]> inner, double width, double height, out string reason) {
            if (outer.Count != 4 || inner.Count != 4) { reason = "extra hole: only a rectangular tube may have an inner loop"; return null; }
            double[] walls = {
                inner.Min(p => p[0]) - outer.Min(p => p[0]), outer.Max(p => p[0]) - inner.Max(p => p[0]),
                inner.Min(p => p[1]) - outer.Min(p => p[1]), outer.Max(p => p[1]) - inner.Max(p => p[1])
            };
            if (walls.Max() - walls.Min() > Tolerance || walls.Min() <= 0.0) { reason = "unequal walls: the hole is not concentric with equal walls"; return null; }
            reason = "recognized BOX outline";
            return new object[] { "BOX", Math.Max(width, height), Math.Min(width, height), walls[0] };
        }

        /// <summary>
        /// The rows of the outline stacked along the axis: { low, high, from, to } each, with one
        /// interval [from, to] across; null when a row holds more than one interval.
        /// </summary>
        private static List<double[]> Rows(List<double[]> polygon, int axis) {
            int across = 1 - axis;
            List<double> levels = new List<double>();
            foreach (double level in polygon.Select(p => p[axis]).OrderBy(v => v))
                if (levels.Count == 0 || level - levels[levels.Count - 1] > Tolerance) levels.Add(level);
            List<double[]> rows = new List<double[]>();
            for (int k = 0; k + 1 < levels.Count; k++) {
                double middle = (levels[k] + levels[k + 1]) / 2.0;
                List<double> crossings = new List<double>();
                for (int i = 0; i < polygon.Count; i++) {
                    double[] a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                    if (Math.Min(a[axis], b[axis]) < middle && Math.Max(a[axis], b[axis]) > middle) crossings.Add(a[across]);
                }
                if (crossings.Count != 2) return null;
                rows.Add(new[] { levels[k], levels[k + 1], crossings.Min(), crossings.Max() });
            }
            return rows;
        }

        private static double Span(double[] row) { return row[3] - row[2]; }

        private static double Thickness(double[] row) { return row[1] - row[0]; }

        private static bool Inside(double[] narrow, double[] wide) {
            return narrow[2] >= wide[2] - Tolerance && narrow[3] <= wide[3] + Tolerance && Span(narrow) < Span(wide) - Tolerance;
        }

        private static bool Centred(double[] narrow, double[] wide) {
            return Math.Abs((narrow[2] - wide[2]) - (wide[3] - narrow[3])) <= Tolerance;
        }

        private static bool Flush(double[] narrow, double[] wide) {
            return Math.Abs(narrow[2] - wide[2]) <= Tolerance || Math.Abs(narrow[3] - wide[3]) <= Tolerance;
        }

        /// <summary>RECT, T, L, I or C from rows stacked along the depth.</summary>
        private static object[] Classify(List<double[]> rows, out string reason) {
            double depth = rows[rows.Count - 1][1] - rows[0][0], width = rows.Max(r => r[3]) - rows.Min(r => r[2]);
            reason = "unsupported outline: " + rows.Count + " rows";
            if (rows.Count == 1) return new object[] { "RECT", Math.Min(depth, width), Math.Max(depth, width) };
            if (rows.Count == 2) {
                double[] wide = Span(rows[0]) > Span(rows[1]) ? rows[0] : rows[1], narrow = wide == rows[0] ? rows[1] : rows[0];
                if (!Inside(narrow, wide)) return null;
                if (Flush(narrow, wide)) {
                    if (Math.Abs(Thickness(wide) - Span(narrow)) > Tolerance) { reason = "unequal legs: the two legs differ in thickness"; return null; }
                    return new object[] { "L", Math.Max(depth, width), Math.Min(depth, width), Span(narrow) };
                }
                if (!Centred(narrow, wide)) { reason = "off-centre stem"; return null; }
                return new object[] { "T", depth, width, Span(narrow), Thickness(wide) };
            }
            if (rows.Count != 3 || !Inside(rows[1], rows[0]) || !Inside(rows[1], rows[2])) return null;
            if (Math.Abs(rows[0][2] - rows[2][2]) > Tolerance || Math.Abs(rows[0][3] - rows[2][3]) > Tolerance ||
                Math.Abs(Thickness(rows[0]) - Thickness(rows[2])) > Tolerance) {
                reason = "unequal flanges: the two flanges differ in width, thickness or position";
                return null;
            }
            if (Flush(rows[1], rows[0])) return new object[] { "C", depth, width, Span(rows[1]), Thickness(rows[0]) };
            if (!Centred(rows[1], rows[0])) { reason = "off-centre web"; return null; }
            return new object[] { "I", depth, width, Span(rows[1]), Thickness(rows[0]) };
        }
    }
}
