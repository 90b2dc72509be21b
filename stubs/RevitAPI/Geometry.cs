// Stand-in for Revit's API (RevitAPI.dll): the geometry types. Revit can't run here, so these carry
// only the members that the add-in calls, computing real geometry for the stand-in's model files.
// Lengths are in feet and angles in radians, as in Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB {
    public class DisposableObject : IDisposable {
        public virtual void Dispose() { }
    }

    public class XYZ {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DotProduct(XYZ o) { return X * o.X + Y * o.Y + Z * o.Z; }
        public XYZ CrossProduct(XYZ o) { return new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }
        public double GetLength() { return Math.Sqrt(DotProduct(this)); }
        public XYZ Normalize() { double length = GetLength(); return length == 0 ? this : this / length; }
        public double DistanceTo(XYZ o) { return (this - o).GetLength(); }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static XYZ operator -(XYZ a) { return new XYZ(-a.X, -a.Y, -a.Z); }
        public static XYZ operator *(XYZ a, double s) { return new XYZ(a.X * s, a.Y * s, a.Z * s); }
        public static XYZ operator *(double s, XYZ a) { return a * s; }
        public static XYZ operator /(XYZ a, double s) { return new XYZ(a.X / s, a.Y / s, a.Z / s); }
        public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ")"; }
    }

    public class Transform : DisposableObject {
        public Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public static Transform Identity { get { return CreateTranslation(XYZ.Zero); } }
        public static Transform CreateTranslation(XYZ offset) { return new Transform(offset, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1)); }
        /// <summary>Rotation by angle about an axis through the origin, counter-clockwise about the axis.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> turn = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            return new Transform(XYZ.Zero, turn(new XYZ(1, 0, 0)), turn(new XYZ(0, 1, 0)), turn(new XYZ(0, 0, 1)));
        }
        public XYZ OfVector(XYZ v) { return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z; }
        public XYZ OfPoint(XYZ p) { return Origin + OfVector(p); }
        public Transform Multiply(Transform right) {
            return new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        }
    }

    /// <summary>A bounded curve over the raw parameter range [Start, End].</summary>
    public abstract class Curve : DisposableObject {
        internal double Start, End;
        /// <summary>
        /// Always true here; in Revit an unbound curve, such as one from Line.CreateUnbound, gives
        /// false.
        /// </summary>
        public bool IsBound { get { return true; } }
        public abstract double Length { get; }
        internal abstract XYZ At(double raw);
        internal abstract XYZ Derivative(double raw);
        internal abstract int Segments { get; }
        internal abstract Curve Transformed(Transform transform);
        double Raw(double parameter, bool normalized) { return normalized ? Start + parameter * (End - Start) : parameter; }
        public XYZ Evaluate(double parameter, bool normalized) { return At(Raw(parameter, normalized)); }
        /// <summary>Origin is the point and BasisX the first derivative with respect to the parameter given.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized) {
            double raw = Raw(parameter, normalized);
            // BasisY and BasisZ are zero vectors here, while Revit sets BasisY to the second
            // derivative, which is not zero for an arc.
            return new Transform(At(raw), Derivative(raw) * (normalized ? End - Start : 1), XYZ.Zero, XYZ.Zero);
        }
        public XYZ GetEndPoint(int index) { return At(index == 0 ? Start : End); }
        public double GetEndParameter(int index) { return index == 0 ? Start : End; }
        public IList<XYZ> Tessellate() {
            int n = Segments;
            return Enumerable.Range(0, n + 1).Select(i => At(Start + (End - Start) * i / n)).ToList();
        }
        internal Curve Part(double start, double end) { Curve part = (Curve)MemberwiseClone(); part.Start = start; part.End = end; return part; }
    }

    /// <summary>The raw parameter is the distance from the line's origin.</summary>
    public class Line : Curve {
        XYZ origin;
        public XYZ Direction { get; private set; }
        public static Line CreateBound(XYZ start, XYZ end) {
            // Coinciding points give a zero Direction and a zero Length here, since Normalize
            // returns a zero vector unchanged; Revit's Line.CreateBound throws for a line shorter
            // than its tolerance.
            return new Line { origin = start, Direction = (end - start).Normalize(), Start = 0, End = start.DistanceTo(end) };
        }
        public override double Length { get { return End - Start; } }
        internal override XYZ At(double raw) { return origin + Direction * raw; }
        internal override XYZ Derivative(double raw) { return Direction; }
        internal override int Segments { get { return 1; } }
        internal override Curve Transformed(Transform t) {
            return new Line { origin = t.OfPoint(origin), Direction = t.OfVector(Direction), Start = Start, End = End };
        }
    }

    /// <summary>The raw parameter is the angle from XDirection toward YDirection, counter-clockwise about Normal.</summary>
    public class Arc : Curve {
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal { get { return XDirection.CrossProduct(YDirection); } }
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) {
            // The axes are normalized here and never checked for being perpendicular; Revit's
            // Arc.Create requires unit, perpendicular axes and throws otherwise.
            return new Arc { Center = center, Radius = radius, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize(), Start = startAngle, End = endAngle };
        }
        public override double Length { get { return Radius * (End - Start); } }
        internal override XYZ At(double raw) { return Center + (XDirection * Math.Cos(raw) + YDirection * Math.Sin(raw)) * Radius; }
        internal override XYZ Derivative(double raw) { return (YDirection * Math.Cos(raw) - XDirection * Math.Sin(raw)) * Radius; }
        internal override int Segments { get { return Math.Max(1, (int)Math.Ceiling((End - Start) / (Math.PI / 36))); } }
        internal override Curve Transformed(Transform t) {
            return Create(t.OfPoint(Center), Radius, Start, End, t.OfVector(XDirection), t.OfVector(YDirection));
        }
    }

    public class Plane : DisposableObject {
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) { return new Plane { Normal = normal.Normalize(), Origin = origin }; }
    }

    public class ItemArray<T> : IEnumerable<T> {
        internal readonly List<T> Items = new List<T>();
        public int Size { get { return Items.Count; } }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
    public class EdgeArray : ItemArray<Edge> { }
    public class EdgeArrayArray : ItemArray<EdgeArray> { }
    public class FaceArray : ItemArray<Face> { }

    /// <summary>Each face holds its own edges, whose curves already follow that face.</summary>
    public class Edge {
        readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() { return curve; }
        /// <summary>
        /// The face argument is ignored because each face here stores its own edge curves; Revit
        /// orients a shared edge's curve to suit the face passed in.
        /// </summary>
        public Curve AsCurveFollowingFace(Face face) { return curve; }
    }

    public class Face {
        internal double area;
        internal Mesh mesh;
        internal readonly EdgeArrayArray loops = new EdgeArrayArray();
        public double Area { get { return area; } }
        public EdgeArrayArray EdgeLoops { get { return loops; } }
        public Mesh Triangulate() { return mesh; }
    }
    /// <summary>A side face of a swept solid: area and triangles only.</summary>
    public class SweptFace : Face { }
    public class PlanarFace : Face {
        public XYZ FaceNormal { get; internal set; }
        public XYZ Origin { get; internal set; }
        public XYZ XVector { get; internal set; }
        public XYZ YVector { get; internal set; }
    }

    public class GeometryObject : DisposableObject { }

    /// <summary>Triangles as consecutive triples of vertices.</summary>
    public class Mesh : GeometryObject {
        internal readonly List<XYZ> points = new List<XYZ>();
        public int NumTriangles { get { return points.Count / 3; } }
        public IList<XYZ> Vertices { get { return points; } }
        public MeshTriangle get_Triangle(int index) { return new MeshTriangle(points, 3 * index); }
    }
    public class MeshTriangle {
        readonly List<XYZ> points; readonly int first;
        internal MeshTriangle(List<XYZ> points, int first) { this.points = points; this.first = first; }
        public XYZ get_Vertex(int index) { return points[first + index]; }
    }

    public class GeometryElement : DisposableObject, IEnumerable<GeometryObject> {
        internal readonly List<GeometryObject> Objects = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() { return Objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
    public class GeometryInstance : GeometryObject {
        readonly Solid symbol;
        internal GeometryInstance(Solid symbol, Transform transform) { this.symbol = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() { GeometryElement element = new GeometryElement(); element.Objects.Add(symbol); return element; }
    }

    public enum ViewDetailLevel { Fine }
    public class Options {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public enum BooleanOperationsType { Union }
    public static class BooleanOperationsUtils {
        /// <summary>The part of the solid on the side the plane's normal points to, for a plane across its sweep path.</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane) { return solid.Sweep.Cut(plane); }
        /// <summary>
        /// Always throws, whatever the operation type; Revit computes the union.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type) {
            throw new InvalidOperationException("The Revit stand-in has no boolean union.");
        }
    }
    public static class SolidUtils {
        public static Solid CreateTransformed(Solid solid, Transform transform) { return solid.Sweep.Transformed(transform); }
        /// <summary>
        /// Always throws; Revit returns the solid's separate volumes.
        /// </summary>
        public static IList<Solid> SplitVolumes(Solid solid) { throw new InvalidOperationException("The Revit stand-in has no boolean union."); }
    }
}
