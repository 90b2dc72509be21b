/*
 * Integrates over a parametric closed boundary with Simpson's rule and samples circular arcs as
 * point lists. The integrator calls back for position and derivative at parameters spread across 0
 * to 1.
 */
using System;
using System.Collections.Generic;

namespace StructMatch.Revit2024 {
    internal static class CurveAxisMath {
        public static double[] IntegrateBoundary(
            Func<double, double[]> evaluate, int steps) {
            double area = 0.0, x = 0.0, y = 0.0;
            for (int i = 0; i <= steps; i++) {
                double[] sample = evaluate(i / (double)steps);
                // Composite Simpson weights 1, 4, 2, ..., 4, 1 over 3·steps, which assume an even
                // step count.
                double w = (i == 0 || i == steps ? 1.0 :
                    (i % 2 == 0 ? 2.0 : 4.0)) / (3.0 * steps);
                // Sample holds x, y, dx, dy; this accumulates twice the enclosed area via Green's
                // theorem.
                area += w * (sample[0] * sample[3] - sample[1] * sample[2]);
                // x and y gather twice the first moments, so x/area and y/area give the centroid.
                x += w * sample[0] * sample[0] * sample[3];
                y -= w * sample[1] * sample[1] * sample[2];
            }
            return new double[] { area, x, y };
        }
        public static List<double[]> SampleDesignArc(double[] center, double[] x,
            double[] y, double radius, double sweep, int segments) {
            if (radius <= 0.0 || sweep <= 0.0 || segments < 1) {
                throw new ArgumentException("Invalid design arc");
            }
            List<double[]> points = new List<double[]>();
            for (int i = 0; i <= segments; i++) {
                // With unit perpendicular axes, segments 2 and sweep π give center+r·x,
                // center+r·y, center−r·x.
                double value = sweep * i / segments;
                double c = Math.Cos(value), s = Math.Sin(value);
                points.Add(new double[] {
                    center[0] + radius * (c * x[0] + s * y[0]),
                    center[1] + radius * (c * x[1] + s * y[1]),
                    center[2] + radius * (c * x[2] + s * y[2])
                });
            }
            return points;
        }
    }
}
