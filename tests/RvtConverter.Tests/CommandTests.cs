/*
 * Runs the command end to end on the example model and on hand-built documents, checking the
 * database rows it leaves behind. One test breaks the password in the settings file to check that
 * a failed connection publishes nothing. Another checks the element rules: skipping elements
 * without geometry, duplicate parameter names, vertex order, normals and per-triangle colour.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

public class CommandTests
{
  private static Result Execute(ref string Message) =>
    new RvtConverterCommand().Execute(new ExternalCommandData(ExampleModel.Build()), ref Message, new ElementSet());

  [Fact]
  public void Command_PublishesTheActiveDocument()
  {
    string Message = "";
    Assert.Equal(Result.Succeeded, Execute(ref Message));

    // The newest publication row is taken to be the one this run wrote.
    int Publication = (int)Db.Scalar("SELECT max(id) FROM ms_publication");
    Assert.Equal(new[] { "Revit-КС 1", "Revit-КС 2", "Блок", "Стержень" }, Db.Published(Publication));
    // Four graphics rows are expected, one for each of the four published elements.
    Assert.Equal(4L, Db.Scalar(@"SELECT count(*) FROM ms_graphics g JOIN ms_element e ON e.id = g.element_id
                                 WHERE e.publication_id = @p0", Publication));
  }

  [Fact]
  public void Command_FailsAndPublishesNothingWithAWrongPassword()
  {
    // This file is expected to be the one the command reads beside its assembly, so editing it
    // here changes the command's login.
    string SettingsPath = Path.Combine(AppContext.BaseDirectory, "RvtConverter.settings");
    string Shipped = File.ReadAllText(SettingsPath);
    long Before = (long)Db.Scalar("SELECT count(*) FROM ms_publication");
    string Message = "";
    File.WriteAllText(SettingsPath, Shipped.Replace("Password=rvt", "Password=wrong"));
    try
    {
      Assert.Equal(Result.Failed, Execute(ref Message));
    }
    finally
    {
      // Restored in finally so that a failed assertion cannot leave the wrong password in place
      // for other tests.
      File.WriteAllText(SettingsPath, Shipped);
    }
    Assert.NotEqual("", Message);
    // Connect fails before BeginPublication runs, so no publication row may appear.
    Assert.Equal(Before, Db.Scalar("SELECT count(*) FROM ms_publication"));
  }

  [Fact]
  public void PublishRevitElements_FollowsTheElementRules()
  {
    Document Doc = new Document();
    ElementId Glass = Material.Create(Doc, "Стекло");
    Material GlassMaterial = (Material)Doc.GetElement(Glass);
    GlassMaterial.Color = new Color(10, 20, 30);
    GlassMaterial.Transparency = 50;

    Element Panel = new Element(Doc) { Name = "Панель" };
    Panel.Parameters.Add(new Parameter("Mark", "1"));
    // "MARK" differs from "Mark" only in case. The assertion below expects only the first one,
    // with value 1, to be written.
    Panel.Parameters.Add(new Parameter("MARK", "2"));
    Panel.SetShape(new GeometryObject[] { new Solid(new Face[] {
      new PlanarFace(new[] { new XYZ(1, 0, 0), new XYZ(2, 0, 0), new XYZ(2, 1, 0) }, Glass),
      new PlanarFace(new[] { new XYZ(0, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1) }, ElementId.InvalidElementId) }) });
    // An element with no shape has null geometry and is expected to be left out of the
    // publication.
    new Element(Doc) { Name = "Без геометрии" };

    int Publication = Db.Publish(Doc, Converter => Converter.PublishRevitElements());

    Assert.Equal(new[] { "Панель" }, Db.Published(Publication));
    int PanelRow = Db.Element(Publication, "Панель");
    Assert.Equal(new object[] { "Mark", "1" }, Db.Rows("SELECT name, value FROM ms_parameter WHERE element_id = @p0", PanelRow).Single());
    var Mesh = Db.Mesh(PanelRow);
    // The first face (1,0,0), (2,0,0), (2,1,0) ft is expected back in reverse order in
    // millimetres, as (609.6, 304.8, 0), (609.6, 0, 0), (304.8, 0, 0).
    Assert.Equal(new float[] { 609.6f, 304.8f, 0, 609.6f, 0, 0, 304.8f, 0, 0 }, ((float[])Mesh["positions"])[..9]);
    // The expected normal is (0, 0, −1), the opposite of the cross product (0, 0, 1) of that
    // counter-clockwise polygon's edges.
    Assert.Equal(new float[] { 0, 0, -1, 0, 0, -1, 0, 0, -1 }, ((float[])Mesh["normals"])[..9]);
    // There is one RGBA entry per triangle, and each three-corner face gives one triangle. Glass
    // at transparency 50 is expected with alpha 128, and the face with no material as opaque grey
    // (128, 128, 128, 255).
    Assert.Equal(new short[] { 10, 20, 30, 128, 128, 128, 128, 255 }, (short[])Mesh["materials"]);
  }
}
