/*
 * Exports the structural framing and column family instances of a Revit document as member records
 * in metres. Each record carries a display mesh of the current geometry and, when the geometry
 * checks pass, a physical-centre axis and a cross-section signature. Export calls ReadMember per
 * instance, and ReadMember builds the mesh and then calls ReadDesignGeometry. Straight members and
 * columns go through end-face checks there, while curved location curves go to
 * ReadCurvedDesignGeometry, which slices the original solid along the curve. Both paths name the
 * section through ResolveSection, which tries the structural-section API, then section parameters,
 * then the outline read by FaceSection; members left non-comparable are written as JSON into the
 * optional Diagnostics zip.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace StructMatch.Revit2024
{
    internal sealed class Exporter
    {
        /// <summary>
        /// Human-readable log: two header lines, then lines for members with warnings, failures and
        /// diagnostic results; it is embedded in the export result, and its first 12 lines go into
        /// the no-comparable error.
        /// </summary>
        public readonly List<string> Report = new List<string>();
        /// <summary>
        /// Raised by AddMesh or by the totals in Export to abort the whole export; Export turns it
        /// into one InvalidOperationException instead of counting a single failed member.
        /// </summary>
        private sealed class ExportLimitException : Exception {}
        /// <summary>
        /// Revit internal lengths are in feet; every length written out is multiplied by this,
        /// squared for areas and cubed for volumes.
        /// </summary>
        private const double FeetToMetres = 0.3048;
        /// <summary>
        /// Counters raised by ReadMember (Comparable, DisplayOnly) and by Export (Failed); nothing
        /// in this class resets them.
        /// </summary>
        public int Comparable;
        public int DisplayOnly;
        public int Failed;
        /// <summary>
        /// Optional archive for per-member diagnostic JSON; when null, ReadMember skips
        /// diagnostics. It is never created or disposed here.
        /// </summary>
        public System.IO.Compression.ZipArchive Diagnostics;

        /// <summary>
        /// Keeps the planar faces lying in the plane through origin with normal tangent. The face
        /// normal must be parallel to tangent, in either direction, to a dot of 0.999999, and the
        /// face origin must lie less than 0.1 mm from the plane. tangent is used both for the
        /// parallel test and as the distance direction, so it has to be a unit vector.
        /// </summary>
        private static List<PlanarFace> FacesOnPlane(Solid solid, XYZ origin, XYZ tangent)
        {
            List<PlanarFace> faces = new List<PlanarFace>();
            foreach (Face raw in solid.Faces)
            {
                PlanarFace candidate = raw as PlanarFace;
                if (candidate == null || Math.Abs(candidate.FaceNormal.Normalize().DotProduct(tangent)) <= .999999 ||
                    Math.Abs((candidate.Origin - origin).DotProduct(tangent)) * FeetToMetres >= 1e-4)
                    continue;
                faces.Add(candidate);
            }
            return faces;
        }

        /// <summary>
        /// Assertion helper: a false condition throws InvalidOperationException with the reason
        /// text, which the callers' catch blocks turn into trace entries.
        /// </summary>
        private static void CurveCheck(bool condition, string reason)
        {
            if (!condition)
                throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// OfVector applies only the rotational part of the transform, so the result is the
        /// direction turned about normal by angle radians, with no translation.
        /// </summary>
        private static XYZ RotateVector(XYZ normal, XYZ vector, double angle)
        {
            using (Transform rotation = Transform.CreateRotation(normal, angle))
                return rotation.OfVector(vector);
        }

        /// <summary>
        /// Finds a planar face's area centroid in model coordinates from its boundary alone, by
        /// integrating each edge in the face's 2D frame (Origin, XVector, YVector). Only lines and
        /// arcs are allowed. Arcs are sampled at 64, then 128, then 256 points, and the estimate is
        /// accepted once two successive ones agree within 1e-6 m and the enclosed area matches
        /// face.Area. The earliest acceptance is therefore at 128 samples; otherwise the method
        /// throws.
        /// </summary>
        private static XYZ CurveFaceCentroid(PlanarFace face)
        {
            XYZ origin = face.Origin;
            XYZ axisX = face.XVector.Normalize();
            XYZ axisY = face.YVector.Normalize();
            XYZ previous = null;
            foreach (int sampleCount in new[] { 64, 128, 256 })
            {
                double area = 0.0;
                double momentX = 0.0;
                double momentY = 0.0;
                foreach (EdgeArray loop in face.EdgeLoops)
                {
                    foreach (Edge edge in loop)
                    {
                        // AsCurveFollowingFace orients each edge along the face's loop, so that
                        // outer and inner loops add up with consistent signs.
                        Curve curve = edge.AsCurveFollowingFace(face);
                        CurveCheck(curve is Line || curve is Arc, "CURVE_CENTROID: unsupported boundary curve");
                        // A straight edge needs only its two end samples; arcs use the current
                        // refinement level.
                        int required = curve is Line ? 2 : sampleCount;
                        double[] integral = CurveAxisMath.IntegrateBoundary(delegate(double t)
                        {
                            // Bound curves are evaluated with normalized parameters, so t is
                            // treated as running over [0,1]. An unbound curve can only be a full
                            // Arc here, and its t is mapped to the raw angle t·2π.
                            double parameter = curve.IsBound ? t : t * 2.0 * Math.PI;
                            XYZ local = curve.Evaluate(parameter, curve.IsBound) - origin;
                            double length = curve.IsBound ? curve.Length : 2.0 * Math.PI * ((Arc)curve).Radius;
                            // The unit tangent is scaled by the curve length, giving the
                            // derivative with respect to the normalized parameter; for a 2 ft line
                            // it is the direction times 2.
                            XYZ tangential = curve.ComputeDerivatives(parameter, curve.IsBound).BasisX.Normalize() * length;
                            return new[] { local.DotProduct(axisX), local.DotProduct(axisY), tangential.DotProduct(axisX), tangential.DotProduct(axisY) };
                        }, required);
                        area += integral[0];
                        momentX += integral[1];
                        momentY += integral[2];
                    }
                }
                // The first integral component summed over all loops is treated as twice the
                // signed area, because its half is compared with face.Area below. A value near
                // zero means nothing is enclosed, and the divisions that follow would then divide
                // by almost zero.
                CurveCheck(Math.Abs(area) > 1e-12, "CURVE_CENTROID: degenerate face");
                // Both moments are divided by the same signed value, so reversing every loop's
                // orientation leaves the centroid unchanged.
                XYZ current = origin + axisX * (momentX / area) + axisY * (momentY / area);
                double enclosedArea = Math.Abs(area) / 2.0;
                // Closure check on the sampled boundary: half the absolute integral must equal
                // face.Area to a relative 1e-6.
                bool closed = Math.Abs(enclosedArea - face.Area) <= face.Area * 1e-6;
                // The first pass has no previous estimate, so the 64-sample result only seeds
                // previous.
                if (previous != null && current.DistanceTo(previous) * FeetToMetres < 1e-6 && closed)
                    return current;
                previous = current;
            }
            throw new InvalidOperationException("CURVE_CENTROID: boundary integration failed area/convergence check");
        }

        /// <summary>
        /// Converts a model point from feet to a metre triple; for example, (10, 0, 3) ft becomes
        /// (3.048, 0, 0.9144) m.
        /// </summary>
        public static double[] Metres(XYZ p)
        {
            return new[] { p.X * FeetToMetres, p.Y * FeetToMetres, p.Z * FeetToMetres };
        }
        /// <summary>
        /// Direction components are copied unscaled because unit vectors carry no length unit.
        /// </summary>
        private static double[] Vector(XYZ p)
        {
            return new[] { p.X, p.Y, p.Z };
        }
        /// <summary>
        /// Inverse of Vector; when p holds metres, callers divide the result by FeetToMetres to get
        /// back to feet.
        /// </summary>
        private static XYZ Xyz(double[] p)
        {
            return new XYZ(p[0], p[1], p[2]);
        }

        /// <summary>
        /// One planar slice of a curved member. Parameter is the normalized curve parameter of the
        /// cut, Area and Centroid stay in internal feet, Direction is the section's major direction
        /// in model coordinates or null, and Signature is the profile array.
        /// </summary>
        private sealed class CurveSection
        {
            public double Parameter;
            public double Area;
            public XYZ Centroid;
            public XYZ Direction;
            public object[] Signature;
        }

        /// <summary>
        /// Cuts the member solid with the plane through point, normal to tangent, and reads the
        /// single section face in that plane. FaceSection must recognise the face or the slice
        /// throws. When resolve is set, which happens only for a member's first slice, the profile
        /// is also named through ResolveSection and source reports its origin. An empty cut, zero
        /// or several faces in the plane, or an unrecognised section all throw.
        /// </summary>
        private static CurveSection ReadGeneralSlice(FamilyInstance instance, Solid solid, XYZ point, XYZ tangent,
            double parameter, List<string> trace, bool resolve, out string source)
        {
            source = null;
            Solid cut = null;
            try
            {
                // CutWithHalfSpace keeps the solid on one side of the plane, so the kept part has
                // a face lying in the plane, and that face is the cross-section.
                using (Plane plane = Plane.CreateByNormalAndOrigin(tangent, point))
                    cut = BooleanOperationsUtils.CutWithHalfSpace(solid, plane);
                CurveCheck(cut != null, "CURVE_SLICE: empty cut; t=" + parameter);
                List<PlanarFace> candidates = FacesOnPlane(cut, point, tangent);
                // Several faces in the plane, for example where the solid crosses the plane twice,
                // are rejected rather than guessed.
                CurveCheck(candidates.Count == 1, "CURVE_SLICE: ambiguous/missing section; count=" + candidates.Count + "; t=" + parameter);
                XYZ major;
                string evidence;
                object[] signature = FaceSection(candidates[0], tangent, out major, out evidence);
                CurveCheck(signature != null, "CURVE_SECTION: t=" + parameter + "; " + evidence);
                if (resolve)
                {
                    // The same face is passed as both ends, so ResolveSection's two outline
                    // readings agree whenever FaceSection succeeds, which the check above already
                    // ensures.
                    signature = ResolveSection(instance, new List<PlanarFace> { candidates[0], candidates[0] },
                        tangent, trace, out major, out source);
                    CurveCheck(signature != null, "CURVE_SECTION: all profile sources rejected");
                    // The face is an internal cut rather than a member end, so the source label is
                    // changed to say so.
                    if (source == "revit_original_end_face")
                        source = "revit_original_internal_section";
                }
                trace.Add("CURVE_SLICE_VALIDATED: t=" + parameter + "; " + evidence);
                // Area stays in square feet and Centroid comes from boundary integration; the
                // caller compares both across slices.
                return new CurveSection
                {
                    Parameter = parameter,
                    Area = candidates[0].Area,
                    Centroid = CurveFaceCentroid(candidates[0]),
                    Signature = signature,
                    Direction = major
                };
            }
            finally
            {
                // The cut solid is created here, so it is disposed here, including when a check
                // throws.
                if (cut != null)
                    cut.Dispose();
            }
        }

        /// <summary>
        /// Builds a physical-centre polyline axis for a member whose location curve is not a line.
        /// The reference curve is sampled into arc-length frames and the original solid is sliced
        /// at 11 length fractions. The mean in-frame offset of the slice centroids is then used as
        /// a constant offset of the true centreline from the reference. Slices must share one
        /// profile and area, follow the offset within 0.5 mm and twist consistently, and extra
        /// slices added every 10 degrees of turning are checked the same way. Any failed check ends
        /// in a CURVE_REJECTED trace entry with row["comparable"] left false.
        /// </summary>
        private static void ReadCurvedDesignGeometry(FamilyInstance instance, Curve curve, Options options,
            Dictionary<string, object> row, List<string> trace)
        {
            // An unbound curve has no start and end to span; it returns before the try, so nothing
            // has been allocated yet.
            if (!curve.IsBound)
            {
                trace.Add("CURVE_UNSUPPORTED: requires bounded open curve");
                return;
            }
            List<Solid> solids = new List<Solid>();
            try
            {
                // End points closer than 0.1 mm indicate a closed or nearly closed reference loop.
                CurveCheck(curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) * FeetToMetres > 1e-4,
                    "CURVE_UNSUPPORTED: closed or nearly closed reference curve");
                // Both delegates take the normalized parameter t: point returns metres and tangent
                // a unit direction, matching the Metres values that later frame comparisons use.
                Func<double, double[]> point = delegate(double t)
                {
                    return Metres(curve.Evaluate(t, true));
                };
                Func<double, double[]> tangent = delegate(double t)
                {
                    return Vector(curve.ComputeDerivatives(t, true).BasisX.Normalize());
                };
                // Reference frames sampled at a 25e-6 tolerance; the last node's S is reported as
                // the reference length in metres and must exceed 0.1 mm.
                List<GeneralCurveMath.Node> frames = GeneralCurveMath.Sample(point, tangent, 25e-6);
                CurveCheck(frames.Last().S > 1e-4, "CURVE_LENGTH: degenerate reference");
                // The instance transform is applied here so that the solids sit in the same model
                // coordinates as the location curve.
                using (GeometryElement geometry = instance.GetOriginalGeometry(options))
                    ReadGeometry(geometry, instance.GetTransform(), null, solids);
                // A null union has already written its reason to trace, so the method just stops.
                Solid solid = CombineOriginalSolids(solids, trace);
                if (solid == null) return;
                List<CurveSection> sections = new List<CurveSection>();
                List<double[]> residuals = new List<double[]>();
                string profileSource = null;
                // Eleven slices between 10% and 90% of the length; the outer 10% at each end is
                // never sliced.
                foreach (double fraction in new[] { .10, .20, .25, .30, .40, .50, .60, .70, .75, .80, .90 })
                {
                    double t = GeneralCurveMath.AtLengthFraction(frames, fraction);
                    GeneralCurveMath.Node frame = GeneralCurveMath.Frame(frames, t, point, tangent);
                    string source;
                    // Frame points are in metres, so they are divided back to feet for the cut.
                    // Only the first slice, made while sections is still empty, resolves the
                    // profile and its source.
                    CurveSection section = ReadGeneralSlice(instance, solid, Xyz(frame.P) / FeetToMetres, Xyz(frame.V),
                        t, trace, sections.Count == 0, out source);
                    if (sections.Count == 0) profileSource = source;
                    sections.Add(section);
                    // Centroid residual from the reference point, expressed on the frame's X and Y
                    // axes; a centroid 30 mm off along frame X gives (0.030, 0.000).
                    double[] local = GeneralCurveMath.Sub(Metres(section.Centroid), frame.P);
                    residuals.Add(new[] { GeneralCurveMath.Dot(local, frame.X), GeneralCurveMath.Dot(local, frame.Y) });
                }
                CurveSection first = sections[0];
                object[] sig = first.Signature;
                string kind = (string)sig[0];
                // Profile kinds outside these eight reject the member.
                CurveCheck(kind == "RECT" || kind == "BOX" || kind == "I" || kind == "CIRCLE" || kind == "PIPE" ||
                    kind == "T" || kind == "C" || kind == "L", "CURVE_SECTION: unsupported profile family");
                row["profile_sig"] = sig;
                row["profile_source"] = profileSource;
                // The averaged residual becomes one constant shift along the whole curve; x
                // residuals of 0.029, 0.030 and 0.031 m give offsetX 0.030 m.
                double offsetX = residuals.Average(v => v[0]);
                double offsetY = residuals.Average(v => v[1]);
                // corrected gives the offset centreline in metres at t, and correctedTangent gives
                // its numeric derivative, which is later compared with the reference tangent.
                Func<double, double[]> corrected = delegate(double t)
                {
                    return GeneralCurveMath.Offset(GeneralCurveMath.Frame(frames, t, point, tangent), offsetX, offsetY);
                };
                Func<double, double[]> correctedTangent = delegate(double t)
                {
                    return GeneralCurveMath.Derivative(corrected, t);
                };
                // The first slice's major direction is stored as components in its own frame, so
                // it can be carried to any t by recombining them with that t's frame axes.
                GeneralCurveMath.Node firstFrame = GeneralCurveMath.Frame(frames, first.Parameter, point, tangent);
                double dirX = first.Direction == null ? 0.0 : first.Direction.DotProduct(Xyz(firstFrame.X));
                double dirY = first.Direction == null ? 0.0 : first.Direction.DotProduct(Xyz(firstFrame.Y));
                // Checks one slice against the fit: centroid within 0.5 mm of the offset
                // centreline, the same signature as the first slice, area within 0.5%, and a major
                // direction matching the transported one. recut only labels the trace entry.
                Action<CurveSection, bool> validateSection = delegate(CurveSection section, bool recut)
                {
                    double t = section.Parameter;
                    GeneralCurveMath.Node frame = GeneralCurveMath.Frame(frames, t, point, tangent);
                    double residual = GeneralCurveMath.Norm(GeneralCurveMath.Sub(Metres(section.Centroid), corrected(t)));
                    CurveCheck(residual < 5e-4, "CURVE_CENTROIDS: residual exceeds 0.5 mm; t=" + t);
                    CurveCheck(SameSection(sig, section.Signature) && Math.Abs(section.Area - first.Area) < first.Area * .005,
                        "CURVE_SECTION: nonconstant profile/area; t=" + t);
                    if (first.Direction != null && section.Direction != null)
                    {
                        double dot = Xyz(GeneralCurveMath.Add(GeneralCurveMath.Mul(frame.X, dirX),
                            GeneralCurveMath.Mul(frame.Y, dirY))).Normalize().DotProduct(section.Direction.Normalize());
                        // Symmetric kinds accept a reversed major direction; T, C and L have a
                        // facing, so the sign must match as well.
                        if (kind != "T" && kind != "C" && kind != "L") dot = Math.Abs(dot);
                        // A square RECT or BOX, whose first two dimensions agree within 1e-7 m,
                        // also accepts a quarter turn; for a 0.3 by 0.3 section a dot near 0
                        // passes.
                        bool squareSource = (kind == "RECT" || kind == "BOX") && Math.Abs(Convert.ToDouble(sig[1]) - Convert.ToDouble(sig[2])) < 1e-7;
                        CurveCheck(dot > .999999 || (squareSource && dot < 1e-6), "CURVE_TWIST: rotation inconsistent with transported frame; t=" + t);
                    }
                    trace.Add("CURVE_CENTROID_RESIDUAL: t=" + t + "; metres=" + residual + "; recut=" + recut);
                };
                foreach (CurveSection section in sections) validateSection(section, false);
                trace.Add("CURVE_AXIS_FIT: parallel_transport; offset_x_m=" + offsetX + "; offset_y_m=" + offsetY);
                // The corrected centreline is resampled at 50e-6 and the reference at a finer
                // 6.25e-6. The coarse and fine reference lengths must then agree within 0.1 mm or
                // 1e-6 relative, whichever is larger.
                List<GeneralCurveMath.Node> physical = GeneralCurveMath.Sample(corrected, correctedTangent, 50e-6);
                List<GeneralCurveMath.Node> reference = GeneralCurveMath.Sample(point, tangent, 6.25e-6);
                CurveCheck(Math.Abs(frames.Last().S - reference.Last().S) < Math.Max(1e-4, reference.Last().S * 1e-6),
                    "CURVE_LENGTH: reference arc-length table did not converge");
                // Each physical node must lie within 0.05 mm of the offset point recomputed from
                // the finer reference frames.
                foreach (GeneralCurveMath.Node node in physical)
                    CurveCheck(GeneralCurveMath.Norm(GeneralCurveMath.Sub(GeneralCurveMath.Offset(
                        GeneralCurveMath.Frame(reference, node.T, point, tangent), offsetX, offsetY), node.P)) < 5e-5,
                        "CURVE_FRAME: transported offset did not converge within 0.05 mm");
                // The corrected tangent must stay within 1 degree of the reference tangent; a
                // reversed tangent has a negative dot and fails too.
                foreach (GeneralCurveMath.Node node in physical)
                    CurveCheck(GeneralCurveMath.Dot(node.V, GeneralCurveMath.Unit(tangent(node.T))) > Math.Cos(Math.PI / 180.0),
                        "CURVE_OFFSET: corrected tangent differs by more than 1 degree or reverses");
                // Verification parameters start with the 11 slice positions. Another t is added
                // each time the physical tangent has turned more than 10 degrees since the last
                // addition, and only strictly between the first and last slice. With nodes turning
                // 3 degrees each, every fourth node (12 degrees) is added and the sum then resets.
                SortedSet<double> verificationSet = new SortedSet<double>(sections.Select(v => v.Parameter));
                double rotation = 0.0;
                for (int i = 1; i < physical.Count; i++)
                {
                    // Clamping the dot to [-1,1] stops Acos from returning NaN when rounding
                    // pushes a unit dot slightly past 1.
                    rotation += Math.Acos(Math.Max(-1.0, Math.Min(1.0, GeneralCurveMath.Dot(physical[i - 1].V, physical[i].V))));
                    double candidate = physical[i].T;
                    if (rotation > Math.PI / 18.0 && candidate > sections.First().Parameter && candidate < sections.Last().Parameter)
                    {
                        verificationSet.Add(candidate);
                        rotation = 0.0;
                    }
                }
                // The cap counts the original slices too, which bounds the number of boolean cuts
                // made for one tightly curved member.
                CurveCheck(verificationSet.Count <= 128, "CURVE_VERIFY_LIMIT: requires more than 128 internal sections");
                foreach (double t in verificationSet)
                {
                    string source;
                    // Verification cuts use the corrected centreline and tangent, whereas the
                    // first 11 slices used the reference frames; the set includes those 11
                    // positions, so they are cut again.
                    CurveSection section = ReadGeneralSlice(instance, solid, Xyz(corrected(t)) / FeetToMetres,
                        Xyz(correctedTangent(t)), t, trace, false, out source);
                    validateSection(section, true);
                }
                // The mid-length frame orients section_major_world below.
                GeneralCurveMath.Node axis = GeneralCurveMath.Frame(frames, GeneralCurveMath.AtLengthFraction(frames, .5), point, tangent);
                row["axis"] = new Dictionary<string, object>
                {
                    { "kind", "polyline" }, { "role", "physical_center" },
                    { "points", physical.Select(n => n.P).ToList() },
                    { "range_source", "reference_curve" },
                    { "length_basis", "offset_centerline_over_reference_range" }
                };
                if (kind == "T" || kind == "C" || kind == "L")
                    row["section_direction_semantics"] = "centroid_to_bbox";
                // The first slice's frame components are recombined with the mid-length frame; the
                // value is null when the first slice had no direction.
                row["section_major_world"] = first.Direction == null ? null : GeneralCurveMath.Add(GeneralCurveMath.Mul(axis.X, dirX), GeneralCurveMath.Mul(axis.Y, dirY));
                row["comparable"] = true;
                trace.Add("CURVE_RANGE_POLICY: original normalized start=0 and end=1; no end-cap search");
                trace.Add("CURVE_ACCEPTED: general transported-offset centreline; reference=" + curve.GetType().Name +
                    "; points=" + physical.Count + "; reference_length_m=" + frames.Last().S +
                    "; axis_length_m=" + physical.Last().S + "; sampled chord tolerance_m=0.00005; frame convergence_m=0.00005; no physical-volume gate");
            }
            catch (Exception ex)
            {
                // Every failure, CurveCheck reasons included, ends up here as one trace entry;
                // ReadMember later searches this text for CURVE_SLICE and CURVE_SECTION.
                trace.Add("CURVE_REJECTED: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // solids also holds each intermediate union added by CombineOriginalSolids, so
                // those are disposed here as well.
                foreach (Solid solid in solids) solid.Dispose();
            }
        }

        /// <summary>
        /// Serialisable description of a curve: type name and tessellated points in metres, plus
        /// end points and end parameters for bound curves and centre, radius and frame directions
        /// for arcs.
        /// </summary>
        private static object DiagnosticCurve(Curve curve)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "kind", curve.GetType().Name },
                { "bounded", curve.IsBound },
                { "samples_m", curve.Tessellate().Select(Metres).ToList() }
            };
            if (curve.IsBound)
            {
                data["start_m"] = Metres(curve.GetEndPoint(0));
                data["end_m"] = Metres(curve.GetEndPoint(1));
                data["parameter_start"] = curve.GetEndParameter(0);
                data["parameter_end"] = curve.GetEndParameter(1);
            }
            Arc arc = curve as Arc;
            if (arc != null)
            {
                data["center_m"] = Metres(arc.Center);
                data["radius_m"] = arc.Radius * FeetToMetres;
                data["normal"] = Vector(arc.Normal);
                data["x_direction"] = Vector(arc.XDirection);
                data["y_direction"] = Vector(arc.YDirection);
            }
            return data;
        }

        /// <summary>
        /// Diagnostic dictionary for a face: type, area in square metres and plane data for planar
        /// faces. With geometry set it also holds a triangulated mesh and the edge-loop curves, and
        /// capture failures are stored under capture_error instead of being thrown.
        /// </summary>
        private static object DiagnosticFace(Face face, bool geometry)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "kind", face.GetType().Name },
                { "area_m2", face.Area * FeetToMetres * FeetToMetres }
            };
            PlanarFace planar = face as PlanarFace;
            if (planar != null)
            {
                data["plane_origin_m"] = Metres(planar.Origin);
                data["normal"] = Vector(planar.FaceNormal);
            }
            if (!geometry) return data;
            try
            {
                MeshData mesh = new MeshData();
                // Identity transform, because the faces passed in belong to solids already
                // transformed into model coordinates.
                AddMesh(face.Triangulate(), Transform.Identity, mesh);
                data["mesh"] = mesh;
                List<object> loops = new List<object>();
                foreach (EdgeArray loop in face.EdgeLoops)
                {
                    List<object> edges = new List<object>();
                    foreach (Edge edge in loop)
                        using (Curve curve = edge.AsCurveFollowingFace(face)) edges.Add(DiagnosticCurve(curve));
                    loops.Add(edges);
                }
                data["edge_loops"] = loops;
            }
            catch (Exception ex) { data["capture_error"] = ex.GetType().Name + ": " + ex.Message; }
            return data;
        }

        /// <summary>
        /// Writes one non-comparable member's bundle under members/&lt;element id&gt;/ in the zip.
        /// The bundle holds a summary with the row fields, the raw section API reading and the
        /// reference curve, plus a summary and per-face files for each original solid. Capture
        /// errors are collected in capture_errors, and only a failure to write member.json becomes
        /// a Report line.
        /// </summary>
        private void WriteDiagnostic(FamilyInstance instance, Options options,
            Dictionary<string, object> row)
        {
            string prefix = "members/" + instance.Id + "/";
            List<string> captureErrors = new List<string>();
            List<Solid> solids = new List<Solid>();
            // A copy of row, so the diagnostic keys added below do not change the exported record;
            // the values themselves are shared.
            Dictionary<string, object> summary = new Dictionary<string, object>(row);
            summary["schema"] = "structmatch.revit.diagnostic/1";
            summary["units"] = "m";
            summary["coordinates"] = "revit_internal_z_up";
            // Stored by reference before it is filled; entries added later still appear because
            // the summary is serialised last.
            summary["capture_errors"] = captureErrors;
            summary["revit_version"] = instance.Document.Application.VersionNumber;
            summary["revit_build"] = instance.Document.Application.VersionBuild;
            summary["exporter_version"] = BuildConfiguration.ExporterVersion;
            summary["exported_utc"] = DateTime.UtcNow.ToString("o");
            summary["limitations"] = "Original geometry reacquired with the same options and transforms; face meshes and curve samples are approximations. Not an RVT/BRep backup. Curved intermediate cut solids are not captured; warnings retain validation trace.";
            try
            {
                List<string> apiTrace = new List<string>();
                // The API reading is recorded without end-face validation, to show what
                // ResolveSection's first stage receives.
                try { summary["api_section_candidate"] = ApiSection(instance.Symbol, apiTrace); }
                catch (Exception ex) { apiTrace.Add("Diagnostic API query: " + ex.Message); }
                summary["diagnostic_section_api_trace"] = apiTrace;
                LocationCurve location = instance.Location as LocationCurve;
                if (location != null)
                    summary["reference_curve"] = DiagnosticCurve(location.Curve);
                using (GeometryElement geometry = instance.GetOriginalGeometry(options))
                    ReadGeometry(geometry, instance.GetTransform(), null, solids);
                summary["original_solid_count"] = solids.Count;
                for (int solidIndex = 0; solidIndex < solids.Count; solidIndex++)
                {
                    Solid solid = solids[solidIndex];
                    // Volume is converted from cubic feet to cubic metres.
                    WriteDiagnosticJson(prefix + "solid-" + solidIndex + "/summary.json", new
                    {
                        volume_m3 = solid.Volume * Math.Pow(FeetToMetres, 3.0),
                        faces = solid.Faces.Size
                    });
                    int faceIndex = 0;
                    foreach (Face face in solid.Faces)
                    {
                        string name = prefix + "solid-" + solidIndex + "/face-" + faceIndex++ + ".json";
                        // A face that fails to write is recorded, and the loop continues with the
                        // next face.
                        try { WriteDiagnosticJson(name, DiagnosticFace(face, true)); }
                        catch (Exception ex) { captureErrors.Add(name + ": " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { captureErrors.Add(ex.GetType().Name + ": " + ex.Message); }
            finally { foreach (Solid solid in solids) solid.Dispose(); }
            try
            {
                // member.json is written after all solid entries, so it is the bundle's last
                // entry.
                WriteDiagnosticJson(prefix + "member.json", summary);
                Report.Add(instance.Id + " DIAGNOSTIC: " + prefix + "member.json; capture_errors=" + captureErrors.Count);
            }
            catch (Exception ex) { Report.Add(instance.Id + " DIAGNOSTIC_WRITE_FAILED: " + ex.Message); }
        }

        /// <summary>
        /// Serialises data into a new compressed zip entry as UTF-8 without a byte-order mark;
        /// Diagnostics must be set.
        /// </summary>
        private void WriteDiagnosticJson(string name, object data)
        {
            string text = JsonOutput.Serialize(data);
            System.IO.Compression.ZipArchiveEntry entry = Diagnostics.CreateEntry(name,
                System.IO.Compression.CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                writer.Write(text);
        }

        /// <summary>
        /// Reads every non-type structural framing and column FamilyInstance and returns the export
        /// dictionary. A per-member exception is counted in Failed and reported, while passing
        /// 500000 total mesh vertices or reaching 50000 members aborts the whole export. The method
        /// throws if no member ended up comparable.
        /// </summary>
        public object Export(Document doc)
        {
            Report.Add("StructMatch Revit " + BuildConfiguration.RevitYear + " " + BuildConfiguration.Revision + ". All structural family instances in the active document, including phases/design options; no linked documents.");
            Report.Add("Coordinates: Revit internal, metres, Z up. Display: current physical geometry. Axis: original solid section centre.");
            List<object> members = new List<object>();
            List<BuiltInCategory> categories = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns
            };
            // OfClass limits the collector to FamilyInstance, so the cast in the foreach holds.
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(categories)).OfClass(typeof(FamilyInstance));
            int vertexCount = 0;
            foreach (FamilyInstance instance in collector)
            {
                try
                {
                    Dictionary<string, object> row = ReadMember(doc, instance);
                    // The vertex total adds up across all members read so far.
                    vertexCount += ((MeshData)row["mesh"]).vertices.Count;
                    if (vertexCount > 500000 || members.Count >= 50000)
                        throw new ExportLimitException();
                    members.Add(row);
                }
                catch (ExportLimitException)
                {
                    // Mapped to a general message so that the catch below does not count it as one
                    // failed member.
                    throw new InvalidOperationException("Export mesh limit exceeded. Use a smaller structural model.");
                }
                catch (Exception ex)
                {
                    // The member is left out of members; its report line keeps the id, family,
                    // type and message.
                    Failed++; Report.Add(instance.Id + " [failed] " + instance.Symbol.FamilyName + ": " + instance.Symbol.Name + " " + ex.Message);
                }
            }
            // A document with no comparable member fails the export, quoting the first 12 report
            // lines.
            if (Comparable == 0) throw new InvalidOperationException("No supported comparable structural members found. " + string.Join("\n", Report.Take(12)));
            return new Dictionary<string, object>
            {
                { "schema", "structmatch.revit/1" }, { "exporter_version", BuildConfiguration.ExporterVersion }, { "units", "m" }, { "coordinates", "revit_internal_z_up" },
                { "revit_version", doc.Application.VersionNumber }, { "document_title", doc.Title },
                { "exported_utc", DateTime.UtcNow.ToString("o") }, { "members", members }, { "report", Report }
            };
        }

        /// <summary>
        /// Builds one member row: display mesh from the current geometry, identifiers, type, then
        /// axis and profile from ReadDesignGeometry. Comparable or DisplayOnly follows the row's
        /// final comparable flag, and non-comparable members get a diagnostic bundle when
        /// Diagnostics is set.
        /// </summary>
        private Dictionary<string, object> ReadMember(Document doc, FamilyInstance instance)
        {
            List<string> warnings = new List<string>();
            // Fine detail without references or hidden objects; the same options are reused for
            // the original geometry and for diagnostics.
            Options options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
            MeshData mesh = new MeshData();
            // Current geometry feeds only the display mesh; an instance with none throws, and
            // Export counts it as failed.
            using (GeometryElement geometry = instance.get_Geometry(options))
                ReadGeometry(geometry, Transform.Identity, mesh, null);
            if (mesh.vertices.Count == 0) throw new InvalidOperationException("No display geometry");
            // Column maps to IfcColumn, Brace to IfcMember, and every other structural type, beams
            // included, to IfcBeam.
            string type = instance.StructuralType == StructuralType.Column ? "IfcColumn" : instance.StructuralType == StructuralType.Brace ? "IfcMember" : "IfcBeam";
            var row = new Dictionary<string, object>
            {
                { "native_id", instance.UniqueId }, { "element_id", instance.Id.ToString() }, { "ifc_guid", ReadIfcGuid(instance, warnings) },
                { "export_guid", ExportUtils.GetExportId(doc, instance.Id).ToString("D") },
                { "name", instance.Symbol.FamilyName + ": " + instance.Symbol.Name }, { "type", type }, { "mesh", mesh },
                { "comparable", false }, { "axis", null }, { "profile_sig", null }, { "profile_source", null }, { "section_major_world", null },
                { "warnings", warnings }
            };
            // A design-geometry exception becomes a warning, so the member still exports as
            // display-only.
            try { ReadDesignGeometry(instance, options, row, warnings); }
            catch (Exception ex) { warnings.Add("Design geometry unavailable: " + ex.Message); }
            if ((bool)row["comparable"]) Comparable++;
            else
            {
                DisplayOnly++;
                // Adds one SECTION_ summary line unless a section stage already wrote one: curved
                // slice or section rejections become SECTION_UNRESOLVED, and anything else becomes
                // SECTION_NOT_RUN.
                if (!warnings.Any(w => w.StartsWith("SECTION_", StringComparison.Ordinal)))
                    warnings.Add(warnings.Any(w => w.StartsWith("CURVE_REJECTED: InvalidOperationException: CURVE_SLICE", StringComparison.Ordinal) || w.StartsWith("CURVE_REJECTED: InvalidOperationException: CURVE_SECTION", StringComparison.Ordinal)) ?
                        "SECTION_UNRESOLVED: internal cross-section extraction/validation failed; see curve diagnostics" :
                        "SECTION_NOT_RUN: physical-centre axis prerequisites failed; see preceding reason");
            }
            if (warnings.Count > 0) Report.Add(instance.Id + " IfcGUID=" + (row["ifc_guid"] ?? "<missing>") + " " + row["name"] + " " + instance.UniqueId + ": " + string.Join("; ", warnings));
            // Diagnostics run before geometry_checks is removed, so the bundle keeps the
            // prismatic-check details.
            if (!(bool)row["comparable"] && Diagnostics != null)
            {
                try { WriteDiagnostic(instance, options, row); }
                catch (Exception ex) { Report.Add(instance.Id + " DIAGNOSTIC_CAPTURE_FAILED: " + ex.Message); }
            }
            // geometry_checks never reaches the exported row; its contents survive only in
            // diagnostics and warnings.
            row.Remove("geometry_checks");
            return row;
        }
        /// <summary>
        /// Returns IFC_GUID when it has the 22-character compressed IFC GlobalId form; otherwise it
        /// warns and returns null without generating a GUID.
        /// </summary>
        private static string ReadIfcGuid(FamilyInstance instance, List<string> warnings)
        {
            Parameter p = instance.get_Parameter(BuiltInParameter.IFC_GUID);
            string value = p != null && p.StorageType == StorageType.String ? p.AsString() : null;
            if (string.IsNullOrEmpty(value))
            {
                warnings.Add("IfcGUID parameter is missing or empty; GUID will be unavailable on the website.");
                return null;
            }
            // A compressed GlobalId packs 128 bits into 22 characters, which leaves 2 bits for the
            // first character and so allows only 0-3 there.
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-3][0-9A-Za-z_$]{21}\\z"))
            {
                warnings.Add("IfcGUID parameter is invalid; no substitute GUID was generated.");
                return null;
            }
            return value;
        }

        /// <summary>
        /// Walks a geometry element recursively, composing nested instance transforms onto
        /// transform, and feeds each non-null output. mesh collects triangles and solids collects
        /// transformed copies, which the caller must dispose.
        /// </summary>
        private static void ReadGeometry(GeometryElement geometry, Transform transform, MeshData mesh, List<Solid> solids)
        {
            if (geometry == null) return;
            foreach (GeometryObject obj in geometry)
            {
                GeometryInstance instance = obj as GeometryInstance;
                // Symbol geometry is in the instance's own coordinates, so the instance transform
                // is appended before recursing.
                if (instance != null)
                    using (GeometryElement symbol = instance.GetSymbolGeometry())
                        ReadGeometry(symbol, transform.Multiply(instance.Transform), mesh, solids);
                Solid solid = obj as Solid;
                // Solids without faces or of at most 1e-9 cubic feet are skipped.
                if (solid != null && solid.Faces.Size > 0 && solid.Volume > 1e-9)
                {
                    if (solids != null) solids.Add(SolidUtils.CreateTransformed(solid, transform));
                    if (mesh != null) foreach (Face face in solid.Faces) AddMesh(face.Triangulate(), transform, mesh);
                }
                Mesh directMesh = obj as Mesh;
                if (directMesh != null && mesh != null) AddMesh(directMesh, transform, mesh);
            }
        }
        /// <summary>
        /// Appends each triangle in model coordinates and throws ExportLimitException once output
        /// holds more than 500000 vertices.
        /// </summary>
        private static void AddMesh(Mesh source, Transform t, MeshData output)
        {
            for (int i = 0; i < source.NumTriangles; i++)
            {
                MeshTriangle tri = source.get_Triangle(i);
                output.Triangle(t.OfPoint(tri.get_Vertex(0)), t.OfPoint(tri.get_Vertex(1)), t.OfPoint(tri.get_Vertex(2)));
                if (output.vertices.Count > 500000)
                    throw new ExportLimitException();
            }
        }
        /// <summary>
        /// Reduces the original solids to one connected solid. Zero or more than 32 solids return
        /// null with a warning, and a single solid is returned as it is. Otherwise the solids are
        /// united pairwise, and the result must form exactly one volume of positive size. Each
        /// intermediate union is appended to ownedSolids, so the caller's dispose loop releases it
        /// and the returned solid stays valid until then.
        /// </summary>
        private static Solid CombineOriginalSolids(List<Solid> ownedSolids, List<string> warnings)
        {
            int rawCount = ownedSolids.Count;
            if (rawCount == 0)
            {
                warnings.Add("Original geometry solid count=0: no positive-volume solid found");
                return null;
            }
            if (rawCount == 1) return ownedSolids[0];
            if (rawCount > 32)
            {
                warnings.Add("Original geometry has too many solids for bounded union: " + rawCount);
                return null;
            }
            Solid union = ownedSolids[0];
            try
            {
                for (int i = 1; i < rawCount; i++)
                {
                    union = BooleanOperationsUtils.ExecuteBooleanOperation(union, ownedSolids[i], BooleanOperationsType.Union);
                    ownedSolids.Add(union);
                }
                // SplitVolumes is used only to count connected pieces; the pieces are disposed
                // straight away.
                IList<Solid> volumes = SolidUtils.SplitVolumes(union);
                int count = volumes.Count;
                foreach (Solid volume in volumes) volume.Dispose();
                // Two solids that touch nowhere give count 2, and the member is refused as a
                // composite.
                if (count != 1)
                {
                    warnings.Add("Original solid union remains disconnected: " + rawCount + " input solids, " + count +
                        " volumes; composite member not supported");
                    return null;
                }
                if (union.Faces.Size == 0 || union.Volume <= 1e-9)
                {
                    warnings.Add("Original solid union produced no positive-volume geometry");
                    return null;
                }
                warnings.Add("Original solids united: " + rawCount + " -> 1 connected volume; prismatic axis and section checks still required");
                return union;
            }
            catch (Exception ex)
            {
                warnings.Add("Original solid union failed (" + rawCount + " solids): " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Handles members with a straight or missing location curve and passes other curves to the
        /// curved path. The axis direction comes from the location line, or from the Z basis for
        /// columns. The original solid must have exactly two planar faces normal to that axis, with
        /// areas that agree with each other and with volume over span. The axis runs through the
        /// midpoint of the end-face centroids across the location line's range, and ResolveSection
        /// names the profile.
        /// </summary>
        private static void ReadDesignGeometry(FamilyInstance instance, Options options, Dictionary<string, object> row, List<string> warnings)
        {
            LocationCurve location = instance.Location as LocationCurve;
            Curve curve = location == null ? null : location.Curve;
            XYZ localU;
            if (curve != null && !(curve is Line))
            {
                // The reference curve is stored as the axis first and stays there if the curved
                // path rejects the member.
                row["axis"] = new Dictionary<string, object> { { "kind", "polyline" }, { "role", "reference" },
                    { "points", curve.Tessellate().Select(Metres).ToList() } };
                ReadCurvedDesignGeometry(instance, curve, options, row, warnings);
                return;
            }
            // A line gives the direction from its end points and a column without a location curve
            // uses its transform's Z axis; anything else has no axis.
            if (curve != null) localU = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            else if (instance.StructuralType == StructuralType.Column) localU = instance.GetTransform().BasisZ.Normalize();
            else { warnings.Add("No supported location axis"); return; }
            List<Solid> ownedSolids = new List<Solid>();
            try
            {
            using (GeometryElement geometry = instance.GetOriginalGeometry(options))
                ReadGeometry(geometry, instance.GetTransform(), null, ownedSolids);
            Solid solid = CombineOriginalSolids(ownedSolids, warnings);
            if (solid == null) return;
            List<PlanarFace> ends = new List<PlanarFace>();
            // End-face candidates are planar faces whose normal is parallel to the axis in either
            // direction.
            foreach (Face raw in solid.Faces)
            { PlanarFace f = raw as PlanarFace; if (f != null && Math.Abs(f.FaceNormal.Normalize().DotProduct(localU)) > .999999) ends.Add(f); }
            if (ends.Count != 2) { warnings.Add("Original solid has no unambiguous prismatic end faces"); return; }
            // Sorting by position along localU makes ends[0] the start-side face.
            ends = ends.OrderBy(f => f.Origin.DotProduct(localU)).ToList();
            double span = Math.Abs((ends[1].Origin - ends[0].Origin).DotProduct(localU));
            if (span < 1e-6) { warnings.Add("Zero length"); return; }
            double endArea = ends[0].Area * FeetToMetres * FeetToMetres;
            double endArea2 = ends[1].Area * FeetToMetres * FeetToMetres;
            // Volume over span gives the mean section area: 10 cubic feet over a 10 ft span is 1
            // square foot, about 0.0929 m², which a prism's end faces should match.
            double volumeArea = solid.Volume / span * FeetToMetres * FeetToMetres;
            double areaError = Math.Abs(endArea - endArea2) / Math.Max(endArea, endArea2);
            double volumeError = Math.Abs(endArea - volumeArea) / Math.Max(endArea, volumeArea);
            double areaAllowance = AreaTolerance.Allowance(endArea, endArea2);
            double volumeAllowance = AreaTolerance.Allowance(endArea, volumeArea);
            // AreaTolerance decides acceptance; if it accepts while either relative error exceeds
            // the 0.5% baseline, the member passes with a PRISMATIC_CHECK_RELAXED warning.
            bool passExact = AreaTolerance.Accept(endArea, endArea2) && AreaTolerance.Accept(endArea, volumeArea);
            bool relaxed = passExact && (areaError > .005 || volumeError > .005);
            row["geometry_checks"] = new Dictionary<string, object> {
                { "stage", "straight_prismatic_consistency" },
                { "end0", DiagnosticFace(ends[0], false) }, { "end1", DiagnosticFace(ends[1], false) },
                { "axis_direction", Vector(localU) },
                { "span_m", span * FeetToMetres },
                { "volume_m3", solid.Volume * Math.Pow(FeetToMetres, 3.0) },
                { "expected_volume_m3", ends[0].Area * span * Math.Pow(FeetToMetres, 3.0) },
                { "equivalent_mean_area_m2", volumeArea },
                { "area_relative_error", areaError },
                { "volume_relative_error", volumeError },
                { "end_area_allowance_m2", areaAllowance },
                { "volume_equivalent_area_allowance_m2", volumeAllowance },
                { "baseline_relative_tolerance", .005 },
                { "absolute_area_tolerance_m2", 1e-5 },
                { "maximum_relative_tolerance", .05 },
                { "passed_using_relaxed_tolerance", relaxed }
            };
            if (!passExact || relaxed)
                warnings.Add((passExact ? "PRISMATIC_CHECK_RELAXED: " : "PRISMATIC_CHECK_FAILED: ") +
                    string.Format(CultureInfo.InvariantCulture,
                        "area_relative_error={0:G17}; volume_relative_error={1:G17}; end_area_allowance_m2={2:G17}; volume_equivalent_area_allowance_m2={3:G17}; relaxed={4}",
                        areaError, volumeError, areaAllowance, volumeAllowance, relaxed));
            // A failed prismatic check stops here after its warning, and the member stays
            // display-only.
            if (!passExact) return;
            XYZ e0 = FaceCentroid(ends[0]);
            XYZ e1 = FaceCentroid(ends[1]);
            XYZ secDiff = e1 - e0;
            // The sideways part of the vector between the two end centroids must stay within 0.5
            // mm, so the section centre line is parallel to the placement axis.
            if ((secDiff - localU * secDiff.DotProduct(localU)).GetLength() * FeetToMetres > .0005)
            { warnings.Add("Original centreline is not parallel to the placement axis"); return; }
            XYZ physicalCenter = (e0 + e1) * .5;
            // Location end points are projected onto the line through physicalCenter along localU,
            // which keeps the design range but moves the axis onto the physical centre. For
            // example, centre (0,0,5), axis Z and start (0.2,0.1,0) give (0,0,0); without a curve,
            // the end centroids are used instead.
            XYZ start = curve == null ? e0 : physicalCenter + localU * (curve.GetEndPoint(0) - physicalCenter).DotProduct(localU);
            XYZ end = curve == null ? e1 : physicalCenter + localU * (curve.GetEndPoint(1) - physicalCenter).DotProduct(localU);
            if ((end - start).GetLength() < 1e-6) { warnings.Add("Zero design-axis length"); return; }
            row["axis"] = new Dictionary<string, object> { { "kind", "line" }, { "role", "physical_center" }, { "points", new[] { Metres(start), Metres(end) } } };
            XYZ major;
            // A null signature still leaves the member comparable, with profile_sig and
            // profile_source null.
            object[] sig = ResolveSection(instance, ends, localU, warnings, out major, out string source);
            row["profile_sig"] = sig;
            row["profile_source"] = sig == null ? null : source;
            if (sig != null && ((string)sig[0] == "T" || (string)sig[0] == "C" || (string)sig[0] == "L"))
                row["section_direction_semantics"] = "centroid_to_bbox";
            row["section_major_world"] = sig != null && major != null ? Vector(major) : null;
            row["comparable"] = true;
            }
            finally { foreach (Solid ownedSolid in ownedSolids) ownedSolid.Dispose(); }
        }
        /// <summary>
        /// Area-weighted centroid from the face triangulation: each triangle's vertex mean is
        /// weighted by twice its area, and the factor two cancels in the final division.
        /// </summary>
        private static XYZ FaceCentroid(PlanarFace face)
        {
            Mesh m = face.Triangulate(); XYZ c = XYZ.Zero; double a = 0;
            for (int i = 0; i < m.NumTriangles; i++)
            { MeshTriangle t = m.get_Triangle(i); XYZ p = t.get_Vertex(0), q = t.get_Vertex(1), r = t.get_Vertex(2);
              double ta = (q - p).CrossProduct(r - p).GetLength(); c += (p + q + r) * (ta / 3.0); a += ta; }
            if (a < 1e-12) throw new InvalidOperationException("Degenerate section face");
            return c / a;
        }
        /// <summary>
        /// Reads a numeric property by name through reflection and scales it from feet to metres; a
        /// missing property reads as 0, which Positive rejects.
        /// </summary>
        private static double Property(object obj, string name)
        {
            System.Reflection.PropertyInfo p = obj.GetType().GetProperty(name);
            return p == null ? 0 : Convert.ToDouble(p.GetValue(obj, null)) * FeetToMetres;
        }
        private static object[] Positive(string type, params double[] dims)
        {
            if (dims.Any(d => double.IsNaN(d) || double.IsInfinity(d) || d <= 0)) return null;
            if (type == "BOX" && 2 * dims[2] >= Math.Min(dims[0], dims[1])) return null;
            if (type == "PIPE" && 2 * dims[1] >= dims[0]) return null;
            if (type == "I")
            {
                if (dims[2] >= dims[1]) return null;
                if (2 * dims[3] >= dims[0]) return null;
            }
            if (type == "T")
            {
                if (dims[2] >= dims[1]) return null;
                if (dims[3] >= dims[0]) return null;
            }
            if (type == "C")
            {
                if (dims[2] >= dims[1]) return null;
                if (2 * dims[3] >= dims[0]) return null;
            }
            if (type == "L" && dims[2] >= Math.Min(dims[0], dims[1])) return null;
            return new object[] { type }.Concat(dims.Cast<object>()).ToArray();
        }
        /// <summary>
        /// Checks a candidate against one end face and reports the face's major direction. If
        /// FaceSection recognises the face, the two signatures must match. Otherwise the face area
        /// must be within 12% of the nominal area, and for non-round kinds the extents measured
        /// along some straight edge must match the two main dimensions.
        /// </summary>
        private static bool ValidateSection(object[] sig, PlanarFace face, XYZ u, out XYZ major)
        {
            string signatureReason;
            XYZ signatureMajor;
            object[] outline = FaceSection(face, u, out signatureMajor, out signatureReason);
            if (outline != null) { major = signatureMajor; return SameSection(sig, outline); }
            major = null;
            string type = (string)sig[0];
            // A non-round candidate cannot match a face that has any curved edge.
            if ((type == "CIRCLE" || type == "PIPE") == false &&
                face.EdgeLoops.Cast<EdgeArray>().Any(loop => loop.Cast<Edge>().Any(e => !(e.AsCurve() is Line))))
                return false;
            double a = Convert.ToDouble(sig[1]), b = sig.Length > 2 ? Convert.ToDouble(sig[2]) : a, expected;
            if (type == "CIRCLE") expected = Math.PI * a * a / 4;
            else if (type == "PIPE") expected = Math.PI * (a * a - (a - 2.0 * b) * (a - 2.0 * b)) / 4;
            else if (type == "BOX")
            {
                double t = Convert.ToDouble(sig[3]);
                expected = a * b - (a - 2.0 * t) * (b - 2.0 * t);
            }
            else if (type == "I")
            {
                double tw = Convert.ToDouble(sig[3]), tf = Convert.ToDouble(sig[4]);
                expected = 2.0 * b * tf + (a - 2.0 * tf) * tw;
            }
            else if (type == "L")
            {
                double t = Convert.ToDouble(sig[3]);
                expected = (a + b - t) * t;
            }
            else expected = a * b;
            // Face area is converted to square metres before the 12% test; round kinds stop here
            // without an extent check.
            if (expected <= 0 || Math.Abs(face.Area * FeetToMetres * FeetToMetres - expected) > expected * .12) return false;
            if (type == "CIRCLE" || type == "PIPE") return true;
            var pts = face.Triangulate().Vertices;
            // For I, h must run along the trial edge and b across it; other kinds compare the
            // larger and smaller spans.
            double heavy = type == "I" ? a : Math.Max(a, b), light = type == "I" ? b : Math.Min(a, b);
            foreach (EdgeArray loop in face.EdgeLoops) foreach (Edge edge in loop)
            {
                Line line = edge.AsCurve() as Line;
                if (line == null) continue;
                // Each straight edge gives a trial frame: x along the edge and y across it in the
                // section plane, with u as the face normal.
                XYZ x = line.Direction.Normalize(), y = u.CrossProduct(x).Normalize();
                var tx = pts.Select(p => p.DotProduct(x)).ToArray();
                var ty = pts.Select(p => p.DotProduct(y)).ToArray();
                double spanX = (tx.Max() - tx.Min()) * FeetToMetres, spanY = (ty.Max() - ty.Min()) * FeetToMetres;
                // Spans must match within the larger of 0.5 mm and 0.5%; the first edge that fits
                // sets major to its direction.
                if (Math.Abs(spanX - heavy) <= Math.Max(.0005, heavy * .005) && Math.Abs(spanY - light) <= Math.Max(.0005, light * .005)) { major = x; return true; }
            }
            return false;
        }

        /// <summary>
        /// Comma-joined invariant-culture text for trace entries, or none for null.
        /// </summary>
        private static string Signature(object[] sig)
        {
            return sig == null ? "none" : string.Join(",", sig.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Matches class names up the inheritance chain, so subclasses of a StructuralSection type
        /// also match.
        /// </summary>
        private static bool IsSectionType(object value, string name)
        {
            for (Type t = value.GetType(); t != null; t = t.BaseType)
                if (t.Name == "StructuralSection" + name) return true;
            return false;
        }

        private static object[] ApiSection(FamilySymbol symbol, List<string> trace)
        {
            using (Autodesk.Revit.DB.Structure.StructuralSections.StructuralSection section = symbol.GetStructuralSection())
            {
                if (section == null)
                { trace.Add("SECTION_API_NULL: FamilySymbol has no StructuralSection"); return null; }
                double h = Property(section, "Height"), b = Property(section, "Width"),
                    d = Property(section, "Diameter"), tw = Property(section, "WebThickness"),
                    tf = Property(section, "FlangeThickness"), wall = Property(section, "WallNominalThickness");
                // The design wall thickness is used when the nominal one is missing or zero.
                if (wall <= 0) wall = Property(section, "WallDesignThickness");
                trace.Add("SECTION_API_VALUES: class=" + section.GetType().Name + "; shape=" + section.StructuralSectionShape +
                    "; metres(h,b,d,tw,tf,wall)=" + Signature(new object[] { h, b, d, tw, tf, wall }));
                object[] sig = null; bool handled = true;
                // BOX and L put the larger of height and width first and RECT puts the smaller
                // first, the same order ParameterSections uses.
                if (IsSectionType(section, "GeneralH")) sig = Positive("BOX", Math.Max(h, b), Math.Min(h, b), wall);
                else if (IsSectionType(section, "GeneralR")) sig = Positive("PIPE", d, wall);
                else if (IsSectionType(section, "IWelded"))
                {
                    double bottomWidth = Property(section, "BottomFlangeWidth"), topThickness = Property(section, "TopFlangeThickness"),
                        topWidth = Property(section, "TopFlangeWidth"), bottomThickness = Property(section, "BottomFlangeThickness");
                    if (Math.Abs(bottomWidth - topWidth) < 1e-7 && Math.Abs(topThickness - bottomThickness) < 1e-7)
                        sig = Positive("I", Property(section, "WebHeight") + topThickness + bottomThickness, bottomWidth, tw, topThickness);
                    else
                    { handled = false; trace.Add("SECTION_API_UNSUPPORTED: unequal welded flanges"); }
                }
                else if (IsSectionType(section, "GeneralI"))
                {
                    System.Reflection.PropertyInfo slope = section.GetType().GetProperty("SlopedFlangeAngle");
                    // A missing SlopedFlangeAngle property counts as no slope.
                    double angle = slope == null ? 0 : Convert.ToDouble(slope.GetValue(section, null));
                    if (Math.Abs(angle) < 1e-8) sig = Positive("I", h, b, tw, tf);
                    else { handled = false; trace.Add("SECTION_API_UNSUPPORTED: sloped I flanges"); }
                }
                else if (IsSectionType(section, "GeneralT") || IsSectionType(section, "GeneralU"))
                    sig = Positive(IsSectionType(section, "GeneralT") ? "T" : "C", h, b, tw, tf);
                else if (IsSectionType(section, "LAngle") && Math.Abs(tw - tf) < 1e-7)
                    sig = Positive("L", Math.Max(h, b), Math.Min(h, b), tw);
                else if (IsSectionType(section, "RectangularBar") || IsSectionType(section, "ConcreteRectangle") ||
                         IsSectionType(section, "RectangleParameterized"))
                    sig = Positive("RECT", Math.Min(h, b), Math.Max(h, b));
                else if (IsSectionType(section, "RoundBar") || IsSectionType(section, "ConcreteRound"))
                    sig = Positive("CIRCLE", d);
                else { handled = false; trace.Add("SECTION_API_UNSUPPORTED: " + section.GetType().Name); }
                // handled separates a recognised class with unusable dimensions from an
                // unsupported class, which already has its own entry.
                if (sig == null && handled)
                    trace.Add("SECTION_API_INVALID_DIMENSIONS: required dimensions are missing, non-positive or non-finite; see SECTION_API_VALUES");
                return sig;
            }
        }

        /// <summary>
        /// Finds one section dimension in metres, first on the instance and then on its type. The
        /// built-in parameter is used when it is a positive length; otherwise positive length
        /// parameters with any of the given names are used. The method returns 0 when nothing is
        /// found, and also when the aliases on one element disagree by more than 1e-7 m, in which
        /// case it does not go on to the type.
        /// </summary>
        private static double Dimension(FamilyInstance instance, string builtin, string[] names, List<string> trace)
        {
            foreach (Element element in new Element[] { instance, instance.Symbol })
            {
                BuiltInParameter bip;
                // builtin is an enum name as text; a name that BuiltInParameter does not define
                // goes straight to the aliases.
                if (Enum.TryParse(builtin, out bip))
                {
                    Parameter p = element.get_Parameter(bip);
                    if (IsDimension(p) && p.AsDouble() > 0)
                    {
                        double value = p.AsDouble() * FeetToMetres;
                        trace.Add("SECTION_PARAMETER: " + element.Id + "/" + builtin + "=" + value.ToString("G9", CultureInfo.InvariantCulture) + " m");
                        return value;
                    }
                }
                List<Parameter> candidates = new List<Parameter>();
                foreach (string name in names)
                    candidates.AddRange(element.GetParameters(name).Where(p => IsDimension(p) && p.AsDouble() > 0));
                if (candidates.Count > 0)
                {
                    double selected = candidates[0].AsDouble() * FeetToMetres;
                    // Do not use a guessed candidate order if aliases disagree.
                    if (candidates.Any(p => Math.Abs(p.AsDouble() * FeetToMetres - selected) > 1e-7))
                    {
                        trace.Add("SECTION_PARAMETER_AMBIGUOUS: " + builtin + " aliases have conflicting values on " + element.Id);
                        return 0;
                    }
                    trace.Add("SECTION_PARAMETER: " + element.Id + "/" + candidates[0].Definition.Name + "=" + selected.ToString("G9", CultureInfo.InvariantCulture) + " m");
                    return selected;
                }
            }
            trace.Add("SECTION_PARAMETER_MISSING: " + builtin);
            return 0;
        }

        /// <summary>
        /// Accepts only parameters with a double value whose data type is Length or
        /// SectionDimension, so counts and angles are ignored.
        /// </summary>
        private static bool IsDimension(Parameter parameter)
        {
            if (parameter == null || !parameter.HasValue || parameter.StorageType != StorageType.Double) return false;
            ForgeTypeId type = parameter.Definition.GetDataType();
            return type.Equals(SpecTypeId.Length) || type.Equals(SpecTypeId.SectionDimension);
        }

        /// <summary>
        /// Builds every candidate that the common section parameters allow, in the order I, BOX, T,
        /// C, PIPE, RECT, CIRCLE, and ResolveSection takes the first that validates. Missing
        /// dimensions read as 0, so Positive drops the shapes that need them.
        /// </summary>
        private static List<object[]> ParameterSections(FamilyInstance instance, List<string> trace)
        {
            double h = Dimension(instance, "STRUCTURAL_SECTION_COMMON_HEIGHT", new[] { "h", "H", "Height", "\u9ad8\u5ea6", "\u6df1\u5ea6" }, trace);
            double b = Dimension(instance, "STRUCTURAL_SECTION_COMMON_WIDTH", new[] { "b", "B", "Width", "\u5bec\u5ea6" }, trace);
            double d = Dimension(instance, "STRUCTURAL_SECTION_COMMON_DIAMETER", new[] { "Diameter", "\u76f4\u5f91", "\u5916\u5f91", "OD" }, trace);
            double tw = Dimension(instance, "STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS", new[] { "tw", "Web Thickness", "\u8179\u677f\u539a\u5ea6", "\u8179\u677f\u539a" }, trace);
            double tf = Dimension(instance, "STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS", new[] { "tf", "Flange Thickness", "\u7ffc\u677f\u539a\u5ea6", "\u7ffc\u677f\u539a" }, trace);
            double t = Dimension(instance, "STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS", new[] { "t", "Wall Thickness", "\u58c1\u539a", "\u539a\u5ea6" }, trace);
            return new[] { Positive("I", h, b, tw, tf), Positive("BOX", Math.Max(h, b), Math.Min(h, b), t),
                Positive("T", h, b, tw, tf), Positive("C", h, b, tw, tf), Positive("PIPE", d, t),
                Positive("RECT", Math.Min(h, b), Math.Max(h, b)), Positive("CIRCLE", d) }.Where(s => s != null).ToList();
        }

        /// <summary>
        /// Recognises a section from its complete outline. Circles and concentric pipes are read
        /// directly from arcs. Other outlines are converted to 2D metre coordinates along the first
        /// straight edge and passed to SectionOutline.RecognizeRounded, and the face area must
        /// agree with the area that call reports. major returns the recognised major direction.
        /// </summary>
        private static object[] FaceSection(PlanarFace face, XYZ axis, out XYZ major, out string reason)
        {
            major = null;
            reason = "unsupported curved/non-orthogonal outline, unequal walls/flanges, or extra holes";
            List<List<Curve>> loops = new List<List<Curve>>();
            foreach (EdgeArray loop in face.EdgeLoops)
            { List<Curve> curves = new List<Curve>(); foreach (Edge edge in loop) curves.Add(edge.AsCurve()); loops.Add(curves); }
            if (loops.Count == 0) { reason = "no face boundary"; return null; }
            // All-arc outlines with one or two loops take the round path; each loop's arcs must
            // share one centre and radius and add up to a full circumference within 1e-6 ft.
            if (loops.Count <= 2 && loops.All(loop => loop.Count > 0 && loop.All(c => c is Arc)))
            {
                List<Arc> circles = new List<Arc>();
                foreach (List<Curve> loop in loops)
                {
                    Arc first = (Arc)loop[0];
                    if (!loop.All(c => { Arc a = (Arc)c; return a.Center.DistanceTo(first.Center) < 1e-7 && Math.Abs(a.Radius - first.Radius) < 1e-7; }) ||
                        Math.Abs(loop.Sum(c => c.Length) - (2.0 * Math.PI * first.Radius)) > 1e-6) return null;
                    circles.Add(first);
                }
                circles = circles.OrderByDescending(a => a.Radius).ToList();
                // One loop gives CIRCLE; with two loops the larger is the outside and the wall is
                // the radius difference, so radii 0.5 ft and 0.45 ft give PIPE 0.3048 by 0.01524
                // m.
                if (circles.Count == 1) { reason = "recognized circle"; return Positive("CIRCLE", 2.0 * circles[0].Radius * FeetToMetres); }
                if (circles[0].Center.DistanceTo(circles[1].Center) > 1e-7)
                { reason = "non-concentric pipe boundaries"; return null; }
                reason = "recognized concentric pipe"; return Positive("PIPE", 2.0 * circles[0].Radius * FeetToMetres, (circles[0].Radius - circles[1].Radius) * FeetToMetres);
            }
            Line reference = loops.SelectMany(loop => loop).OfType<Line>().FirstOrDefault();
            if (reference == null) { reason = "no straight reference edge"; return null; }
            // Local frame: x along the first straight edge, y across it in the section plane,
            // origin at that edge's start; coords maps a model point into this frame in metres.
            XYZ x = reference.Direction.Normalize(), y = axis.CrossProduct(x).Normalize(), origin = reference.GetEndPoint(0);
            Func<XYZ, double[]> coords = p => new[] { (p - origin).DotProduct(x) * FeetToMetres, (p - origin).DotProduct(y) * FeetToMetres };
            var boundaries = new List<List<SectionOutline.BoundaryEdge>>();
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                var outline = new List<SectionOutline.BoundaryEdge>();
                foreach (Edge edge in loop)
                {
                    Curve curve = edge.AsCurveFollowingFace(face);
                    var item = new SectionOutline.BoundaryEdge { Start = coords(curve.GetEndPoint(0)), End = coords(curve.GetEndPoint(1)) };
                    Arc arc = curve as Arc;
                    if (arc != null)
                    {
                        item.Center = coords(arc.Center);
                        XYZ s = curve.GetEndPoint(0) - arc.Center, e = curve.GetEndPoint(1) - arc.Center;
                        // The sweep is the arc's angle (length over radius), signed by the turn
                        // from the start radius to the end radius about axis.
                        item.Sweep = Math.Sign(s.CrossProduct(e).DotProduct(axis)) * curve.Length / arc.Radius;
                    }
                    else if (!(curve is Line)) { reason = "unsupported boundary curve: " + curve.GetType().Name; return null; }
                    outline.Add(item);
                }
                boundaries.Add(outline);
            }
            int orientation;
            double roundedArea;
            // RecognizeRounded returns the signature, which frame axis the major direction
            // follows, and the area it computes from the boundary.
            object[] section = SectionOutline.RecognizeRounded(boundaries, out orientation, out roundedArea, out reason);
            if (section == null) return null;
            // The allowed difference is the larger of 1e-9 m² and 0.1% of the recognised area.
            if (Math.Abs(face.Area * FeetToMetres * FeetToMetres - roundedArea) > Math.Max(1e-9, roundedArea * .001))
            { reason = "rounded boundary area disagrees with face area"; return null; }
            major = orientation == 0 ? x : y;
            // For T, C and L, major instead points from the area centroid to the bounding-box
            // centre in the section plane, which fixes the way the profile faces.
            if ((string)section[0] == "T" || (string)section[0] == "C" || (string)section[0] == "L")
            {
                List<XYZ> pts = loops.SelectMany(loop => loop).SelectMany(c => c.Tessellate()).ToList();
                double cx = (pts.Min(p => (p - origin).DotProduct(x)) + pts.Max(p => (p - origin).DotProduct(x))) / 2,
                    cy = (pts.Min(p => (p - origin).DotProduct(y)) + pts.Max(p => (p - origin).DotProduct(y))) / 2;
                XYZ delta = origin + x * cx + y * cy - CurveFaceCentroid(face);
                delta = delta - axis * delta.DotProduct(axis);
                // A centroid at the box centre gives no facing, so the section is refused.
                if (delta.GetLength() < 1e-8) { reason = "asymmetric facing is ambiguous"; return null; }
                major = delta.Normalize();
            }
            return section;
        }

        /// <summary>
        /// Signatures match when the type and length agree and each dimension is within the larger
        /// of 0.1 mm and 0.5% of b's value; since the tolerance follows b, argument order can
        /// matter. For example, 0.3012 against 0.300 is within 0.0015 and matches.
        /// </summary>
        private static bool SameSection(object[] a, object[] b)
        {
            if (a == null || b == null || a.Length != b.Length || (string)a[0] != (string)b[0]) return false;
            for (int i = 1; i < a.Length; i++)
                if (Math.Abs(Convert.ToDouble(a[i]) - Convert.ToDouble(b[i])) > Math.Max(.0001, Convert.ToDouble(b[i]) * .005)) return false;
            return true;
        }

        /// <summary>
        /// Names the section from two end faces by trying, in turn, the structural-section API, the
        /// section parameters and the outline FaceSection reads at both ends. Each candidate must
        /// pass validate, and the first accepted one sets the result, source and major. When
        /// endAxis is given, it serves as the normal for ends[1]. The method returns null when all
        /// stages fail.
        /// </summary>
        private static object[] ResolveSection(FamilyInstance instance, List<PlanarFace> ends, XYZ axis, List<string> trace, out XYZ major, out string source, XYZ endAxis = null)
        {
            major = null;
            source = null;
            XYZ major0 = null, major1 = null;
            string geom0Reason = "not evaluated", geom1Reason = "not evaluated";
            object[] geom0 = null, geom1 = null;
            try
            {
                geom0 = FaceSection(ends[0], axis, out major0, out geom0Reason);
                geom1 = FaceSection(ends[1], endAxis ?? axis, out major1, out geom1Reason);
            }
            catch (Exception ex) { trace.Add("SECTION_GEOMETRY_EXCEPTION: " + ex.GetType().Name + ": " + ex.Message); }
            trace.Add("SECTION_OUTLINE_VALIDATION: end0=" + geom0Reason + "; end1=" + geom1Reason);
            // geometryAgrees is false when either end fails FaceSection, which leaves no full
            // outline to check against.
            bool geometryAgrees = SameSection(geom0, geom1);
            Func<object[], string, bool> validate = (sig, stage) =>
            {
                if (sig == null) return false;
                // T, C and L need an outline that agrees at both ends, because area and extents
                // alone cannot fix their facing.
                if ((string)sig[0] == "T" || (string)sig[0] == "C" || (string)sig[0] == "L")
                {
                    if (!geometryAgrees)
                    { trace.Add(stage + "_REJECTED: asymmetric section requires full outline and facing"); return false; }
                }
                XYZ sigMajor;
                // Both ends must accept the candidate; the direction returned here is discarded,
                // and major is worked out after a stage succeeds.
                if (!ValidateSection(sig, ends[0], axis, out sigMajor) || !ValidateSection(sig, ends[1], endAxis ?? axis, out sigMajor))
                { trace.Add(stage + "_REJECTED: end-face area/dimensions mismatch; candidate=" + Signature(sig)); return false; }
                // An outline read from either end overrules any candidate that disagrees with it.
                if ((geom0 != null && !SameSection(sig, geom0)) || (geom1 != null && !SameSection(sig, geom1)))
                { trace.Add(stage + "_REJECTED: complete outline disagrees; candidate=" + Signature(sig)); return false; }
                // Parameter aliases count only when both end outlines agree and confirm them,
                // whereas the API candidate may pass on area and extents alone.
                if (stage == "SECTION_PARAMETERS" && !geometryAgrees)
                { trace.Add(stage + "_REJECTED: no unambiguous outline to validate parameter aliases"); return false; }
                trace.Add(stage + "_ACCEPTED: " + Signature(sig) + (geometryAgrees ? "; full outline verified" : "; API shape with area/extents validation only"));
                return true;
            };
            object[] result = null;
            try
            {
                object[] apiSection = ApiSection(instance.Symbol, trace);
                if (validate(apiSection, "SECTION_API")) { result = apiSection; source = "revit_structural_section"; }
            }
            catch (Exception ex) { trace.Add("SECTION_API_EXCEPTION: " + ex.GetType().Name + ": " + ex.Message); }
            if (result == null)
            {
                try
                {
                    foreach (object[] sig in ParameterSections(instance, trace))
                        if (validate(sig, "SECTION_PARAMETERS")) { result = sig; source = "revit_section_parameters"; break; }
                }
                catch (Exception ex) { trace.Add("SECTION_PARAMETER_EXCEPTION: " + ex.GetType().Name + ": " + ex.Message); }
            }
            if (result == null)
            {
                trace.Add("SECTION_GEOMETRY: end0=" + Signature(geom0) + " (" + geom0Reason + "); end1=" + Signature(geom1) + " (" + geom1Reason + ")");
                // The outline itself is the last resort and is used only when both ends agree.
                if (geometryAgrees && validate(geom0, "SECTION_GEOMETRY")) { result = geom0; source = "revit_original_end_face"; }
            }
            if (result == null)
            {
                trace.Add("SECTION_UNRESOLVED: all stages exhausted; axis remains comparable; profile_missing");
                return null;
            }
            // With agreeing outlines, major comes from end0's outline; otherwise it comes from the
            // accepted signature's extent match on end0, which can leave it null.
            if (geometryAgrees) major = major0; else ValidateSection(result, ends[0], axis, out major);
            trace.Add("SECTION_FINAL: source=" + source + "; signature=" + Signature(result));
            return result;
        }
    }
}
