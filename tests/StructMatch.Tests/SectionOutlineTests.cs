/*
 * Tests how SectionOutline.RecognizeRounded classifies outlines made of straight and arc edges.
 * Loop builds closed outlines from right-angled corners, optionally rounded, and the recognizer
 * returns the kind followed by its dimensions, sets orientation to the axis of the major direction
 * (0 for x, 1 for y), reports net area, and on rejection returns null with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StructMatch.Revit2024;
using Xunit;
using Edge = StructMatch.Revit2024.SectionOutline.BoundaryEdge;

namespace StructMatch.Tests {
    public class SectionOutlineTests {
        /// <summary>A loop through the corners (x, y pairs) with each corner rounded by a quarter arc of the radius.</summary>
        static List<Edge> Loop(double radius, params double[] xy) {
            int n = xy.Length / 2;
            // Indices wrap modulo n, so corner(n) and corner(n + 1) fall back to the first corners
            // and the loop closes.
            Func<int, double[]> corner = i => new[] { xy[2 * ((i + n) % n)], xy[2 * ((i + n) % n) + 1] };
            Func<double[], double[], double[]> unit = (a, b) => {
                double l = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
                return new[] { (b[0] - a[0]) / l, (b[1] - a[1]) / l };
            };
            List<Edge> loop = new List<Edge>();
            for (int i = 0; i < n; i++) {
                // d runs into corner q and next leaves it; each straight edge starts radius past
                // p, where the previous arc ended, and stops radius short of q.
                double[] p = corner(i), q = corner(i + 1), d = unit(p, q), next = unit(q, corner(i + 2));
                double[] end = { q[0] - d[0] * radius, q[1] - d[1] * radius };
                loop.Add(new Edge { Start = new[] { p[0] + d[0] * radius, p[1] + d[1] * radius }, End = end });
                // The quarter arc is centred radius along next from the edge end, so it fits only
                // right-angled corners, and the cross product sign makes left turns positive; for
                // the 2 by 1 rectangle at radius 0.1 the first arc runs from (1.9, 0) to (2, 0.1)
                // about (1.9, 0.1).
                if (radius > 0)
                    loop.Add(new Edge {
                        Start = end, End = new[] { q[0] + next[0] * radius, q[1] + next[1] * radius },
                        Center = new[] { end[0] + next[0] * radius, end[1] + next[1] * radius },
                        Sweep = Math.Sign(d[0] * next[1] - d[1] * next[0]) * Math.PI / 2
                    });
            }
            return loop;
        }

        static object[] Recognize(out int orientation, out double area, out string reason, params List<Edge>[] loops) {
            return SectionOutline.RecognizeRounded(loops.ToList(), out orientation, out area, out reason);
        }

        static void AssertSection(string kind, int orientation, double[] dimensions, params List<Edge>[] loops) {
            int actualOrientation; double area; string reason;
            object[] section = Recognize(out actualOrientation, out area, out reason, loops);
            Assert.True(section != null, reason);
            Assert.Equal(kind, section[0]);
            // Rounding to 9 places keeps floating-point noise from breaking the exact comparison.
            Assert.Equal(dimensions, section.Skip(1).Select(v => Math.Round((double)v, 9)).ToArray());
            Assert.Equal(orientation, actualOrientation);
        }

        [Fact]
        public void RecognizesEachSectionWithItsMajorDirection() {
            AssertSection("RECT", 0, new[] { 1, 2.0 }, Loop(0.1, 0, 0, 2, 0, 2, 1, 0, 1));
            // A 0.4 by 0.6 box with 0.05 walls, so y is the major direction; the inner loop runs
            // clockwise, opposite the outer.
            AssertSection("BOX", 1, new[] { 0.6, 0.4, 0.05 }, Loop(0.02, 0, 0, 0.4, 0, 0.4, 0.6, 0, 0.6), Loop(0.01, 0.05, 0.05, 0.05, 0.55, 0.35, 0.55, 0.35, 0.05));
            // An I lying with its depth along x, root fillets and rounded flange tips.
            AssertSection("I", 0, new[] { 0.4, 0.2, 0.01, 0.02 }, Loop(0.005, 0, 0, 0.02, 0, 0.02, 0.095, 0.38, 0.095, 0.38, 0, 0.4, 0, 0.4, 0.2,
                0.38, 0.2, 0.38, 0.105, 0.02, 0.105, 0.02, 0.2, 0, 0.2));
            AssertSection("T", 1, new[] { 0.3, 0.2, 0.02, 0.03 }, Loop(0, 0, 0, 0.2, 0, 0.2, 0.03, 0.11, 0.03, 0.11, 0.3, 0.09, 0.3, 0.09, 0.03, 0, 0.03));
            // A channel traced clockwise.
            AssertSection("C", 1, new[] { 0.3, 0.1, 0.01, 0.015 }, Loop(0, 0, 0, 0, 0.3, 0.1, 0.3, 0.1, 0.285, 0.01, 0.285, 0.01, 0.015, 0.1, 0.015, 0.1, 0));
            AssertSection("L", 1, new[] { 0.3, 0.2, 0.02 }, Loop(0.002, 0, 0, 0.2, 0, 0.2, 0.02, 0.02, 0.02, 0.02, 0.3, 0, 0.3));
        }

        [Fact]
        public void AreaTakesArcsExactlyAndHolesAway() {
            int orientation; double area; string reason;
            Recognize(out orientation, out area, out reason, Loop(0.1, 0, 0, 2, 0, 2, 1, 0, 1), Loop(0, 0.5, 0.25, 0.5, 0.75, 1.5, 0.75, 1.5, 0.25));
            // Each rounded corner cuts away r² - πr²/4, so four corners at r = 0.1 remove (4 -
            // π)·0.01, and the 1 by 0.5 hole, traced clockwise, removes 0.5.
            Assert.Equal(2 - (4 - Math.PI) * 0.01 - 0.5, area, 12);
        }

        [Fact]
        public void RejectsOutlinesWithAReasonNamingTheFault() {
            List<Edge> slot = Loop(0, 0, 0, 1, 0, 1, 1, 0, 1);
            // The right side becomes a half circle of sweep π, not a quarter-arc corner.
            slot[1] = new Edge { Start = new[] { 1.0, 0 }, End = new[] { 1.0, 1 }, Center = new[] { 1, 0.5 }, Sweep = Math.PI };
            // Each outline carries one fault: flanges 0.6 against 0.8 wide, a web or stem off the
            // middle of a 0.8 flange, legs 0.1 against 0.2 thick, a right wall 0.2 against 0.1, or
            // a second hole.
            Dictionary<string, List<Edge>[]> faults = new Dictionary<string, List<Edge>[]> {
                { "slanted edge", new[] { Loop(0, 0, 0, 1, 0, 1.2, 1, 0, 1) } },
                { "unsupported arc", new[] { slot } },
                { "unequal flanges", new[] { Loop(0, -0.3, -1, 0.3, -1, 0.3, -0.9, 0.05, -0.9, 0.05, -0.1, 0.4, -0.1, 0.4, 0, -0.4, 0, -0.4, -0.1, -0.05, -0.1, -0.05, -0.9, -0.3, -0.9) } },
                { "off-centre web", new[] { Loop(0, 0, 0, 0.8, 0, 0.8, 0.1, 0.2, 0.1, 0.2, 0.9, 0.8, 0.9, 0.8, 1, 0, 1, 0, 0.9, 0.1, 0.9, 0.1, 0.1, 0, 0.1) } },
                { "off-centre stem", new[] { Loop(0, 0, 0, 0.8, 0, 0.8, 0.2, 0.3, 0.2, 0.3, 1, 0.2, 1, 0.2, 0.2, 0, 0.2) } },
                { "unequal legs", new[] { Loop(0, 0, 0, 0.6, 0, 0.6, 0.1, 0.2, 0.1, 0.2, 1, 0, 1) } },
                { "unequal walls", new[] { Loop(0, 0, 0, 1, 0, 1, 1, 0, 1), Loop(0, 0.1, 0.1, 0.1, 0.9, 0.8, 0.9, 0.8, 0.1) } },
                { "extra hole", new[] { Loop(0, 0, 0, 2, 0, 2, 1, 0, 1), Loop(0, 0.1, 0.1, 0.1, 0.9, 0.9, 0.9, 0.9, 0.1), Loop(0, 1.1, 0.1, 1.1, 0.9, 1.9, 0.9, 1.9, 0.1) } }
            };
            foreach (KeyValuePair<string, List<Edge>[]> fault in faults) {
                int orientation; double area; string reason;
                Assert.Null(Recognize(out orientation, out area, out reason, fault.Value));
                // Only the start of the reason is fixed, so detail may follow the fault name.
                Assert.StartsWith(fault.Key, reason);
            }
        }
    }
}
