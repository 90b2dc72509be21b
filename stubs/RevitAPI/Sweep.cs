// Stand-in for Revit's API (RevitAPI.dll): solids. Revit can't run here; each solid of the stand-in's
// model files is a profile swept along a line or an arc, with exact areas and volume, planar end caps
// with edge loops, and triangulated faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB {
    public class Solid : GeometryObject {
        internal Sweep Sweep;
        internal readonly FaceArray faces = new FaceArray();
        internal double volume;
        public FaceArray Faces { get { return faces; } }
        public double Volume { get { return volume; } }
    }

    /// <summary>
    /// Loops of profile vertices [u, v, bulge] swept along a path. At each point of the path, v is
    /// Up (the arc's Normal for an arc path) and u = v × tangent; bulge = tan(sweep / 4) of the arc
    /// from a vertex to the next, positive counter-clockwise in (u, v).
    /// </summary>
    internal sealed class Sweep {
        const double ArcStep = Math.PI / 36;
        readonly Curve path;
        readonly XYZ up;
        readonly List<List<double[]>> loops;

        /// <summary>Orients the largest loop counter-clockwise and the others, the holes, clockwise.</summary>
        internal Sweep(Curve path, XYZ up, List<List<double[]>> profile) {
            this.path = path; this.up = up;
            List<List<double[]>> full = profile.Select(loop => loop.Select(p => new[] { p[0], p[1], p.Length > 2 ? p[2] : 0 }).ToList()).ToList();
            List<double> areas = full.Select(loop => Moments(loop)[0]).ToList();
            double largest = areas.Max(a => Math.Abs(a));
            loops = full.Select((loop, i) => (Math.Abs(areas[i]) == largest) == (areas[i] > 0) ? loop : Reverse(loop)).ToList();
        }

        static List<double[]> Reverse(List<double[]> loop) {
            int n = loop.Count;
            return Enumerable.Range(0, n).Select(j => new[] { loop[n - 1 - j][0], loop[n - 1 - j][1], -loop[((n - 2 - j) % n + n) % n][2] }).ToList();
        }

        static void ArcOf(double[] p, double[] q, out double[] centre, out double radius, out double sweep) {
            sweep = 4 * Math.Atan(p[2]);
            double du = q[0] - p[0], dv = q[1] - p[1], chord = Math.Sqrt(du * du + dv * dv), h = 0.5 / Math.Tan(sweep / 2);
            centre = new[] { (p[0] + q[0]) / 2 - dv * h, (p[1] + q[1]) / 2 + du * h };
            radius = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
        }

        static double[] Rotate(double[] p, double[] centre, double angle) {
            double x = p[0] - centre[0], y = p[1] - centre[1];
            return new[] { centre[0] + x * Math.Cos(angle) - y * Math.Sin(angle), centre[1] + x * Math.Sin(angle) + y * Math.Cos(angle) };
        }

        /// <summary>Signed area and first moment in u of a loop, with its arcs.</summary>
        static double[] Moments(List<double[]> loop) {
            double area = 0, moment = 0;
            for (int i = 0; i < loop.Count; i++) {
                double[] p = loop[i], q = loop[(i + 1) % loop.Count];
                double cross = p[0] * q[1] - q[0] * p[1];
                area += cross / 2; moment += (p[0] + q[0]) * cross / 6;
                if (p[2] == 0) continue;
                double[] c; double r, sweep;
                ArcOf(p, q, out c, out r, out sweep);
                double a = Math.Abs(sweep), segment = r * r / 2 * (sweep - Math.Sin(sweep));
                double[] mid = Rotate(p, c, sweep / 2);
                double distance = 4 * r * Math.Pow(Math.Sin(a / 2), 3) / (3 * (a - Math.Sin(a)));
                area += segment; moment += segment * (c[0] + (mid[0] - c[0]) / r * distance);
            }
            return new[] { area, moment };
        }

        /// <summary>Points from p toward q, q left out; arcs every five degrees at the most.</summary>
        static List<double[]> Points(double[] p, double[] q) {
            if (p[2] == 0) return new List<double[]> { p };
            double[] c; double r, sweep;
            ArcOf(p, q, out c, out r, out sweep);
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / ArcStep));
            return Enumerable.Range(0, n).Select(k => Rotate(p, c, sweep * k / n)).ToList();
        }

        void Frame(double raw, out XYZ point, out XYZ u, out XYZ v, out XYZ tangent) {
            point = path.At(raw); tangent = path.Derivative(raw).Normalize();
            Arc arc = path as Arc;
            v = arc != null ? arc.Normal : up;
            u = v.CrossProduct(tangent);
        }

        internal Solid Build() {
            Solid solid = new Solid { Sweep = this };
            List<double[]> moments = loops.Select(Moments).ToList();
            double area = moments.Sum(m => m[0]), moment = moments.Sum(m => m[1]);
            solid.faces.Items.Add(Cap(path.Start, false, area));
            solid.faces.Items.Add(Cap(path.End, true, area));
            Arc arc = path as Arc;
            double turn = path.End - path.Start;
            int rows = path.Segments;
            foreach (List<double[]> loop in loops)
                for (int i = 0; i < loop.Count; i++) {
                    double[] p = loop[i], q = loop[(i + 1) % loop.Count];
                    List<double[]> points = Points(p, q); points.Add(q);
                    // The edge's length, and its length times the u of its centroid.
                    double length = Math.Sqrt(Math.Pow(q[0] - p[0], 2) + Math.Pow(q[1] - p[1], 2)), centre = length * (p[0] + q[0]) / 2;
                    if (p[2] != 0) {
                        double[] c; double r, sweep;
                        ArcOf(p, q, out c, out r, out sweep);
                        double[] mid = Rotate(p, c, sweep / 2);
                        length = r * Math.Abs(sweep);
                        centre = length * (c[0] + (mid[0] - c[0]) * Math.Sin(sweep / 2) / (sweep / 2));
                    }
                    SweptFace side = new SweptFace { area = arc == null ? length * path.Length : (arc.Radius * length - centre) * turn, mesh = new Mesh() };
                    List<XYZ> previous = null;
                    for (int j = 0; j <= rows; j++) {
                        XYZ o, u, v, t;
                        Frame(path.Start + turn * j / rows, out o, out u, out v, out t);
                        List<XYZ> current = points.Select(s => o + u * s[0] + v * s[1]).ToList();
                        if (previous != null)
                            for (int k = 1; k < current.Count; k++)
                                side.mesh.points.AddRange(new[] { previous[k - 1], previous[k], current[k], previous[k - 1], current[k], current[k - 1] });
                        previous = current;
                    }
                    solid.faces.Items.Add(side);
                }
            // On an arc, Pappus: the profile's distance from the axis is the radius less u.
            solid.volume = arc == null ? area * path.Length : area * turn * (arc.Radius - moment / area);
            return solid;
        }

        /// <summary>An end cap: outer loop counter-clockwise about its outward normal, holes clockwise.</summary>
        PlanarFace Cap(double raw, bool end, double area) {
            XYZ o, u, v, t;
            Frame(raw, out o, out u, out v, out t);
            PlanarFace face = new PlanarFace { FaceNormal = end ? t : -t, Origin = o, XVector = end ? u : v, YVector = end ? v : u, area = area, mesh = new Mesh() };
            Func<double[], XYZ> at = s => o + u * s[0] + v * s[1];
            List<List<double[]>> polygons = new List<List<double[]>>();
            foreach (List<double[]> profileLoop in loops) {
                List<double[]> loop = end ? profileLoop : Reverse(profileLoop);
                EdgeArray edges = new EdgeArray();
                for (int i = 0; i < loop.Count; i++) {
                    double[] p = loop[i], q = loop[(i + 1) % loop.Count];
                    if (p[2] == 0) { edges.Items.Add(new Edge(Line.CreateBound(at(p), at(q)))); continue; }
                    double[] c; double r, sweep;
                    ArcOf(p, q, out c, out r, out sweep);
                    XYZ x = (at(p) - at(c)).Normalize(), normal = t * Math.Sign(sweep);
                    edges.Items.Add(new Edge(Arc.Create(at(c), r, 0, Math.Abs(sweep), x, normal.CrossProduct(x))));
                }
                face.loops.Items.Add(edges);
                polygons.Add(loop.SelectMany((p, i) => Points(p, loop[(i + 1) % loop.Count])).ToList());
            }
            foreach (double[][] triangle in Triangles(polygons)) face.mesh.points.AddRange(triangle.Select(at));
            return face;
        }

        /// <summary>
        /// Triangles that cover the polygons with their holes: between each two neighbouring vertex
        /// heights, the crossing edges pair off into trapezoids.
        /// </summary>
        static IEnumerable<double[][]> Triangles(List<List<double[]>> polygons) {
            List<double[][]> edges = polygons.SelectMany(poly => poly.Select((p, i) => new[] { p, poly[(i + 1) % poly.Count] }))
                .Where(e => e[0][1] != e[1][1]).ToList();
            List<double> heights = polygons.SelectMany(poly => poly.Select(p => p[1])).Distinct().OrderBy(h => h).ToList();
            Func<double[][], double, double> cross = (e, h) => e[0][0] + (h - e[0][1]) * (e[1][0] - e[0][0]) / (e[1][1] - e[0][1]);
            for (int k = 0; k + 1 < heights.Count; k++) {
                double low = heights[k], high = heights[k + 1];
                List<double[]> cuts = edges.Where(e => Math.Min(e[0][1], e[1][1]) <= low && Math.Max(e[0][1], e[1][1]) >= high)
                    .Select(e => new[] { cross(e, low), cross(e, high) }).OrderBy(x => x[0] + x[1]).ToList();
                for (int i = 0; i + 1 < cuts.Count; i += 2) {
                    double[] a = { cuts[i][0], low }, b = { cuts[i + 1][0], low }, c = { cuts[i + 1][1], high }, d = { cuts[i][1], high };
                    yield return new[] { a, b, c };
                    yield return new[] { a, c, d };
                }
            }
        }

        internal Solid Transformed(Transform transform) { return new Sweep(path.Transformed(transform), transform.OfVector(up), loops).Build(); }

        /// <summary>
        /// Cuts across the path: with a plane square to the line, or through the arc's axis. On an arc
        /// the half-space is the half-turn from the plane on the normal's side; the piece next to the
        /// plane is kept.
        /// </summary>
        internal Solid Cut(Plane plane) {
            XYZ n = plane.Normal;
            Arc arc = path as Arc;
            double at;
            if (arc == null) {
                Line line = (Line)path;
                if (Math.Abs(n.DotProduct(line.Direction)) < 1 - 1e-9) throw Across();
                at = path.Start + (plane.Origin - path.GetEndPoint(0)).DotProduct(line.Direction);
            } else {
                XYZ radial = plane.Origin - arc.Center;
                radial = radial - arc.Normal * radial.DotProduct(arc.Normal);
                if (Math.Abs(n.DotProduct(arc.Normal)) > 1e-5 || radial.GetLength() < 1e-9 || Math.Abs(radial.Normalize().DotProduct(n)) > 1e-5) throw Across();
                at = Math.Atan2(radial.DotProduct(arc.YDirection), radial.DotProduct(arc.XDirection));
                while (at < path.Start) at += 2 * Math.PI;
                while (at >= path.Start + 2 * Math.PI) at -= 2 * Math.PI;
            }
            bool forward = path.Derivative(at).DotProduct(n) > 0;
            double start = forward ? Math.Max(path.Start, at) : path.Start, end = forward ? path.End : Math.Min(path.End, at);
            if (arc != null) { if (forward) end = Math.Min(end, at + Math.PI); else start = Math.Max(start, at - Math.PI); }
            if (end - start < 1e-9) return null;
            return new Sweep(path.Part(start, end), up, loops).Build();
        }

        static InvalidOperationException Across() {
            return new InvalidOperationException("The Revit stand-in cuts only across the sweep path.");
        }
    }
}
