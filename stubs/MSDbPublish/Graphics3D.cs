// Small working replacement for the publishing library's geometry (ModelStudio.Graphics3D), which
// can't be had: the members the add-in calls, written from its callers. Lengths in millimetres.
using System;
using System.Collections.Generic;

namespace ModelStudio.Graphics3D
{
  public struct CSVector3
  {
    public float x, y, z;

    public CSVector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    // The angle between the two vectors, in radians.
    public double AngleTo(CSVector3 v) =>
      Math.Acos(Math.Clamp((x * v.x + y * v.y + z * v.z) / (Length() * v.Length()), -1, 1));

    public void Normalize()
    {
      float Len = (float)Length();
      x /= Len; y /= Len; z /= Len;
    }

    private double Length() => Math.Sqrt(x * x + y * y + z * z);
  }

  public struct CSVectorD3
  {
    public double x, y, z;
    public CSVectorD3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
  }

  public class CSMatrixD { }

  public struct CSMaterial
  {
    public byte r, g, b, a;
    public CSMaterial(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public class CSVertex
  {
    public CSVector3 Position, Normal;
    public void SetNormal(CSVector3 normal) { Normal = normal; }
  }

  public abstract class CSCurve { }

  public class CSPolyline : CSCurve
  {
    public List<CSVector3> Points;
    public CSPolyline(CSVector3 start, CSVector3 end) { Points = new List<CSVector3> { start, end }; }
  }

  // The points ptCenter + vtUAxis·cos t + vtVAxis·sin t for t from 0 to fArcAngle (radians).
  public class CSCircleArc : CSCurve
  {
    public CSVector3 ptCenter, vtUAxis, vtVAxis;
    public float fArcAngle;
  }

  public class CSCircle : CSCurve
  {
    public CSVector3 ptCenter, vtNormal;
    public float fRadius;
  }

  public class CSMesh
  {
    private CSMaterial m_CurrentMaterial;

    public List<CSVertex> Vertices { get; } = new List<CSVertex>();
    public List<int> Index { get; } = new List<int>();
    // One material a triangle: the current one when the triangle was added.
    public List<CSMaterial> Materials { get; } = new List<CSMaterial>();
    public List<CSCurve> Curves { get; } = new List<CSCurve>();

    public void Clear()
    {
      Vertices.Clear(); Index.Clear(); Materials.Clear(); Curves.Clear();
    }

    public void SetCurrentMaterial(CSMaterial material) { m_CurrentMaterial = material; }

    // Appends the triangle's three own vertices and their three indices. The add-in always passes
    // true for the flag; its meaning can't be read off that caller, and it changes nothing here.
    public void AddTriangleFace(CSVector3 a, CSVector3 b, CSVector3 c, bool flag)
    {
      foreach (CSVector3 Point in new[] { a, b, c })
      {
        Index.Add(Vertices.Count);
        Vertices.Add(new CSVertex { Position = Point });
      }
      Materials.Add(m_CurrentMaterial);
    }

    // The add-in always passes false for the flag, which changes nothing here.
    public void AddCurve(CSCurve curve, bool flag) { Curves.Add(curve); }
  }
}
