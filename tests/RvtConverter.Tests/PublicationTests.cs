/*
 * Checks the converter against the live PostgreSQL through the Db helpers: which connection
 * settings it keeps, that a publication becomes visible to another connection only on commit, that
 * a disconnected converter cannot begin one, and that a rectilinear grid is published with its
 * axis points and line graphics.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Xunit;

public class PublicationTests
{
  [Fact]
  public void InitConverter_KeepsTheUserIdOnlyWhenPostgresAcceptsTheSettings()
  {
    RvtConverter Good = Db.Connect(new Document());
    Assert.Equal(Db.Scalar("SELECT id FROM ms_user WHERE name = 'rvt'"), Db.Field(Good, "m_UserId"));
    Assert.Equal("localhost", Db.Field(Good, "m_ServerName"));
    Good.Disconnect();

    // A wrong password and an unsupported provider must each leave the converter unconnected, with
    // no user id or server name, and unable to start a publication.
    foreach (RvtConverter Bad in new[] { Db.Connect(new Document(), "wrong"), Db.Connect(new Document(), Db.Password, "MSSQL") })
    {
      Assert.Equal(-1, Db.Field(Bad, "m_UserId"));
      Assert.Null(Db.Field(Bad, "m_ServerName"));
      Assert.False(Bad.BeginPublication(1));
    }
  }

  [Fact]
  public void CommitPublication_ShowsThePublicationToOthersOnlyThen()
  {
    RvtConverter Converter = Db.Connect(new Document());
    long Before = (long)Db.Scalar("SELECT count(*) FROM ms_publication");
    Assert.True(Converter.BeginPublication(2));
    // The tests read over their own connection, so the uncommitted publication row must not be
    // counted yet.
    Assert.Equal(Before, Db.Scalar("SELECT count(*) FROM ms_publication"));
    Converter.CommitPublication();
    Assert.Equal(Before + 1, Db.Scalar("SELECT count(*) FROM ms_publication"));
    Converter.Disconnect();
  }

  [Fact]
  public void Disconnect_ClosesTheConnection()
  {
    RvtConverter Converter = Db.Connect(new Document());
    Converter.Disconnect();
    Assert.False(Converter.BeginPublication(3));
  }

  [Theory]
  [InlineData("1 2 3 А Б")]
  [InlineData("1 А 2 Б 3")]
  [InlineData("1 2 3")]
  public void PublishRevitGrids_PublishesARectilinearGrid(string Names)
  {
    Document Doc = new Document();
    ExampleModel.AddRectilinearGrid(Doc, Names);
    int CoordGridId = -1;
    // CoordGridId is read inside the callback, while the converter is still connected.
    int Publication = Db.Publish(Doc, Converter => { Converter.PublishRevitGrids(); CoordGridId = Converter.CoordGridId; });

    int Grid = Db.Element(Publication, "Revit-КС 1");
    Assert.Equal(Grid, CoordGridId);
    Assert.Equal(new[] { "0", "6000", "12000" }, Db.Positions(Grid, "AXIS_X", "AxisPoints"));
    // Only names containing А yield AXIS_Y points, at 0 and 5000; digit-only names leave it empty.
    Assert.Equal(Names.Contains('А') ? new[] { "0", "5000" } : new string[0], Db.Positions(Grid, "AXIS_Y", "AxisPoints"));
    List<JsonElement> Curves = (List<JsonElement>)Db.Mesh(Grid)["curves"];
    // Each space-separated name is one grid line, so "1 2 3 А Б" expects 5 polylines and 5 circles
    // of radius 800.
    int Lines = Names.Split(' ').Length;
    Assert.Equal(Lines, Curves.Count(Curve => Curve.GetProperty("type").GetString() == "CSPolyline"));
    Assert.Equal(Lines, Curves.Count(Curve => Curve.GetProperty("type").GetString() == "CSCircle" &&
                                          Curve.GetProperty("curve").GetProperty("fRadius").GetSingle() == 800));
  }
}
