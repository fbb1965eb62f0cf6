/*
 * Checks that circular grid systems are grouped by centre and each is published once, with its
 * rings and radial lines as axis positions in millimetres and its arcs drawn correctly. Three
 * centres are used: A has two rings and three radial lines, B has one of each, and C has only a
 * ring. The test then reads the rows back through the Db helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Xunit;

public class CircularGridTests
{
  /// <summary>
  /// Draws a 30-foot radial line from Center at the given angle, named "Р" plus the degrees, for
  /// example "Р330".
  /// </summary>
  private static void Radial(Document Doc, XYZ Center, double Degrees)
  {
    double Angle = Degrees * Math.PI / 180;
    Grid.Create(Doc, Line.CreateBound(Center, Center + new XYZ(Math.Cos(Angle), Math.Sin(Angle), 0) * 30)).Name = "Р" + Degrees;
  }

  /// <summary>
  /// Only x and y are read from the JSON vector, because every test curve lies at z = 0.
  /// </summary>
  private static double[] Point(JsonElement Vector) =>
    new[] { Vector.GetProperty("x").GetDouble(), Vector.GetProperty("y").GetDouble() };

  [Fact]
  public void PublishRevitGrids_PublishesEachCircularSystemOnceAndWhole()
  {
    Document Doc = new Document();
    XYZ A = new XYZ(10, 20, 0), B = new XYZ(100, 20, 0), C = new XYZ(50, 80, 0);
    XYZ X = new XYZ(1, 0, 0), Y = new XYZ(0, 1, 0);
    // Rings of A and B interleaved; C has a ring and no radial line.
    Grid.Create(Doc, Arc.Create(A, 10, 0, Math.PI / 2, X, Y)).Name = "К1";
    Grid.Create(Doc, Arc.Create(B, 15, 0, Math.PI / 2, X, Y)).Name = "К2";
    Grid.Create(Doc, Arc.Create(C, 5, 0, Math.PI / 2, X, Y)).Name = "К3";
    // A's second ring runs from 90° to 150° with radius 20 ft. It is created after B's and C's
    // rings, so grouping has to follow the centre rather than creation order.
    Grid.Create(Doc, Arc.Create(A, 20, Math.PI / 2, Math.PI * 5 / 6, X, Y)).Name = "К4";
    foreach (double Degrees in new[] { 30.0, 90, 330 })
      Radial(Doc, A, Degrees);
    Radial(Doc, B, 0);

    int Publication = Db.Publish(Doc, Converter => Converter.PublishRevitGrids());

    // Only two systems are expected: C has a ring but no radial line, so it is expected to produce
    // no system.
    Assert.Equal(new[] { "Revit-КС 1", "Revit-КС 2" }, Db.Published(Publication));
    int GridA = Db.Element(Publication, "Revit-КС 1"), GridB = Db.Element(Publication, "Revit-КС 2");
    // A at (10, 20, 0) ft gives 10 × 304.8 = 3048 mm and 20 × 304.8 = 6096 mm.
    Assert.Equal("{3048;6096;0}", Db.Scalar("SELECT value FROM ms_parameter WHERE element_id = @p0 AND name = 'ORIGIN'", GridA));
    // The recursive query counts the rows in each grid's tree minus the distinct local_ids. A
    // result of 0 means no local_id repeats within one system.
    foreach (int Grid in new[] { GridA, GridB })
      Assert.Equal(0L, Db.Scalar(@"WITH RECURSIVE Tree AS (SELECT id, local_id FROM ms_element WHERE id = @p0
                                   UNION ALL SELECT e.id, e.local_id FROM ms_element e JOIN Tree ON e.parent_id = Tree.id)
                                   SELECT count(*) - count(DISTINCT local_id) FROM Tree", Grid));
    // A's ring radii of 10 and 20 ft are expected as 3048 and 6096 mm, and B's 15 ft ring as 4572
    // mm.
    Assert.Equal(new[] { "3048", "6096" }, Db.Positions(GridA, "AXIS_X", "AxisPointsConcentric"));
    Assert.Empty(Db.Positions(GridA, "AXIS_X", "AxisPoints"));
    Assert.Equal(new[] { "4572" }, Db.Positions(GridB, "AXIS_X", "AxisPointsConcentric"));
    Assert.Equal(new[] { "30", "90", "330" }, Db.Positions(GridA, "AXIS_Y", "AxisPointsConcentric"));
    Assert.Equal(new[] { "0" }, Db.Positions(GridB, "AXIS_Y", "AxisPointsConcentric"));

    // The ring from 90° to 150° is drawn through its own middle, at 120°.
    JsonElement Ring = ((List<JsonElement>)Db.Mesh(GridA)["curves"]).Select(Curve => Curve.GetProperty("curve"))
      .Single(Curve => Curve.TryGetProperty("fArcAngle", out _) && Point(Curve.GetProperty("vtUAxis")).Max(Math.Abs) > 4000);
    // Ring is the single arc with a vtUAxis component above 4000. The 3048 mm ring can have none,
    // while the 6096 mm ring has at least 6096/√2 ≈ 4310 in x or y. Half is the arc's middle
    // parameter.
    double Half = Ring.GetProperty("fArcAngle").GetDouble() / 2;
    double[] Center = Point(Ring.GetProperty("ptCenter")), U = Point(Ring.GetProperty("vtUAxis")), V = Point(Ring.GetProperty("vtVAxis"));
    // The middle at 120° on radius 6096 mm is (3048 + 6096·cos 120°, 6096 + 6096·sin 120°) ≈ (0,
    // 11375), checked to within 1 mm.
    double[] Expected = { 3048 + 6096 * Math.Cos(Math.PI * 2 / 3), 6096 + 6096 * Math.Sin(Math.PI * 2 / 3) };
    for (int k = 0; k < 2; k++)
      Assert.Equal(Expected[k], Center[k] + U[k] * Math.Cos(Half) + V[k] * Math.Sin(Half), tolerance: 1);
  }
}
