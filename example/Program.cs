// Example: does Revit's part and no more. It builds a small model in the Revit stand-in, loads the
// command class that RvtConverter.addin names, calls Execute on the model and prints the Result.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

public static class ExampleModel
{
  public const double FeetPerMm = 1 / 304.8;

  public static XYZ Mm(double X, double Y, double Z) => new XYZ(X * FeetPerMm, Y * FeetPerMm, Z * FeetPerMm);

  // Lines 1, 2, 3 at 6000 mm and lines А, Б at 5000 mm, made in the order named.
  public static void AddRectilinearGrid(Document Doc, string Names = "1 2 3 А Б")
  {
    foreach (string Name in Names.Split(' '))
    {
      int i = "123АБ".IndexOf(Name);
      Grid.Create(Doc, i < 3 ? Line.CreateBound(Mm(i * 6000, -1000, 0), Mm(i * 6000, 6000, 0))
                             : Line.CreateBound(Mm(-1000, (i - 3) * 5000, 0), Mm(13000, (i - 3) * 5000, 0))).Name = Name;
    }
  }

  // A convex box with one material on all faces.
  public static Solid Box(XYZ Min, XYZ Max, ElementId MaterialId)
  {
    // Corner c has x from bit 0, y from bit 1, z from bit 2; each face counter-clockwise from outside.
    int[][] Faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                      new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
    return new Solid(Faces.Select(Face => new PlanarFace(Face.Select(c => new XYZ(
      (c & 1) == 0 ? Min.X : Max.X, (c & 2) == 0 ? Min.Y : Max.Y, (c & 4) == 0 ? Min.Z : Max.Z)), MaterialId)));
  }

  public static Document Build()
  {
    Document Doc = new Document();
    AddRectilinearGrid(Doc);

    // A circular system around (30000, 20000): radial lines at 0°, 45°, 90° and two rings.
    XYZ Center = Mm(30000, 20000, 0);
    for (int i = 0; i < 3; i++)
    {
      double Angle = i * Math.PI / 4;
      Grid.Create(Doc, Line.CreateBound(Center, Center + new XYZ(Math.Cos(Angle), Math.Sin(Angle), 0) * (10000 * FeetPerMm)))
        .Name = "Р" + (i + 1);
    }
    for (int i = 1; i <= 2; i++)
      Grid.Create(Doc, Arc.Create(Center, i * 4000 * FeetPerMm, 0, Math.PI / 2, new XYZ(1, 0, 0), new XYZ(0, 1, 0)))
        .Name = "К" + i;

    ElementId Concrete = Material.Create(Doc, "Бетон");
    Material ConcreteMaterial = (Material)Doc.GetElement(Concrete);
    ConcreteMaterial.Color = new Color(190, 190, 180);
    Element Block = new Element(Doc) { Name = "Блок", Category = new Category("Обобщенные модели") };
    Block.Parameters.Add(new Parameter("Марка", "Б-1"));
    Block.Parameters.Add(new Parameter("Объем", "1.000 м³"));
    Block.SetShape(new GeometryObject[] { Box(Mm(0, 0, 0), Mm(1000, 1000, 1000), Concrete) });

    Rebar Bar = new Rebar(Doc) { Name = "Стержень", Category = new Category("Несущая арматура") };
    Bar.SetShape(new GeometryObject[] { Box(Mm(100, 100, 50), Mm(900, 112, 62), ElementId.InvalidElementId) });
    return Doc;
  }

  public static int Main()
  {
    XElement AddIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "RvtConverter.addin")).Root.Element("AddIn");
    Assembly AddInAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, AddIn.Element("Assembly").Value));
    IExternalCommand Command = (IExternalCommand)AddInAssembly.CreateInstance(AddIn.Element("FullClassName").Value);
    string Message = "";
    Result CommandResult = Command.Execute(new ExternalCommandData(Build()), ref Message, new ElementSet());
    Console.WriteLine(CommandResult + (Message == "" ? "" : ": " + Message));
    return CommandResult == Result.Succeeded ? 0 : 1;
  }
}
