// Small working replacement for the publishing library's publisher (MSDbPublish), which can't be
// had. It writes to PostgreSQL through Npgsql. No SQL Server runs on these machines, so
// DB_MS_SQL, like any platform but DB_PG_SQL, makes Connect fail with -1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CADLibKernel;
using ModelStudio.Graphics3D;
using Npgsql;

namespace MSDbPublish
{
  public enum DBPlatform { DB_MS_SQL = 1, DB_PG_SQL = 2 }

  public class ConvertProfile { }

  public class MSDbPublisher
  {
    private const string Schema = @"
      CREATE TABLE IF NOT EXISTS ms_user (id serial PRIMARY KEY, name text NOT NULL UNIQUE);
      CREATE TABLE IF NOT EXISTS ms_publication (id serial PRIMARY KEY, user_id int NOT NULL REFERENCES ms_user,
        object_number bigint NOT NULL, coord_grid_name text, started timestamptz NOT NULL DEFAULT now());
      CREATE TABLE IF NOT EXISTS ms_element (id serial PRIMARY KEY, publication_id int NOT NULL REFERENCES ms_publication,
        parent_id int REFERENCES ms_element, local_id int NOT NULL, name text, category text, status int NOT NULL);
      CREATE TABLE IF NOT EXISTS ms_parameter (id serial PRIMARY KEY, element_id int NOT NULL REFERENCES ms_element,
        name text NOT NULL, value text, caption text, category text);
      CREATE TABLE IF NOT EXISTS ms_graphics (id serial PRIMARY KEY, element_id int NOT NULL REFERENCES ms_element,
        kind int NOT NULL, sat bytea);
      CREATE TABLE IF NOT EXISTS ms_mesh (graphics_id int NOT NULL REFERENCES ms_graphics, mesh_index int NOT NULL,
        base_point float8[] NOT NULL, positions real[] NOT NULL, normals real[] NOT NULL, indices int[] NOT NULL,
        materials smallint[] NOT NULL, curves jsonb NOT NULL, PRIMARY KEY (graphics_id, mesh_index));";

    private static readonly JsonSerializerOptions CurveJson = new JsonSerializerOptions { IncludeFields = true };

    private NpgsqlConnection m_Connection;
    private NpgsqlTransaction m_Transaction;
    private int m_UserId = -1;
    private int m_PublicationId = -1;
    private string m_CoordGridName;

    public ConvertProfile ParamProfile { get; set; }

    // Returns the id of the user's row, made on the first connect, or -1 when anything fails.
    public int Connect(string server, string database, string user, string password, DBPlatform platform,
                       int port, string coordGridName)
    {
      Disconnect();
      if (platform != DBPlatform.DB_PG_SQL)
        return -1;
      try
      {
        NpgsqlConnectionStringBuilder Settings = new NpgsqlConnectionStringBuilder
        {
          Host = server, Port = port, Database = database, Username = user, Password = password
        };
        m_Connection = new NpgsqlConnection(Settings.ConnectionString);
        m_Connection.Open();
        Execute(Schema);
        m_UserId = (int)Execute("INSERT INTO ms_user (name) VALUES (@p0) " +
                                "ON CONFLICT (name) DO UPDATE SET name = EXCLUDED.name RETURNING id", user);
        m_CoordGridName = coordGridName;
        return m_UserId;
      }
      catch (Exception)
      {
        Disconnect();
        return -1;
      }
    }

    // Opens a transaction and a publication row; nothing is seen by others before CommitPublication.
    public bool BeginPublication(long objectNumber)
    {
      if (m_Connection == null)
        return false;
      m_Transaction = m_Connection.BeginTransaction();
      m_PublicationId = (int)Execute("INSERT INTO ms_publication (user_id, object_number, coord_grid_name) " +
                                     "VALUES (@p0, @p1, @p2) RETURNING id", m_UserId, objectNumber, m_CoordGridName);
      return true;
    }

    // Writes the element, its parameters and its child tree; returns the element's row id.
    public int PublishElement(CSElement element, string category, int status) =>
      WriteElement(element, null, category, status);

    private int WriteElement(CSElement element, int? parentId, string category, int status)
    {
      int RowId = (int)Execute("INSERT INTO ms_element (publication_id, parent_id, local_id, name, category, status) " +
                               "VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING id",
                               m_PublicationId, parentId, element.Id, element.Name, category, status);
      foreach (CSParameter Par in element.Parameters)
        Execute("INSERT INTO ms_parameter (element_id, name, value, caption, category) VALUES (@p0, @p1, @p2, @p3, @p4)",
                RowId, Par.Name, Par.Value, Par.Caption, Par.Category);
      foreach (CSElement Child in element.Children)
        WriteElement(Child, RowId, category, status);
      return RowId;
    }

    // Writes each mesh with its base point for the element row objectId, and the SAT bytes when given.
    // The transform is not stored: the add-in never passes one.
    public void PublishGraphics(List<CSMesh> meshes, List<CSVectorD3> basePoints, int objectId, int kind,
                                CSMatrixD transform, MemoryStream satData)
    {
      int GraphicsId = (int)Execute("INSERT INTO ms_graphics (element_id, kind, sat) VALUES (@p0, @p1, @p2) RETURNING id",
                                    objectId, kind, satData?.ToArray());
      for (int i = 0; i < meshes.Count; i++)
      {
        CSMesh Mesh = meshes[i];
        Execute("INSERT INTO ms_mesh (graphics_id, mesh_index, base_point, positions, normals, indices, materials, curves) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7::jsonb)",
                GraphicsId, i, new[] { basePoints[i].x, basePoints[i].y, basePoints[i].z },
                Mesh.Vertices.SelectMany(v => new[] { v.Position.x, v.Position.y, v.Position.z }).ToArray(),
                Mesh.Vertices.SelectMany(v => new[] { v.Normal.x, v.Normal.y, v.Normal.z }).ToArray(),
                Mesh.Index.ToArray(),
                Mesh.Materials.SelectMany(m => new short[] { m.r, m.g, m.b, m.a }).ToArray(),
                JsonSerializer.Serialize(Mesh.Curves.Select(c => new { type = c.GetType().Name, curve = (object)c }), CurveJson));
      }
    }

    public void CommitPublication()
    {
      m_Transaction.Commit();
      m_Transaction.Dispose();
      m_Transaction = null;
      m_PublicationId = -1;
    }

    // Closes the connection; a publication that was not committed is rolled back.
    public void Disconnect()
    {
      m_Transaction?.Dispose();
      m_Transaction = null;
      m_Connection?.Dispose();
      m_Connection = null;
      m_UserId = -1;
    }

    private object Execute(string sql, params object[] values)
    {
      using (NpgsqlCommand Command = new NpgsqlCommand(sql, m_Connection, m_Transaction))
      {
        for (int i = 0; i < values.Length; i++)
          Command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
        return Command.ExecuteScalar();
      }
    }
  }
}
