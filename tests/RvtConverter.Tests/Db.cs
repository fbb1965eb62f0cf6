// Test helpers: a converter connected as the add-in's command connects it, to the PostgreSQL that
// scripts/start-postgres.sh makes, and what it published, read back over the tests' own connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.DB;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Db
{
  public const string Server = "localhost", Name = "rvtpublish", User = "rvt", Password = "rvt";

  // The publisher makes its tables on connect: a test that reads them first finds them there.
  static Db() { Connect(new Document()).Disconnect(); }

  public static RvtConverter Connect(Document Doc, string UserPassword = Password, string Provider = "PGSQL")
  {
    RvtConverter Converter = new RvtConverter { m_doc = Doc };
    Converter.InitConverter(Server, Name, User, UserPassword, Provider, 5432, "Revit");
    return Converter;
  }

  // Runs Publish inside a publication and returns the publication's row id.
  public static int Publish(Document Doc, Action<RvtConverter> Publish)
  {
    RvtConverter Converter = Connect(Doc);
    Assert.True(Converter.BeginPublication(7));
    Publish(Converter);
    Converter.CommitPublication();
    Converter.Disconnect();
    return (int)Scalar("SELECT max(id) FROM ms_publication");
  }

  public static object Field(RvtConverter Converter, string FieldName) =>
    typeof(RvtConverter).GetField(FieldName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Converter);

  public static List<object[]> Rows(string Sql, params object[] Values)
  {
    using NpgsqlConnection Connection = new NpgsqlConnection($"Host={Server};Database={Name};Username={User};Password={Password}");
    Connection.Open();
    using NpgsqlCommand Command = new NpgsqlCommand(Sql, Connection);
    for (int i = 0; i < Values.Length; i++)
      Command.Parameters.AddWithValue("p" + i, Values[i]);
    using NpgsqlDataReader Reader = Command.ExecuteReader();
    List<object[]> Result = new List<object[]>();
    while (Reader.Read())
    {
      object[] Row = new object[Reader.FieldCount];
      Reader.GetValues(Row);
      Result.Add(Row);
    }
    return Result;
  }

  public static object Scalar(string Sql, params object[] Values) => Rows(Sql, Values)[0][0];

  // The elements published at the top of a publication, by name, in the order published.
  public static List<string> Published(int Publication) =>
    Rows("SELECT name FROM ms_element WHERE publication_id = @p0 AND parent_id IS NULL ORDER BY id", Publication)
      .Select(Row => (string)Row[0]).ToList();

  public static int Element(int Publication, string ElementName) =>
    (int)Scalar("SELECT id FROM ms_element WHERE publication_id = @p0 AND parent_id IS NULL AND name = @p1",
                Publication, ElementName);

  // The POSITION of each point under Axis/Node of a grid, in the order published.
  public static List<string> Positions(int Grid, string Axis, string Node) =>
    Rows(@"SELECT p.value FROM ms_element a JOIN ms_element n ON n.parent_id = a.id
           JOIN ms_element pt ON pt.parent_id = n.id JOIN ms_parameter p ON p.element_id = pt.id AND p.name = 'POSITION'
           WHERE a.parent_id = @p0 AND a.name = @p1 AND n.name = @p2 ORDER BY pt.id", Grid, Axis, Node)
      .Select(Row => (string)Row[0]).ToList();

  // The mesh published for an element: its columns by name, curves parsed.
  public static Dictionary<string, object> Mesh(int Element)
  {
    object[] Row = Rows(@"SELECT m.positions, m.normals, m.indices, m.materials, m.curves::text FROM ms_graphics g
                          JOIN ms_mesh m ON m.graphics_id = g.id WHERE g.element_id = @p0", Element).Single();
    return new Dictionary<string, object> { ["positions"] = Row[0], ["normals"] = Row[1], ["indices"] = Row[2],
      ["materials"] = Row[3], ["curves"] = JsonDocument.Parse((string)Row[4]).RootElement.EnumerateArray().ToList() };
  }
}
