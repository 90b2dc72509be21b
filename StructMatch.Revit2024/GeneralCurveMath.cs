using System;
using System.Collections.Generic;

namespace StructMatch.Revit2024 {
    /// <summary>
    /// Arc-length tables of a curve given by its point and tangent at the normalized parameter t, in
    /// metres. Each node carries a frame: X and Y are unit, square to the tangent V, and Y = V × X.
    /// </summary>
    internal static class GeneralCurveMath {
        internal sealed class Node {
            public double T;
            public double S;
            public double[] P;
            public double[] V;
            public double[] X;
            public double[] Y;
        }

        /// <summary>
        /// Nodes from t = 0 to 1 until no chord strays more than tolerance from the curve. S sums the
        /// chords; X starts from the start tangent alone and is carried by parallel transport, so
        /// tables of one curve at different tolerances agree.
        /// </summary>
        public static List<Node> Sample(Func<double, double[]> point, Func<double, double[]> tangent, double tolerance) {
            List<double> parameters = new List<double> { 0.0 };
            // Eight pieces to begin with, so that a curve that turns back is not read as one chord.
            for (int i = 0; i < 8; i++) Subdivide(point, i / 8.0, (i + 1) / 8.0, tolerance, 0, parameters);
            List<Node> nodes = new List<Node>();
            foreach (double t in parameters) {
                Node node = new Node { T = t, P = point(t), V = Unit(tangent(t)) };
                if (nodes.Count == 0) {
                    // World Z is the reference, unless the curve starts close to vertical.
                    double[] reference = Math.Abs(node.V[2]) < 0.9 ? new[] { 0.0, 0.0, 1.0 } : new[] { 1.0, 0.0, 0.0 };
                    node.X = Unit(Cross(reference, node.V));
                } else {
                    Node last = nodes[nodes.Count - 1];
                    node.S = last.S + Norm(Sub(node.P, last.P));
                    node.X = Transport(last.X, last.V, node.V);
                }
                node.Y = Cross(node.V, node.X);
                nodes.Add(node);
            }
            return nodes;
        }

        private static void Subdivide(Func<double, double[]> point, double a, double b, double tolerance, int depth, List<double> parameters) {
            double[] start = point(a), end = point(b);
            bool within = true;
            foreach (double f in new[] { 0.25, 0.5, 0.75 })
                within &= SegmentDistance(point(a + (b - a) * f), start, end) <= tolerance;
            if (within || depth >= 30) { parameters.Add(b); return; }
            Subdivide(point, a, (a + b) / 2, tolerance, depth + 1, parameters);
            Subdivide(point, (a + b) / 2, b, tolerance, depth + 1, parameters);
        }

        private static double SegmentDistance(double[] p, double[] a, double[] b) {
            double[] chord = Sub(b, a);
            double length = Dot(chord, chord);
            double f = length == 0.0 ? 0.0 : Math.Max(0.0, Math.Min(1.0, Dot(Sub(p, a), chord) / length));
            return Norm(Sub(p, Add(a, Mul(chord, f))));
        }

        /// <summary>Turns x by the smallest rotation that takes the unit tangent from onto to.</summary>
        private static double[] Transport(double[] x, double[] from, double[] to) {
            double[] axis = Cross(from, to);
            double sin = Norm(axis), cos = Dot(from, to);
            if (sin > 1e-15) {
                double[] k = Mul(axis, 1.0 / sin);
                x = Add(Add(Mul(x, cos), Mul(Cross(k, x), sin)), Mul(k, Dot(k, x) * (1.0 - cos)));
            }
            return Unit(Sub(x, Mul(to, Dot(x, to))));
        }

        /// <summary>The parameter at that fraction of the table's length.</summary>
        public static double AtLengthFraction(List<Node> nodes, double fraction) {
            double target = fraction * nodes[nodes.Count - 1].S;
            for (int i = 1; i < nodes.Count; i++) {
                Node a = nodes[i - 1], b = nodes[i];
                if (b.S >= target) return a.T + (b.S > a.S ? (target - a.S) / (b.S - a.S) : 0.0) * (b.T - a.T);
            }
            return nodes[nodes.Count - 1].T;
        }

        /// <summary>The node at exactly t: its point and tangent from the curve, S and the frame from the table.</summary>
        public static Node Frame(List<Node> nodes, double t, Func<double, double[]> point, Func<double, double[]> tangent) {
            int i = 0;
            while (i + 1 < nodes.Count && nodes[i + 1].T <= t) i++;
            Node a = nodes[i];
            double s = a.S;
            if (i + 1 < nodes.Count) s += (t - a.T) / (nodes[i + 1].T - a.T) * (nodes[i + 1].S - a.S);
            double[] v = Unit(tangent(t));
            double[] x = Transport(a.X, a.V, v);
            return new Node { T = t, S = s, P = point(t), V = v, X = x, Y = Cross(v, x) };
        }

        public static double[] Offset(Node node, double x, double y) {
            return Add(node.P, Add(Mul(node.X, x), Mul(node.Y, y)));
        }

        /// <summary>The unit tangent of f at t by central differences, one-sided at the ends of [0, 1].</summary>
        public static double[] Derivative(Func<double, double[]> f, double t) {
            const double step = 1e-6;
            return Unit(Sub(f(Math.Min(1.0, t + step)), f(Math.Max(0.0, t - step))));
        }

        public static double[] Sub(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        public static double[] Add(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        public static double[] Mul(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
        public static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        public static double Norm(double[] a) { return Math.Sqrt(Dot(a, a)); }
        public static double[] Unit(double[] a) { return Mul(a, 1.0 / Norm(a)); }
        private static double[] Cross(double[] a, double[] b) {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
    }
}
