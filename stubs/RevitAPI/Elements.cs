// Stand-in for Revit's API (RevitAPI.dll): documents, elements, parameters, structural sections and
// the application. Revit can't run here; a document is read from the stand-in's JSON model file
// (see README.md), and only the members that the add-in calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.ApplicationServices {
    public class Application {
        public Application(string versionNumber) { VersionNumber = versionNumber; }
        public string VersionNumber { get; }
        /// <summary>
        /// Here this is a fixed text; in Revit it gives the build of the running program.
        /// </summary>
        public string VersionBuild { get { return "StructMatch Revit stand-in 1"; } }
        public Autodesk.Revit.DB.Document OpenDocumentFile(string fileName) { return Autodesk.Revit.DB.ModelFile.Read(this, fileName); }
    }
}

namespace Autodesk.Revit.Attributes {
    /// <summary>
    /// Only ReadOnly exists here; Revit also offers Manual.
    /// </summary>
    public enum TransactionMode { ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB.Structure {
    public enum StructuralType { Beam, Column, Brace }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections {
    public enum StructuralSectionShape {
        GeneralH, GeneralR, IWelded, GeneralI, GeneralT, GeneralU, LAngle, RectangularBar, ConcreteRectangle,
        RectangleParameterized, RoundBar, ConcreteRound
    }
    /// <summary>The dimensions that the add-in reads by name; a model file sets those of its section.</summary>
    public class StructuralSection : DisposableObject {
        public StructuralSectionShape StructuralSectionShape {
            get { return (StructuralSectionShape)Enum.Parse(typeof(StructuralSectionShape), GetType().Name.Substring("StructuralSection".Length)); }
        }
        public double Height { get; set; }
        public double Width { get; set; }
        public double Diameter { get; set; }
        public double WebThickness { get; set; }
        public double FlangeThickness { get; set; }
        public double WallNominalThickness { get; set; }
        public double WallDesignThickness { get; set; }
        public double WebHeight { get; set; }
        public double TopFlangeWidth { get; set; }
        public double TopFlangeThickness { get; set; }
        public double BottomFlangeWidth { get; set; }
        public double BottomFlangeThickness { get; set; }
        public double SlopedFlangeAngle { get; set; }
    }
    public class StructuralSectionGeneralH : StructuralSection { }
    public class StructuralSectionGeneralR : StructuralSection { }
    public class StructuralSectionIWelded : StructuralSection { }
    public class StructuralSectionGeneralI : StructuralSection { }
    public class StructuralSectionGeneralT : StructuralSection { }
    public class StructuralSectionGeneralU : StructuralSection { }
    public class StructuralSectionLAngle : StructuralSection { }
    public class StructuralSectionRectangularBar : StructuralSection { }
    public class StructuralSectionConcreteRectangle : StructuralSection { }
    public class StructuralSectionRectangleParameterized : StructuralSection { }
    public class StructuralSectionRoundBar : StructuralSection { }
    public class StructuralSectionConcreteRound : StructuralSection { }
}

namespace Autodesk.Revit.DB {
    public enum BuiltInCategory { OST_StructuralFraming, OST_StructuralColumns }
    public enum BuiltInParameter {
        IFC_GUID, STRUCTURAL_SECTION_COMMON_HEIGHT, STRUCTURAL_SECTION_COMMON_WIDTH, STRUCTURAL_SECTION_COMMON_DIAMETER,
        STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS, STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS, STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS
    }
    public enum StorageType { Double, String }

    /// <summary>
    /// This has no members and holds nothing; Revit's ElementSet is a collection of elements.
    /// </summary>
    public class ElementSet { }

    public class ElementId {
        public ElementId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public override string ToString() { return IntegerValue.ToString(); }
    }

    public class ForgeTypeId {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) { ForgeTypeId other = obj as ForgeTypeId; return other != null && other.TypeId == TypeId; }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
    }
    public static class SpecTypeId {
        public static readonly ForgeTypeId Length = new ForgeTypeId("length");
        public static readonly ForgeTypeId SectionDimension = new ForgeTypeId("sectionDimension");
    }

    public class Definition {
        readonly ForgeTypeId type;
        internal Definition(string name, ForgeTypeId type) { Name = name; this.type = type; }
        public string Name { get; }
        public ForgeTypeId GetDataType() { return type; }
    }

    /// <summary>A model file's number is a length in feet, its string a text.</summary>
    public class Parameter {
        readonly object value;
        internal Parameter(string name, object value) {
            this.value = value is string ? value : (object)Convert.ToDouble(value);
            Definition = new Definition(name, value is string ? new ForgeTypeId("text") : SpecTypeId.Length);
        }
        public Definition Definition { get; }
        /// <summary>
        /// In this stub it is always true, even for a value read as 0 or null; Revit gives false
        /// for a parameter that has no value.
        /// </summary>
        public bool HasValue { get { return true; } }
        public StorageType StorageType { get { return value is string ? StorageType.String : StorageType.Double; } }
        public string AsString() { return value as string; }
        public double AsDouble() { return value is double ? (double)value : 0; }
    }

    public class Location { }
    public class LocationCurve : Location {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class Document {
        internal readonly string Key;
        internal readonly List<Element> Elements = new List<Element>();
        internal Document(Application application, string title, bool familyDocument, string key) {
            Application = application; Title = title; IsFamilyDocument = familyDocument; Key = key;
        }
        public Application Application { get; }
        public string Title { get; }
        public bool IsFamilyDocument { get; }
        internal void Add(Element element) { element.Document = this; element.Id = new ElementId(100000 + Elements.Count); Elements.Add(element); }
    }

    public class Element {
        internal BuiltInCategory Category;
        internal List<Parameter> Parameters = new List<Parameter>();
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public Location Location { get; internal set; }
        public string UniqueId { get { return ExportUtils.Hash(Document.Key) + "-" + Id.IntegerValue.ToString("x8"); } }
        /// <summary>
        /// A parameter is found only when the model file names it exactly as the BuiltInParameter
        /// member; Revit looks up its own built-in parameters.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameter) { return Parameters.FirstOrDefault(p => p.Definition.Name == parameter.ToString()); }
        public IList<Parameter> GetParameters(string name) { return Parameters.Where(p => p.Definition.Name == name).ToList(); }
    }

    public class FamilySymbol : Element {
        internal StructuralSection Section;
        public string FamilyName { get; internal set; }
        public string Name { get; internal set; }
        public StructuralSection GetStructuralSection() { return Section; }
    }

    /// <summary>Placed by a translation to its path's start; its one solid is held in that local frame.</summary>
    public class FamilyInstance : Element {
        internal Transform Placement;
        internal Solid Original;
        public FamilySymbol Symbol { get; internal set; }
        public StructuralType StructuralType { get; internal set; }
        public Transform GetTransform() { return Placement; }
        /// <summary>
        /// options is ignored here and the untransformed solid comes back; Revit reads the view,
        /// detail level and other settings from Options.
        /// </summary>
        public GeometryElement GetOriginalGeometry(Options options) {
            GeometryElement element = new GeometryElement();
            if (Original != null) element.Objects.Add(Original);
            return element;
        }
        /// <summary>
        /// options is ignored here as well; the one solid is wrapped in an instance that carries
        /// the placement.
        /// </summary>
        public GeometryElement get_Geometry(Options options) {
            GeometryElement element = new GeometryElement();
            if (Original != null) element.Objects.Add(new GeometryInstance(Original, Placement));
            return element;
        }
    }

    public abstract class ElementFilter {
        internal abstract bool Passes(Element element);
    }
    public class ElementMulticategoryFilter : ElementFilter {
        readonly ICollection<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = categories; }
        internal override bool Passes(Element element) { return categories.Contains(element.Category); }
    }

    public class FilteredElementCollector : IEnumerable<Element> {
        IEnumerable<Element> elements;
        public FilteredElementCollector(Document document) { elements = document.Elements; }
        /// <summary>
        /// Only FamilySymbol counts as an element type here; Revit leaves out every ElementType.
        /// </summary>
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => !(e is FamilySymbol)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { elements = elements.Where(filter.Passes); return this; }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType); return this; }
        public IEnumerator<Element> GetEnumerator() { return elements.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class ExportUtils {
        /// <summary>Stable for the same model file.</summary>
        public static Guid GetExportId(Document document, ElementId id) { return Hash(document.Key + "/" + id); }
        internal static Guid Hash(string text) {
            using (MD5 md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>Reads the stand-in's JSON model file: lengths in feet, angles in radians.</summary>
    internal static class ModelFile {
        static XYZ Point(object value) { double[] p = ((object[])value).Select(Convert.ToDouble).ToArray(); return new XYZ(p[0], p[1], p[2]); }

        static object Get(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? value : null; }

        static void AddParameters(Element element, Dictionary<string, object> data, string key) {
            Dictionary<string, object> values = Get(data, key) as Dictionary<string, object>;
            if (values != null) element.Parameters.AddRange(values.Select(v => new Parameter(v.Key, v.Value)));
        }

        internal static Document Read(Application application, string fileName) {
            Dictionary<string, object> model = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(fileName));
            Document document = new Document(application, (string)Get(model, "title") ?? Path.GetFileName(fileName),
                Convert.ToBoolean(Get(model, "family_document") ?? false), Path.GetFullPath(fileName));
            foreach (Dictionary<string, object> member in (object[])Get(model, "members") ?? new object[0]) {
                BuiltInCategory category = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)member["category"]);
                FamilySymbol symbol = new FamilySymbol { Category = category, FamilyName = (string)member["family"], Name = (string)member["type"] };
                AddParameters(symbol, member, "type_parameters");
                Dictionary<string, object> section = Get(member, "section") as Dictionary<string, object>;
                if (section != null) {
                    symbol.Section = (StructuralSection)Activator.CreateInstance(typeof(StructuralSection).Assembly.GetType(
                        typeof(StructuralSection).Namespace + "." + section["class"], true));
                    foreach (KeyValuePair<string, object> value in section.Where(v => v.Key != "class"))
                        typeof(StructuralSection).GetProperty(value.Key).SetValue(symbol.Section, Convert.ToDouble(value.Value), null);
                }
                Curve path; XYZ up;
                Dictionary<string, object> arc = Get(member, "arc") as Dictionary<string, object>;
                if (arc != null) {
                    path = Arc.Create(Point(arc["center"]), Convert.ToDouble(arc["radius"]), Convert.ToDouble(arc["start"]), Convert.ToDouble(arc["end"]),
                        Point(arc["x"]), Point(arc["y"]));
                    up = ((Arc)path).Normal;
                } else {
                    object[] line = (object[])member["line"];
                    path = Line.CreateBound(Point(line[0]), Point(line[1]));
                    XYZ direction = ((Line)path).Direction;
                    up = Math.Abs(direction.Z) > 1 - 1e-9 ? new XYZ(0, 1, 0) : new XYZ(0, 0, 1);
                    up = (up - direction * up.DotProduct(direction)).Normalize();
                }
                StructuralType structuralType = (StructuralType)Enum.Parse(typeof(StructuralType), (string)member["structural_type"]);
                XYZ start = path.GetEndPoint(0);
                object[] profile = Get(member, "profile") as object[];
                // A vertical column gets a plain Location without a point here; in Revit it has a
                // LocationPoint.
                FamilyInstance instance = new FamilyInstance {
                    Category = category, Symbol = symbol, StructuralType = structuralType, Placement = Transform.CreateTranslation(start),
                    // A vertical column has no location curve, as in Revit.
                    Location = structuralType == StructuralType.Column && path is Line && Math.Abs(((Line)path).Direction.Z) > 1 - 1e-9 ? new Location() : new LocationCurve(path),
                    Original = profile == null ? null : new Sweep(path.Transformed(Transform.CreateTranslation(-start)), up,
                        profile.Select(loop => ((object[])loop).Select(p => ((object[])p).Select(Convert.ToDouble).ToArray()).ToList()).ToList()).Build()
                };
                AddParameters(instance, member, "parameters");
                document.Add(symbol);
                document.Add(instance);
            }
            return document;
        }
    }
}
