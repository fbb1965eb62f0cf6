// Plain stand-in for Revit's API, the host program that loads the add-in; Revit itself is not
// rebuilt. It holds the members the add-in calls, with plain geometry behind them, and the few
// factories a model needs to be built (those the real API lacks are marked "stand-in only").
// Lengths are in feet, as in Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
  public class XYZ
  {
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
    public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
    public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() => this * (1 / GetLength());
  }

  public class UV
  {
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
  }

  public abstract class GeometryObject { }

  public class GeometryElement : List<GeometryObject> { }

  public abstract class Curve : GeometryObject
  {
    public abstract XYZ GetEndPoint(int index);
    public abstract double Length { get; }
    public abstract double Distance(XYZ point);
  }

  public class Line : Curve
  {
    private readonly XYZ m_Start, m_End;
    private Line(XYZ start, XYZ end) { m_Start = start; m_End = end; }
    /// <summary>
    /// Revit's Line.CreateBound throws when the two points are closer than its short-curve
    /// tolerance; this stub accepts any points, coincident ones included.
    /// </summary>
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
    public XYZ Direction => (m_End - m_Start).Normalize();
    public override XYZ GetEndPoint(int index) => index == 0 ? m_Start : m_End;
    public override double Length => (m_End - m_Start).GetLength();
    public override double Distance(XYZ point)
    {
      double Along = Math.Clamp((point - m_Start).DotProduct(Direction), 0, Length);
      return (point - (m_Start + Direction * Along)).GetLength();
    }
  }

  public class Arc : Curve
  {
    private readonly double m_StartAngle, m_EndAngle;
    private readonly XYZ m_XAxis, m_YAxis;

    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
      Center = center; Radius = radius; m_StartAngle = startAngle; m_EndAngle = endAngle;
      // Revit's Arc.Create throws unless xAxis and yAxis are unit length and perpendicular; this
      // stub normalizes them and never checks that they are perpendicular.
      m_XAxis = xAxis.Normalize(); m_YAxis = yAxis.Normalize();
    }

    // Angles in radians from xAxis towards yAxis; the arc runs from startAngle to endAngle.
    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
      new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

    public XYZ Center { get; }
    public double Radius { get; }
    public override double Length => Radius * (m_EndAngle - m_StartAngle);
    public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? m_StartAngle : m_EndAngle);

    private XYZ PointAt(double angle) =>
      Center + m_XAxis * (Radius * Math.Cos(angle)) + m_YAxis * (Radius * Math.Sin(angle));

    public override double Distance(XYZ point)
    {
      XYZ ToPoint = point - Center;
      double Angle = Math.Atan2(ToPoint.DotProduct(m_YAxis), ToPoint.DotProduct(m_XAxis)) - m_StartAngle;
      Angle = m_StartAngle + (Angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
      if (Angle <= m_EndAngle)
        return (point - PointAt(Angle)).GetLength();
      return Math.Min((point - GetEndPoint(0)).GetLength(), (point - GetEndPoint(1)).GetLength());
    }
  }

  public class Mesh
  {
    private readonly List<MeshTriangle> m_Triangles;
    internal Mesh(List<MeshTriangle> triangles) { m_Triangles = triangles; }
    public int NumTriangles => m_Triangles.Count;
    public MeshTriangle get_Triangle(int index) => m_Triangles[index];
  }

  public class MeshTriangle
  {
    private readonly XYZ[] m_Vertices;
    internal MeshTriangle(params XYZ[] vertices) { m_Vertices = vertices; }
    public XYZ get_Vertex(int index) => m_Vertices[index];
  }

  public abstract class Face : GeometryObject
  {
    public ElementId MaterialElementId { get; protected set; }
    public Mesh Triangulate() => Triangulate(0.5);
    public abstract Mesh Triangulate(double levelOfDetail);
    public abstract XYZ ComputeNormal(UV point);
  }

  public class PlanarFace : Face
  {
    private readonly List<XYZ> m_Polygon;

    // Stand-in only: a flat face bounded by a convex polygon, counter-clockwise seen from outside.
    public PlanarFace(IEnumerable<XYZ> polygon, ElementId materialId)
    {
      m_Polygon = polygon.ToList();
      MaterialElementId = materialId;
    }

    // A flat face needs no finer cut at any level of detail: the polygon is cut into a fan of
    // triangles from its first corner.
    public override Mesh Triangulate(double levelOfDetail) =>
      new Mesh(Enumerable.Range(1, m_Polygon.Count - 2)
        .Select(i => new MeshTriangle(m_Polygon[0], m_Polygon[i], m_Polygon[i + 1])).ToList());

    public override XYZ ComputeNormal(UV point) =>
      (m_Polygon[1] - m_Polygon[0]).CrossProduct(m_Polygon[2] - m_Polygon[0]).Normalize();
  }

  public class Solid : GeometryObject
  {
    // Stand-in only: a solid bounded by the given faces.
    public Solid(IEnumerable<Face> faces) { Faces.AddRange(faces); }
    public FaceArray Faces { get; } = new FaceArray();
  }

  public class APIIterator : IEnumerator
  {
    private readonly IList m_Items;
    private int m_Index = -1;
    internal APIIterator(IList items) { m_Items = items; }
    public object Current => m_Items[m_Index];
    public bool MoveNext() => ++m_Index < m_Items.Count;
    public void Reset() => m_Index = -1;
  }

  public class FaceArrayIterator : APIIterator { internal FaceArrayIterator(IList items) : base(items) { } }

  public class ParameterSetIterator : APIIterator { internal ParameterSetIterator(IList items) : base(items) { } }

  public class FaceArray : List<Face>
  {
    public FaceArrayIterator ForwardIterator() => new FaceArrayIterator(this);
  }

  public class ParameterSet : List<Parameter>
  {
    public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(this);
  }

  public class Definition
  {
    internal Definition(string name) { Name = name; }
    public string Name { get; }
  }

  public class Parameter
  {
    private readonly string m_ValueString;

    // Stand-in only: a parameter with its name and the text Revit shows for its value.
    public Parameter(string name, string valueString)
    {
      Definition = new Definition(name);
      m_ValueString = valueString;
    }

    public Definition Definition { get; }
    public string AsValueString() => m_ValueString;
  }

  public class ElementId
  {
    public ElementId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
    public static ElementId InvalidElementId { get; } = new ElementId(-1);
  }

  public class Category
  {
    // Stand-in only.
    public Category(string name) { Name = name; }
    public string Name { get; }
  }

  public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

  public class Options
  {
    public ViewDetailLevel DetailLevel { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
  }

  public class Element
  {
    private GeometryElement m_Geometry;

    // Stand-in only: a new element joins its document under the next id.
    public Element(Document document) { Id = document.Add(this); }

    public ElementId Id { get; }
    public string Name { get; set; }
    public Category Category { get; set; }
    public ParameterSet Parameters { get; } = new ParameterSet();

    // Stand-in only (DirectShape's name): an element that is never given a shape has no geometry.
    public void SetShape(IList<GeometryObject> shape)
    {
      m_Geometry = new GeometryElement();
      m_Geometry.AddRange(shape);
    }

    /// <summary>
    /// The options are ignored here, whereas Revit's get_Geometry varies with DetailLevel and
    /// IncludeNonVisibleObjects; this stub always returns the same shape list, or null if none was
    /// set.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => m_Geometry;
  }

  public class Grid : Element
  {
    private Grid(Document document, Curve curve) : base(document) { Curve = curve; }
    /// <summary>
    /// Revit's Grid.Create needs an open transaction on the document; this stub needs none.
    /// </summary>
    public static Grid Create(Document document, Curve curve) => new Grid(document, curve);
    public Curve Curve { get; }
    public bool IsCurved => Curve is Arc;
  }

  public class Color
  {
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
  }

  public class Material : Element
  {
    private Material(Document document) : base(document) { }
    public static ElementId Create(Document document, string name) => new Material(document) { Name = name }.Id;
    public Color Color { get; set; } = new Color(127, 127, 127);
    // 0 (opaque) to 100 (clear).
    public int Transparency { get; set; }
  }

  public class Document
  {
    private readonly List<Element> m_Elements = new List<Element>();

    internal ElementId Add(Element element)
    {
      m_Elements.Add(element);
      return new ElementId(m_Elements.Count);
    }

    internal IEnumerable<Element> Elements => m_Elements;

    public Element GetElement(ElementId id) => m_Elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);
  }

  public class FilteredElementCollector
  {
    private IEnumerable<Element> m_Elements;
    public FilteredElementCollector(Document document) { m_Elements = document.Elements; }

    public FilteredElementCollector OfClass(Type type)
    {
      m_Elements = m_Elements.Where(type.IsInstanceOfType);
      return this;
    }

    // The stand-in has no element types: every element it holds is an instance.
    public FilteredElementCollector WhereElementIsNotElementType() => this;

    /// <summary>
    /// Revit's collector throws when it is iterated with no filter applied; this stub returns every
    /// element instead.
    /// </summary>
    public IList<Element> ToElements() => m_Elements.ToList();
  }

  /// <summary>
  /// Revit's ElementSet is a usable set with Insert and Size; this one has no members at all.
  /// </summary>
  public class ElementSet { }
  /// <summary>
  /// Revit's Transaction has Start, Commit and RollBack; this one has no members.
  /// </summary>
  public class Transaction { }
  public class SATExportOptions { }
  public class View3D { }
}

namespace Autodesk.Revit.DB.Structure
{
  public class Rebar : Element
  {
    // Stand-in only.
    public Rebar(Document document) : base(document) { }
  }
}

namespace Autodesk.Revit.Attributes
{
  public enum TransactionMode { Manual, ReadOnly }

  [AttributeUsage(AttributeTargets.Class)]
  public class TransactionAttribute : Attribute
  {
    public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    public TransactionMode Mode { get; }
  }
}

namespace Autodesk.Revit.UI
{
  using Autodesk.Revit.DB;

  public static class TaskDialog
  {
    // The stand-in has no window: the dialog's title and message go to standard error.
    public static void Show(string title, string mainInstruction) => Console.Error.WriteLine(title + ": " + mainInstruction);
  }

  public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

  public interface IExternalCommand
  {
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
  }

  public class UIDocument
  {
    internal UIDocument(Document document) { Document = document; }
    public Document Document { get; }
  }

  public class UIApplication
  {
    internal UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); }
    public UIDocument ActiveUIDocument { get; }
  }

  public class ExternalCommandData
  {
    // Stand-in only: Revit hands the command its active document.
    public ExternalCommandData(Document activeDocument) { Application = new UIApplication(activeDocument); }
    public UIApplication Application { get; }
  }
}
