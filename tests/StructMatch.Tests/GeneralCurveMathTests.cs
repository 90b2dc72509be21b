/*
 * Checks GeneralCurveMath on curves of known shape: a helix, a flat quarter circle, a line traced
 * at uneven speed and a segment that throws outside [0, 1]. Each test first builds a node table
 * with Sample at a chord tolerance, then reads frames, offsets, lengths or parameters back from
 * that table.
 */
using System;
using System.Collections.Generic;
using StructMatch.Revit2024;
using Xunit;
using Node = StructMatch.Revit2024.GeneralCurveMath.Node;

namespace StructMatch.Tests {
    public class GeneralCurveMathTests {
        // A helix of radius 5 m turning 1.5 times while it rises 4 m.
        static double[] Helix(double t) { double a = 3 * Math.PI * t; return new[] { 5 * Math.Cos(a), 5 * Math.Sin(a), 4 * t }; }
        /// <summary>
        /// The exact derivative of Helix; its magnitude is constant, so over t in [0, 1] the helix
        /// is sqrt((15π)² + 16) long.
        /// </summary>
        static double[] HelixTangent(double t) { double a = 3 * Math.PI * t; return new[] { -15 * Math.PI * Math.Sin(a), 15 * Math.PI * Math.Cos(a), 4 }; }

        [Fact]
        public void TablesAtTwoTolerancesAgreeOnLengthAndFrame() {
            List<Node> coarse = GeneralCurveMath.Sample(Helix, HelixTangent, 25e-6), fine = GeneralCurveMath.Sample(Helix, HelixTangent, 6.25e-6);
            double length = Math.Sqrt(Math.Pow(15 * Math.PI, 2) + 16);
            // Chords fall short of the curve, less so at the finer tolerance.
            Assert.InRange(coarse[coarse.Count - 1].S, length - 1e-4, fine[fine.Count - 1].S);
            Assert.InRange(fine[fine.Count - 1].S, coarse[coarse.Count - 1].S, length);
            // Each chord must stay within 25e-6 of the curve: the mid-parameter point, measured
            // from the chord start with its along-chord part removed, leaves its distance from the
            // chord.
            for (int i = 1; i < coarse.Count; i++) {
                double[] chord = GeneralCurveMath.Unit(GeneralCurveMath.Sub(coarse[i].P, coarse[i - 1].P));
                double[] middle = GeneralCurveMath.Sub(Helix((coarse[i].T + coarse[i - 1].T) / 2), coarse[i - 1].P);
                Assert.True(GeneralCurveMath.Norm(GeneralCurveMath.Sub(middle, GeneralCurveMath.Mul(chord, GeneralCurveMath.Dot(middle, chord)))) <= 25e-6);
            }
            // At both ends and one interior parameter, an offset of (0.3, -0.2) in the frame must
            // land nearly alike from either table, with X normal to V and Y a unit vector normal
            // to X.
            foreach (double t in new[] { 0.0, 0.37, 1.0 }) {
                Node a = GeneralCurveMath.Frame(coarse, t, Helix, HelixTangent), b = GeneralCurveMath.Frame(fine, t, Helix, HelixTangent);
                Assert.True(GeneralCurveMath.Norm(GeneralCurveMath.Sub(GeneralCurveMath.Offset(a, 0.3, -0.2), GeneralCurveMath.Offset(b, 0.3, -0.2))) < 5e-5);
                Assert.Equal(0, GeneralCurveMath.Dot(a.X, a.V), 12);
                Assert.Equal(0, GeneralCurveMath.Dot(a.Y, a.X), 12);
                Assert.Equal(1, GeneralCurveMath.Norm(a.Y), 12);
            }
        }

        [Fact]
        public void FramesDoNotTwistAboutAPlaneCurve() {
            // A quarter circle in a horizontal plane: Y starts as world Z and must stay there.
            Func<double, double[]> point = t => new[] { 10 * Math.Cos(t * Math.PI / 2), 10 * Math.Sin(t * Math.PI / 2), 3 };
            Func<double, double[]> tangent = t => new[] { -Math.Sin(t * Math.PI / 2), Math.Cos(t * Math.PI / 2), 0 };
            // Each node has Y along world Z and X pointing at the centre, opposite the outward
            // radial direction, so the frame never turns about the tangent.
            foreach (Node node in GeneralCurveMath.Sample(point, tangent, 25e-6)) {
                Assert.Equal(1, node.Y[2], 9);
                Assert.Equal(-1, GeneralCurveMath.Dot(node.X, GeneralCurveMath.Unit(new[] { node.P[0], node.P[1], 0 })), 9);
            }
        }

        [Fact]
        public void LengthFractionFollowsArcLengthNotParameter() {
            // The tangent is a constant direction, not the derivative 20t, so expected values
            // follow positions: the length is 10, a quarter of it is 2.5, reached where 10t² =
            // 2.5, at t = 0.5.
            Func<double, double[]> point = t => new[] { 10 * t * t, 0, 0 };
            Func<double, double[]> tangent = t => new[] { 1.0, 0, 0 };
            List<Node> nodes = GeneralCurveMath.Sample(point, tangent, 25e-6);
            Assert.Equal(0.5, GeneralCurveMath.AtLengthFraction(nodes, 0.25), 3);
            Assert.Equal(2.5, GeneralCurveMath.Frame(nodes, 0.5, point, tangent).S, 3);
        }

        [Fact]
        public void DerivativeStaysInsideTheCurveAtItsEnds() {
            // Throwing outside [0, 1] fails the test if Derivative samples past either end; the
            // expected result at every t is (3, 4, 0) scaled to unit length.
            Func<double, double[]> point = t => {
                if (t < 0 || t > 1) throw new ArgumentOutOfRangeException("t");
                return new[] { 3 * t, 4 * t, 0 };
            };
            foreach (double t in new[] { 0.0, 0.5, 1.0 })
                Assert.Equal(new[] { 0.6, 0.8, 0 }, Array.ConvertAll(GeneralCurveMath.Derivative(point, t), v => Math.Round(v, 9)));
        }
    }
}
