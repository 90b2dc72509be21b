/*
 * Treats two positive, finite areas as equal when they differ by no more than a size-scaled
 * allowance.
 */
using System;

namespace StructMatch.Revit2024 {
    internal static class AreaTolerance {
        public static double Allowance(double a, double b) {
            double m = Math.Max(a, b);
            // The allowance is half a percent of the larger area, at least 1e-5 and at most 5
            // percent.
            return Math.Min(Math.Max(m * 0.005, 1e-5), m * 0.05);
        }
        public static bool Accept(double a, double b) {
            return a > 0.0 && b > 0.0 && !double.IsInfinity(a) && !double.IsInfinity(b) &&
                Math.Abs(a - b) <= Allowance(a, b);
        }
    }
}
