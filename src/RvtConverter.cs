/*
 * Publishes a Revit document's coordinate grids and model elements to a database through
 * MSDbPublisher. InitConverter creates and connects the publisher, and the constructor leaves it
 * null, so it must run before ParamProfile or any publish, begin, commit or disconnect call. The
 * caller must also assign m_doc, which the grid and element methods read. PublishRevitGrids sorts
 * grid lines into one rectangular system and one radial system per arc centre, and
 * PublishRevitGrid turns each system into a parameter tree plus line graphics.
 * PublishRevitElements sends each non-type element's parameters, then its solids as one
 * millimetre-scaled triangle mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using CADLibKernel;
using ModelStudio.Graphics3D;
using MSDbPublish;

//  ---------------------- MainClass  -----------------------

public class RvtConverter
{
  /// <summary>
  /// Null until InitConverter assigns it; ParamProfile and every publishing, begin, commit and
  /// disconnect call dereference it.
  /// </summary>
  public MSDbPublisher m_publisher;
  /// <summary>
  /// Read for grid and element collection and for face material lookup; nothing in this class
  /// assigns it, so the caller sets it before publishing.
  /// </summary>
  public Document m_doc;
  public Transaction m_Trans;
  public List<ElementId> m_ListView;
  public SATExportOptions m_SATExpOpts;
  public View3D m_View3D;

  private bool m_IsSATPublishing;
  /// <summary>
  /// After PublishRevitGrids, the id of the first grid system published, or -1 when no grid system
  /// was found.
  /// </summary>
  private int m_CoordGridId;
  private CSMatrixD m_BasePointTransform;

  private string m_ServerName;
  private string m_DBName;
  private string m_User;
  private string m_Password;
  private string m_DBProvider;
  private string m_CoordGridName;
  private int m_PubCurMeshId;
  private int m_PubCurGraphicsId;
  private int m_UserId;
  private int m_SATFileIndex;
  private DateTime m_PubStartTime;

  public RvtConverter()
  {
    m_publisher = null;
    m_doc = null;
    m_Trans = null;
    m_ListView = null;
    m_SATExpOpts = null;
    m_View3D = null;
    m_CoordGridName = null;
    m_PubCurMeshId = 1;

    m_PubCurGraphicsId = -1;
    m_UserId = -1;
    m_SATFileIndex = 0;
  }

  //СВОЙСТВО ParamProfile
  //---------------------
  public ConvertProfile ParamProfile
  {
    set
    {
      // Forwards straight to the publisher, so reading or writing before InitConverter throws on
      // the null m_publisher.
      m_publisher.ParamProfile = value;
    }
    get
    {
      return m_publisher.ParamProfile;
    }
  }
  // КОНЕЦ СВОЙСТВА

  //МЕТОД InitConverter
  //---------------------
  public void InitConverter(string ServerName, string DBName, string UserName, string Password,
                            string DbProvider, int port, string CoordGridName)
  {
    try
    {
      // A provider string other than exactly "MSSQL" or "PGSQL" (case-sensitive) leaves DbType at
      // the enum's default value.
      MSDbPublish.DBPlatform DbType = new MSDbPublish.DBPlatform();
      DbType = (DbProvider == "MSSQL") ? MSDbPublish.DBPlatform.DB_MS_SQL : DbType;
      DbType = (DbProvider == "PGSQL") ? MSDbPublish.DBPlatform.DB_PG_SQL : DbType;
      int iRet;
      m_publisher = new MSDbPublisher();
      // Connect's return value serves both as the user id and as the failure flag -1, and it is
      // stored in m_UserId either way.
      iRet = m_publisher.Connect(ServerName, DBName, UserName, Password, DbType, port, CoordGridName);
      m_UserId = iRet;
      // Connection settings are recorded only on success; a null CoordGridName keeps the
      // previously stored name.
      if (iRet != -1)
      {
        m_ServerName = ServerName;
        m_DBName = DBName;
        m_User = UserName;
        m_Password = Password;
        m_DBProvider = DbProvider;
        if (CoordGridName != null)
        {
          m_CoordGridName = CoordGridName;
        }
      }

      // Runs after every attempt, failed ones included, clearing the profile on the newly created
      // publisher.
      ParamProfile = null;
    }
    catch(System.Exception Exc)
    {
      // Any exception is shown in a Revit task dialog and swallowed, so the caller gets no return
      // value or rethrow to detect it.
      Autodesk.Revit.UI.TaskDialog.Show("InitConverter", Exc.Message);
    }
  }
  // КОНЕЦ МЕТОДА

  // МЕТОД BeginPublication
  //------------------------------
  public bool BeginPublication(long ObjNumber)
  {
    // Passes the publisher's result straight through.
    if (m_publisher.BeginPublication(ObjNumber))
    {
        return true;
    }

    return false;
  }
  // КОНЕЦ МЕТОДА

  // МЕТОД CommitPublication
  //------------------------------
  public void CommitPublication()
  {
    m_publisher.CommitPublication();
  }
  // КОНЕЦ МЕТОДА

  // МЕТОД Disconnect
  //------------------------
  public void Disconnect()
  {
    m_publisher.Disconnect();
  }
  // КОНЕЦ МЕТОДА

  //методы помогающие публиковать координатные сетки
  public void PublishRevitGrids()
  {
    //сбор Грид элементов
    IList<Element> GridElements = new FilteredElementCollector(m_doc).OfClass(typeof(Grid)).ToElements();

    // Distinct centres of curved grids; each surviving centre becomes one radial system.
    List<XYZ> ArcGridCenterPos = new List<XYZ>();
    List<Grid> ArcGrids = new List<Grid>();

    //составление дуг
    for(int i = 0; i < GridElements.Count; i++)
    {
      // The collector filtered on the Grid class, so each cast yields a Grid.
      if ((GridElements[i] as Grid).IsCurved)
      {
        ArcGrids.Add(GridElements[i] as Grid);
      }
    }

    // Entry k of ArcRadGridAxesBySys and of ArcGridAxesBySys hold the radial lines and the arcs of
    // the same k-th centre. TakenGrids stores collector indices of lines already assigned to a
    // centre.
    List<List<Grid>> ArcRadGridAxesBySys = new List<List<Grid>>();
    List<List<Grid>> ArcGridAxesBySys = new List<List<Grid>>();
    List<Grid> LineGridAxes = new List<Grid>();
    List<int> TakenGrids = new List<int>();

    if (ArcGrids.Count!=0)
    {
      // Curved grids are read as Arc curves; the first centre seeds the list and later ones are
      // compared with a 0.00001 tolerance per coordinate.
      ArcGridCenterPos.Add((ArcGrids[0].Curve as Arc).Center);
      for (int i = 1; i < ArcGrids.Count; i++ )
      {
        XYZ NextCenter = (ArcGrids[i].Curve as Arc).Center;
        // Every center listed so far is compared, so each distinct center is listed once.
        if (!ArcGridCenterPos.Any(Pos => Math.Abs(Pos.X - NextCenter.X) < 0.00001 &&
          Math.Abs(Pos.Y - NextCenter.Y) < 0.00001 &&
          Math.Abs(Pos.Z - NextCenter.Z) < 0.00001))
          ArcGridCenterPos.Add((ArcGrids[i].Curve as Arc).Center);
      }

      // A straight grid whose curve lies within 0.00001 of the centre counts as radial. Through
      // TakenGrids, a line passing two centres goes only to the centre listed first. RemoveAt(i--)
      // lets the centre that shifts into slot i be visited next.
      for(int i = 0; i<ArcGridCenterPos.Count; i++)
      {
        List<Grid> RadGridAxes = new List<Grid>();
        XYZ Center = ArcGridCenterPos[i];
        for(int l = 0; l<GridElements.Count; l++)
        {
          if (!(GridElements[l] as Grid).IsCurved)
          {
            bool PassesCenter = (GridElements[l] as Grid).Curve.Distance(Center) < 0.00001;
            if (PassesCenter && !TakenGrids.Contains(l))
            {
              RadGridAxes.Add(GridElements[l] as Grid);
              TakenGrids.Add(l);
            }
          }
        }
        // Centers with no radial lines are left out here and in the arc-list loop below, so the two
        // lists stay in step.
        if (RadGridAxes.Count!=0)
          ArcRadGridAxesBySys.Add(RadGridAxes);
        else
          ArcGridCenterPos.RemoveAt(i--);
      }

      // Every remaining centre came from some arc, so each gets at least one arc here. Arcs whose
      // centre had no radial lines join no system and are not published.
      for (int i = 0; i < ArcGridCenterPos.Count; i++ )
      {
        List<Grid> ArcGridAxes = new List<Grid>();
        XYZ Center = ArcGridCenterPos[i];
        for (int j = 0; j < ArcGrids.Count; j++ )
        {
          Arc Crvd = ArcGrids[j].Curve as Arc;
          if (Math.Abs(Crvd.Center.X - Center.X) < 0.00001 &&
              Math.Abs(Crvd.Center.Y - Center.Y) < 0.00001 &&
              Math.Abs(Crvd.Center.Z - Center.Z) < 0.00001)
              ArcGridAxes.Add(ArcGrids[j]);
        }
        if (ArcGridAxes.Count!=0)
          ArcGridAxesBySys.Add(ArcGridAxes);
      }
    }


    // Straight grids not claimed as radial form the single rectangular system.
    for (int i = 0; i < GridElements.Count; i++)
    {
      if (!(GridElements[i] as Grid).IsCurved && !TakenGrids.Contains(i))
      {
        LineGridAxes.Add(GridElements[i] as Grid);
      }
    }

    //вызов публикации
    int i0 = 0;
    m_CoordGridId = -1;
    // Example: straight lines plus two radial systems give the names "Revit-КС 1", "Revit-КС 2"
    // and "Revit-КС 3", and m_CoordGridId keeps the rectangular grid's id. Without straight lines,
    // the first radial system becomes "Revit-КС 1".
    if (LineGridAxes.Count!=0)
    {
      m_CoordGridId = PublishRevitGrid(null, null, LineGridAxes, "Revit-КС 1");
      i0 = 1;
    }

    if (ArcGridAxesBySys.Count!=0)
    {
      for (int j = 0; j<ArcGridAxesBySys.Count; j++)
      {
        // The first radial system supplies m_CoordGridId only when no id came from a rectangular
        // grid.
        if (m_CoordGridId == -1 && j == 0)
          m_CoordGridId = PublishRevitGrid(ArcRadGridAxesBySys[0], ArcGridAxesBySys[0], null, "Revit-КС "+(i0+1));
        else
          PublishRevitGrid(ArcRadGridAxesBySys[j], ArcGridAxesBySys[j], null, "Revit-КС "+(i0+1+j));
      }
    }
    //конец вызова публикации
  }

  public bool IsSATPublishing
  {
    get { return m_IsSATPublishing; }
    set { m_IsSATPublishing = value; }
  }

  public int CoordGridId
  {
    get { return m_CoordGridId; }
    set { m_CoordGridId = value; }
  }

  public CSMatrixD BasePointTransform
  {
    get { return m_BasePointTransform; }
    set { m_BasePointTransform = value; }
  }

  //МЕТОД PublishRevitElements
  //---------------------
  public void PublishRevitElements()
  {
    // Every non-type element is collected, including ones without geometry; PublishRvtElement
    // turns those away with -1.
    IList<Element> Elements = new FilteredElementCollector(m_doc).WhereElementIsNotElementType().ToElements();
    Options EOptions = new Options();
    EOptions.DetailLevel = ViewDetailLevel.Fine;

    for (int i = 0; i < Elements.Count; i++)
    {
      // Оси публикует PublishRevitGrids.
      if (Elements[i] is Grid)
        continue;

      // Category can be null, and then null is passed as the category name.
      int IdElement = PublishRvtElement(Elements[i], Elements[i].Name, Elements[i].Category?.Name, 1);
      if (IdElement == -1)
        continue;

      // All top-level solids of one element merge into a single mesh, created by
      // ConvertSolidToCSMesh on the first solid. Other geometry objects, including geometry
      // instances, are not opened, so an element with only those gets parameters but no graphics.
      CSMesh pMesh = null;
      foreach (GeometryObject GeomObj in Elements[i].get_Geometry(EOptions))
      {
        if (GeomObj is Solid)
          ConvertSolidToCSMesh(GeomObj as Solid, ref pMesh, Elements[i] is Autodesk.Revit.DB.Structure.Rebar);
      }

      // Graphics are sent only when at least one solid was converted, with the origin as base
      // point.
      if (pMesh != null)
        PublishRvtGraphics(pMesh, new CSVectorD3(0, 0, 0), IdElement, null);
    }
  }
  // КОНЕЦ МЕТОДА

  //методы помогающие публиковать объекты Revit
  private int PublishRvtElement(Autodesk.Revit.DB.Element pElement, string ObjName, string ObjCategory, int idSysStatus)
  {
    // Elements whose visible geometry is null are not published, and the method returns -1 for
    // them.
    Options EOptions = new Options();
    EOptions.DetailLevel = ViewDetailLevel.Fine;
    EOptions.IncludeNonVisibleObjects = false;

    if(pElement.get_Geometry(EOptions) == null)
    {
      return -1;
    }

    CSElement CSEl = new CSElement();
    CSEl.Name = ObjName;
    // The Revit element id becomes the published element's id.
    CSEl.Id = pElement.Id.IntegerValue;

    ParameterSetIterator ParamsIter = pElement.Parameters.ForwardIterator();
    ParamsIter.Reset();

    // Parameter names are compared upper-cased, so the first of "Width" and "WIDTH" in iterator
    // order wins and the other is dropped.
    List<string> AddedParamNames = new List<string>();

    // The initial MoveNext guards the do-while, so an element with no parameters adds none.
    if (ParamsIter.MoveNext())
    {
      do
      {
        Parameter Par = ParamsIter.Current as Parameter;

        if (!AddedParamNames.Contains(Par.Definition.Name.ToUpper()))
        {
          AddedParamNames.Add(Par.Definition.Name.ToUpper());
          CSEl.AddParameter(Par.Definition.Name, Par.AsValueString(), Par.Definition.Name, pElement.ToString());
        }
      }
      while (ParamsIter.MoveNext());
    }

    // Returns whatever id the publisher assigns to the element.
    int idElement = m_publisher.PublishElement(CSEl, "Construction", 1);
    return idElement;
  }

  private void PublishRvtGraphics(CSMesh pCSMesh, CSVectorD3 ptBase, int ObjectId, MemoryStream SATData)
  {
    // The publisher takes lists, so the single mesh and its base point are wrapped in one-item
    // lists; SATData is passed through unchanged.
    List<CSMesh> CSMeshes = new List<CSMesh>(1);
    List<CSVectorD3> CSPoints = new List<CSVectorD3>(1);
    CSPoints.Add(ptBase);
    CSMeshes.Add(pCSMesh);

    m_publisher.PublishGraphics(CSMeshes, CSPoints, ObjectId, 0, null, SATData);
  }

  private void ConvertSolidToCSMesh(Solid pSolid, ref CSMesh pMesh, bool isRebar)
  {
    // The mesh is created on the first call only; later calls with the same reference append faces
    // to it.
    if (pMesh == null)
    {
      pMesh = new CSMesh();
      pMesh.Clear();
    }

    FaceArrayIterator FaceIter = pSolid.Faces.ForwardIterator();
    FaceIter.Reset();

    if (FaceIter.MoveNext())
    {
      do
      {
        Face SolidFace = (Face)FaceIter.Current;
        // A face without a material element, or whose id is not a Material, gets opaque mid grey.
        Autodesk.Revit.DB.Material MatofFace = m_doc.GetElement(SolidFace.MaterialElementId) as Autodesk.Revit.DB.Material;

        CSMaterial CsFaceMaterial;

        if (MatofFace != null)
          CsFaceMaterial = new CSMaterial(MatofFace.Color.Red, MatofFace.Color.Green, MatofFace.Color.Blue, (byte)(255 - MatofFace.Transparency * 255 / 100));
        else
          CsFaceMaterial = new CSMaterial(128, 128, 128, 255);

        pMesh.SetCurrentMaterial(CsFaceMaterial);

        Autodesk.Revit.DB.Mesh FaceMesh;

        // Rebar faces are triangulated at level of detail 0.1; all other faces use the default
        // triangulation.
        if (isRebar == true)
          FaceMesh = SolidFace.Triangulate(0.1);
        else
          FaceMesh = SolidFace.Triangulate();

        // One normal per face, taken at UV (0,0) and negated, is later given to every vertex of
        // every triangle on the face, so curved faces get a single flat normal.
        Autodesk.Revit.DB.UV p = new Autodesk.Revit.DB.UV(0, 0);
        Autodesk.Revit.DB.XYZ Normal = SolidFace.ComputeNormal(p);

        ModelStudio.Graphics3D.CSVector3 vtNormal = new ModelStudio.Graphics3D.CSVector3();
        vtNormal.x = (float)Normal.X * -1;
        vtNormal.y = (float)Normal.Y * -1;
        vtNormal.z = (float)Normal.Z * -1;

        for (int index = 0; index < FaceMesh.NumTriangles; ++index)
        {
          //Получить треугольник
          MeshTriangle MeshTr = FaceMesh.get_Triangle(index);
          XYZ vA = MeshTr.get_Vertex(0);
          CSVector3 ptA = new CSVector3();
          // Revit's internal feet are scaled to millimetres (1 ft = 304.8 mm) and narrowed to
          // float.
          ptA.x = (float)(vA.X * 304.8);
          ptA.y = (float)(vA.Y * 304.8);
          ptA.z = (float)(vA.Z * 304.8);

          XYZ vB = MeshTr.get_Vertex(1);
          CSVector3 ptB = new CSVector3();
          ptB.x = (float)(vB.X * 304.8);
          ptB.y = (float)(vB.Y * 304.8);
          ptB.z = (float)(vB.Z * 304.8);

          XYZ vC = MeshTr.get_Vertex(2);
          CSVector3 ptC = new CSVector3();
          ptC.x = (float)(vC.X * 304.8);
          ptC.y = (float)(vC.Y * 304.8);
          ptC.z = (float)(vC.Z * 304.8);

          // Vertices are passed in C, B, A order, the reverse of Revit's triangle order.
          pMesh.AddTriangleFace(ptC, ptB, ptA, true);
          // The last three entries of Index are taken as this triangle's vertices; the check skips
          // the normal when fewer than three indices exist.
          int IndexOfLastVertx = pMesh.Index.Count-1;

          if (IndexOfLastVertx >=2)
          {
            pMesh.Vertices[pMesh.Index[IndexOfLastVertx]].SetNormal(vtNormal);
            pMesh.Vertices[pMesh.Index[IndexOfLastVertx-1]].SetNormal(vtNormal);
            pMesh.Vertices[pMesh.Index[IndexOfLastVertx-2]].SetNormal(vtNormal);
          }
        }
      }
      while (FaceIter.MoveNext());
    }
    return;
  }

  /// <summary>
  /// Builds one grid system as an element tree: a root with grid settings, then AXIS_X, AXIS_Y and
  /// AXIS_Z, each with point nodes. It publishes the tree with a mesh of line and circle curves and
  /// returns the element id. Callers pass either LineGridAxes alone or the radial and arc lists
  /// with LineGridAxes null. Ids run from 1 upward through j0.
  /// </summary>
  private  int PublishRevitGrid(List<Grid> RadGridAxes, List<Grid> ArcGridAxes,
                                List<Grid> LineGridAxes, string Name)
  {
    string strPar;

    //первая ось и первая ось с буквенным именем
    Grid FirstGrid = null;
    Grid TakenGrid = null;
    // Number of X-axis lines. Example: names 1, 2, 3, A, B give TakenGrid A and TakenGridCount 3.
    int TakenGridCount = 0;
    if (LineGridAxes != null)
    {
        // Numbered lines go before lettered ones, each group in collector order.
        LineGridAxes = LineGridAxes.OrderBy(Axis => Axis.Name[0] > 57).ToList();
        FirstGrid = LineGridAxes[0];
        // Characters above 57 ('9') are taken as letter names; the first lettered line divides
        // X-axis lines (before it) from Y-axis lines (from it on).
        // With no lettered line, all are X-axis lines.
        TakenGridCount = LineGridAxes.Count;
        for (int i = 0; i < LineGridAxes.Count; i++)
            if (LineGridAxes[i].Name[0] > 57)
            {
                TakenGrid = LineGridAxes[i];
                TakenGridCount = i;
                break;
            }
    }
    else
        FirstGrid = RadGridAxes[0];

    // The origin stays zero for rectangular grids; radial grids use the first arc's centre.
    float FromX=0, FromY=0, FromZ=0;
    if (ArcGridAxes != null)
    {
        // Arc centers are in feet and are converted to millimetres, like the other coordinates.
        FromX = (float)((ArcGridAxes[0].Curve as Arc).Center.X * 304.8);
        FromY = (float)((ArcGridAxes[0].Curve as Arc).Center.Y * 304.8);
        FromZ = (float)((ArcGridAxes[0].Curve as Arc).Center.Z * 304.8);
    }

    CSElement CSGrid = new CSElement();
    CSGrid.Name = Name;

    // The root takes id 1; every child id is counted up from there in creation order.
    CSGrid.Id = 1;

    strPar = "DIRECTION_X";
    CSGrid.AddParameter(strPar, "{1;0;0}", strPar, "");
    strPar = "DIRECTION_Y";
    CSGrid.AddParameter(strPar, "{0;1;0}", strPar, "");
    strPar = "DIRECTION_Z";
    CSGrid.AddParameter(strPar, "{0;0;1}", strPar, "");

    //Группа данных
    CSGrid.AddParameter("SYS_CATEGORY_GROUP", "Координатные сетки", "Группа данных", "CoordinateGrid");
    //Измерение размеров для отчетов
    strPar = "MEASUREMENT_UNIT";
    CSGrid.AddParameter(strPar, "0.Миллиметры", strPar, "");

    //Масштаб сетки
    strPar = "NET_SCALE";
    CSGrid.AddParameter(strPar, "1", strPar, "");

    //Начало сетки
    // The origin is written as {X;Y;Z}, with each component rounded to a whole number.
    CSGrid.AddParameter("ORIGIN", "{" + System.Math.Round(FromX) + ";" + System.Math.Round(FromY) + ";" + System.Math.Round(FromZ) + "}", "ORIGIN", "");
    //Высота текста
    strPar = "TEXT_HEIGHT";
    CSGrid.AddParameter(strPar, "250", strPar, "");

    //Стиль текста
    string strValue = "";
    strPar = "TEXT_STYLE";
    CSGrid.AddParameter(strPar, strValue, strPar, strValue);

    //Тип сетки
    int GridType = 0;
    // TYPE_GRID is 2 for a radial system and 0 for a rectangular one.
    if (ArcGridAxes != null)
        GridType = 2;
    else
        GridType = 0;
    CSGrid.AddParameter("TYPE_GRID", GridType.ToString(), "TYPE_GRID", "");

    //Тип оси и нумерация
    int AxisType = 0;
    int XLettersOrNum = 0;

    // For radial systems the X axis gets type 1, and its numbering follows the first arc's name: a
    // digit gives 0, a letter gives 1. Rectangular systems keep 0 for both.
    if (ArcGridAxes != null)
    {
        AxisType = 1;
        if (ArcGridAxes[0].Name[0] <= 57)
            XLettersOrNum = 0;
        else
            XLettersOrNum = 1;
    }

    //Ось X / уникальный ID 2
    CSElement CSX = CSGrid.AddChild("AXIS_X");
    CSX.Id = 2;
    //Группа данных
    var strAxis = "CoordinateGridAxis";
    CSX.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    strPar = "DEFAULT_STEP";
    CSX.AddParameter(strPar, "0", strPar, "");

    strPar = "DEFAULT_STEP_CIR";
    CSX.AddParameter(strPar, "90", strPar, "");

    CSX.AddParameter("LETTER_NUMBERING", XLettersOrNum.ToString(), "LETTER_NUMBERING", "");

    strPar = "OFFSET_BOTTOM";
    CSX.AddParameter(strPar, "0", strPar, "");

    strPar = "OFFSET_TOP";
    CSX.AddParameter(strPar, "0", strPar, "");

    CSX.AddParameter("TYPE_AXIS", AxisType.ToString(), "TYPE_AXIS", "");
    CSX.AddParameter("TYPE_NUMBERING", XLettersOrNum.ToString(), "TYPE_NUMBERING", "");

    CSElement CSPoints = CSX.AddChild("AxisPoints");
    CSPoints.Id = 3;
    CSPoints.AddParameter("SYS_CATEGORY_GROUP", "CoordinateGridAxisPoints", "Группа данных", "");

    List<Grid> GridAxes;
    int XPointsCount;
    // XPointsCount is read only in the rectangular branch below, where it limits X points to the
    // lines before the first lettered one.
    if (LineGridAxes != null)
    {
        GridAxes = LineGridAxes;
        XPointsCount = TakenGridCount;
    }
    else
    {
        GridAxes = RadGridAxes;
        XPointsCount = RadGridAxes.Count;
    }

    int j0 = 3;
    // For a rectangular grid the first line gets POSITION 0 and id 4, and the following X lines
    // are measured from it.
    if (LineGridAxes != null)
    {
        CSElement CSFirstPoint = CSPoints.AddChild(FirstGrid.Name);
        CSFirstPoint.Id = 4;
        strPar = "COLOR";
        CSFirstPoint.AddParameter(strPar, "0", strPar, "");

        strAxis = "CoordinateGridAxisPoint";
        CSFirstPoint.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);
        strPar = "IS_ACTIVE";
        CSFirstPoint.AddParameter(strPar, "1", strPar, "");

        //Перебор осевых точек X
        strPar = "POSITION";
        CSFirstPoint.AddParameter(strPar, "0", strPar, "");
        j0 = 4;

        for (int i = 1; i < XPointsCount; i++)
        {
            if (GridAxes[i].IsCurved == false)
            {
                //расстояние от начала первой оси до текущей оси
                XYZ ToFirst = GridAxes[0].Curve.GetEndPoint(0) - GridAxes[i].Curve.GetEndPoint(0);
                XYZ AxisDir = GridAxes[i].Curve.GetEndPoint(1) - GridAxes[i].Curve.GetEndPoint(0);
                XYZ CrossVect = ToFirst.CrossProduct(AxisDir);
                double DistanceMM = CrossVect.GetLength() * 304.8;
                // The distance is never negative, so adding 0.5 before truncating rounds to the
                // nearest millimetre.
                int Position = (int)(DistanceMM / AxisDir.GetLength() + 0.5);

                CSElement CSXPoint = CSPoints.AddChild(GridAxes[i].Name);
                strPar = "COLOR";
                CSXPoint.AddParameter(strPar, "0", strPar, "");

                //Параметры div (деления на оси координатной сетки)
                j0 = j0 + 1;
                CSXPoint.Id = j0;

                strAxis = "CoordinateGridAxisPoint";
                CSXPoint.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

                strPar = "IS_ACTIVE";
                CSXPoint.AddParameter(strPar, "1", strPar, "");

                //Перебор осевых точек
                strPar = "POSITION";
                CSXPoint.AddParameter(strPar, Position.ToString(), strPar, "");
            }
        }
    }

    // The concentric node is always created under X but is filled only for radial systems.
    CSElement CSConcentric = CSX.AddChild("AxisPointsConcentric");
    j0 = j0 + 1;
    CSConcentric.Id = j0;
    strAxis = "CoordinateGridAxisPoints";
    CSConcentric.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    if (ArcGridAxes != null)
    {
        for (int i = 0; i < ArcGridAxes.Count; i++)
        {
            // Ring positions are added under the X AxisPointsConcentric node, and their POSITION is
            // the radius in millimetres.
            CSElement CSCirclePoints = CSConcentric.AddChild(ArcGridAxes[i].Name);

            strPar = "COLOR";
            CSCirclePoints.AddParameter(strPar, "0", strPar, "");
            //Параметры div (деления на оси координатной сетки)
            j0 = j0 + 1;
            CSCirclePoints.Id = j0;

            strAxis = "CoordinateGridAxisPoint";
            CSCirclePoints.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

            strPar = "IS_ACTIVE";
            CSCirclePoints.AddParameter(strPar, "1", strPar, "");

            //Перебор осевых точек
            double Radius = (ArcGridAxes[i].Curve as Arc).Radius * 304.8;
            strPar = "POSITION";
            CSCirclePoints.AddParameter(strPar, Radius.ToString(), strPar, "");
        }
    }

    //Работаем с осью Y.--------------------------------------------------------------
    int LettersOrNum = 0;
    // A radial system sets the Y axis type to 2 and takes its numbering from the first radial
    // line's name. A rectangular system keeps AxisType 0 and LettersOrNum 0.
    if (RadGridAxes != null)
    {
        AxisType = 2;
        if (RadGridAxes[0].Name[0] > 57)
            LettersOrNum = 1;
    }

    CSElement CSY = CSGrid.AddChild("AXIS_Y");
    j0 = j0 + 1;
    CSY.Id = j0;

    strAxis = "CoordinateGridAxis";
    CSY.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    strPar = "DEFAULT_STEP";
    CSY.AddParameter(strPar, "0", strPar, "");

    strPar = "DEFAULT_STEP_CIR";
    CSY.AddParameter(strPar, "90", strPar, "");

    CSY.AddParameter("LETTER_NUMBERING", LettersOrNum.ToString(), "LETTER_NUMBERING", "");

    strPar = "OFFSET_BOTTOM";
    CSY.AddParameter(strPar, "0", strPar, "");

    strPar = "OFFSET_TOP";
    CSY.AddParameter(strPar, "0", strPar, "");

    CSY.AddParameter("TYPE_AXIS", AxisType.ToString(), "TYPE_AXIS", "");
    CSY.AddParameter("TYPE_NUMBERING", LettersOrNum.ToString(), "TYPE_NUMBERING", "");

    // Y carries both node kinds: AxisPoints receives rectangular distances and
    // AxisPointsConcentric receives radial angles.
    CSElement CSPointsR = CSY.AddChild("AxisPoints");
    j0 = j0 + 1;
    CSPointsR.Id = j0;
    strAxis = "CoordinateGridAxisPoints";
    CSPointsR.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    CSElement CSPointsP = CSY.AddChild("AxisPointsConcentric");
    j0 = j0 + 1;
    CSPointsP.Id = j0;
    strAxis = "CoordinateGridAxisPoints";
    CSPointsP.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    // The first lettered line is the Y reference at POSITION 0; the later Y lines are measured
    // from it.
    if (TakenGrid != null)
    {
        CSElement CSYFirstPoint = CSPointsR.AddChild(TakenGrid.Name);
        j0 = j0 + 1;
        CSYFirstPoint.Id = j0;
        strPar = "COLOR";
        CSYFirstPoint.AddParameter(strPar, "0", strPar, "");

        strAxis = "CoordinateGridAxisPoint";
        CSYFirstPoint.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

        strPar = "IS_ACTIVE";
        CSYFirstPoint.AddParameter(strPar, "1", strPar, "");

        //Перебор осевых точек
        strPar = "POSITION";
        CSYFirstPoint.AddParameter(strPar, "0", strPar, "");
    }

    // A rectangular grid starts after TakenGrid. Example: five lines with TakenGridCount 3 cover
    // index 4 only. With no lettered line, j equals Count, the loop is empty, and TakenGrid is
    // never read while null. A radial grid starts at 0, so every radial line gets an angle.
    int j;
    if (RadGridAxes == null)
        j = TakenGridCount;
    else
        j = -1;

    for (int i = j + 1; i < GridAxes.Count; i++)
    {
        if (GridAxes[i].IsCurved == false)
        {
            int Position;
            if (LineGridAxes != null)
            {
                // Same perpendicular-distance formula as the X points, measured from TakenGrid's
                // start point.
                XYZ ToTaken = TakenGrid.Curve.GetEndPoint(0) - GridAxes[i].Curve.GetEndPoint(0);
                XYZ AxisDir = GridAxes[i].Curve.GetEndPoint(1) - GridAxes[i].Curve.GetEndPoint(0);
                XYZ CrossVect = ToTaken.CrossProduct(AxisDir);
                double DistanceMM = CrossVect.GetLength() * 304.8;
                Position = (int)(DistanceMM / AxisDir.GetLength() + 0.5);
            }
            else
            {
                //Для определения угла
                Line LineRad = GridAxes[i].Curve as Line;
                XYZ dr = LineRad.Direction;
                // The direction's own angle in whole degrees, 0 to 359, e.g. direction (0,1,0) gives
                // 90 and 30° below X gives 330.
                Position = ((int)Math.Round(Math.Atan2(dr.Y, dr.X) * 180 / Math.PI) + 360) % 360;
            }

            if (LineGridAxes != null)
            {
                CSElement CSYPoint = CSPointsR.AddChild(GridAxes[i].Name);

                strPar = "COLOR";
                CSYPoint.AddParameter(strPar, "0", strPar, "");

                //Параметры div (деления на оси координатной сетки)
                j0 = j0 + 1;
                CSYPoint.Id = j0;

                strAxis = "CoordinateGridAxisPoint";
                CSYPoint.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

                strPar = "IS_ACTIVE";
                CSYPoint.AddParameter(strPar, "1", strPar, "");

                //Перебор осевых точек
                strPar = "POSITION";
                CSYPoint.AddParameter(strPar, Position.ToString(), strPar, "");
            }

            if (RadGridAxes != null)
            {
                CSElement CSAnglePoint = CSPointsP.AddChild(GridAxes[i].Name);

                strPar = "COLOR";
                CSAnglePoint.AddParameter(strPar, "0", strPar, "");

                //Параметры div (деления на оси координатной сетки)
                j0 = j0 + 1;
                CSAnglePoint.Id = j0;

                strAxis = "CoordinateGridAxisPoint";
                CSAnglePoint.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

                strPar = "IS_ACTIVE";
                CSAnglePoint.AddParameter(strPar, "1", strPar, "");

                //Перебор осевых точек
                strPar = "POSITION";
                CSAnglePoint.AddParameter(strPar, Position.ToString(), strPar, "");
            }
        }
    }

    //работаем с осью Z - только параметры.
    CSElement CSZ = CSGrid.AddChild("AXIS_Z");
    j0 = j0 + 1;
    CSZ.Id = j0;
    strAxis = "CoordinateGridAxis";
    CSZ.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    strPar = "DEFAULT_STEP";
    CSZ.AddParameter(strPar, "0", strPar, "");

    strPar = "DEFAULT_STEP_CIR";
    CSZ.AddParameter(strPar, "90", strPar, "");

    strPar = "LETTER_NUMBERING";
    CSZ.AddParameter(strPar, "0", strPar, "");

    strPar = "OFFSET_BOTTOM";
    CSZ.AddParameter(strPar, "0", strPar, "");

    strPar = "OFFSET_TOP";
    CSZ.AddParameter(strPar, "0", strPar, "");

    strPar = "TYPE_AXIS";
    CSZ.AddParameter(strPar, "0", strPar, "");

    strPar = "TYPE_NUMBERING";
    CSZ.AddParameter(strPar, "0", strPar, "");

    CSElement CSPointsZ = CSZ.AddChild("AxisPoints");
    j0 = j0 + 1;
    CSPointsZ.Id = j0;
    strAxis = "CoordinateGridAxisPoints";
    CSPointsZ.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    CSElement CSPointsZ2 = CSPointsZ.AddChild("1");
    j0 = j0 + 1;
    CSPointsZ2.Id = j0;

    strPar = "COLOR";
    CSPointsZ2.AddParameter(strPar, "0", strPar, "");

    strAxis = "CoordinateGridAxisPoint";
    CSPointsZ2.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    strPar = "IS_ACTIVE";
    CSPointsZ2.AddParameter(strPar, "1", strPar, "");

    strPar = "POSITION";
    CSPointsZ2.AddParameter(strPar, "0", strPar, "");

    CSElement CSPointsP2 = CSZ.AddChild("AxisPointsConcentric");
    j0 = j0 + 1;
    CSPointsP2.Id = j0;
    strAxis = "CoordinateGridAxisPoints";
    CSPointsP2.AddParameter("SYS_CATEGORY_GROUP", strAxis, "Группа данных", strAxis);

    // Grid graphics use one opaque black material and consist only of curves.
    CSMesh pMesh = new CSMesh();
    CSMaterial pMaterial = new CSMaterial(0, 0, 0, 255);
    pMesh.SetCurrentMaterial(pMaterial);

    if (ArcGridAxes != null)
    {
        for (int i = 0; i < ArcGridAxes.Count; i++)
        {
            Arc GridArc = ArcGridAxes[i].Curve as Arc;

            //Работаем с наглядностью координатной сетки.
            CSCircleArc pArc = new CSCircleArc();
            XYZ ArcEnd = GridArc.GetEndPoint(1);
            ModelStudio.Graphics3D.CSVector3 EndVect = new ModelStudio.Graphics3D.CSVector3(
                (float)(ArcEnd.X * 304.8 - GridArc.Center.X * 304.8),
                (float)(ArcEnd.Y * 304.8 - GridArc.Center.Y * 304.8),
                (float)(ArcEnd.Z * 304.8 - GridArc.Center.Z * 304.8));
            XYZ ArcStart = GridArc.GetEndPoint(0);
            ModelStudio.Graphics3D.CSVector3 StartVect = new ModelStudio.Graphics3D.CSVector3(
                (float)(ArcStart.X * 304.8 - GridArc.Center.X * 304.8),
                (float)(ArcStart.Y * 304.8 - GridArc.Center.Y * 304.8),
                (float)(ArcStart.Z * 304.8 - GridArc.Center.Z * 304.8));

            // Arc length over radius gives the swept angle in radians.
            double ArcAngle = GridArc.Length / GridArc.Radius;
            ModelStudio.Graphics3D.CSVector3 RotatedVect = new ModelStudio.Graphics3D.CSVector3(
                (float)(Math.Cos(ArcAngle) * StartVect.x - Math.Sin(ArcAngle) * StartVect.y),
                (float)(Math.Sin(ArcAngle) * StartVect.x + Math.Cos(ArcAngle) * StartVect.y),
                0f);

            ModelStudio.Graphics3D.CSVector3 MarkPoint = new ModelStudio.Graphics3D.CSVector3();
            pArc.ptCenter = new ModelStudio.Graphics3D.CSVector3(
                (float)(GridArc.Center.X * 304.8),
                (float)(GridArc.Center.Y * 304.8),
                (float)(GridArc.Center.Z * 304.8));

            // If the start vector, turned counter-clockwise by ArcAngle in the XY plane, lands
            // within 0.001 of the end vector, the end point becomes the U axis and the label
            // point. Otherwise the start point does.
            if (RotatedVect.AngleTo(EndVect) < 0.001)
            {
                MarkPoint.x = (float)(ArcEnd.X * 304.8);
                MarkPoint.y = (float)(ArcEnd.Y * 304.8);
                MarkPoint.z = (float)(ArcEnd.Z * 304.8);
                pArc.vtUAxis = EndVect;
            }
            else
            {
                MarkPoint.x = (float)(ArcStart.X * 304.8);
                MarkPoint.y = (float)(ArcStart.Y * 304.8);
                MarkPoint.z = (float)(ArcStart.Z * 304.8);
                pArc.vtUAxis = StartVect;
            }

            // V is U turned 90° clockwise in XY, since (x, y) becomes (y, -x).
            pArc.vtVAxis.x = pArc.vtUAxis.y;
            pArc.vtVAxis.y = pArc.vtUAxis.x * -1;
            pArc.fArcAngle = (float)ArcAngle;
            pMesh.AddCurve(pArc, false);

            // The label circle's centre sits 800 mm from the chosen endpoint along -V, and with
            // radius 800 the circle passes through that endpoint.
            ModelStudio.Graphics3D.CSVector3 MarkDir = new ModelStudio.Graphics3D.CSVector3(pArc.vtVAxis.x * -1, pArc.vtVAxis.y * -1, pArc.vtVAxis.z);
            MarkDir.Normalize();
            MarkPoint.x = (float)(MarkDir.x * 800d + MarkPoint.x);
            MarkPoint.y = (float)(MarkDir.y * 800d + MarkPoint.y);
            MarkPoint.z = (float)(MarkDir.z * 800d + MarkPoint.z);

            CSCircle circle = new CSCircle();
            circle.fRadius = 800;
            circle.ptCenter = MarkPoint;
            circle.vtNormal = new ModelStudio.Graphics3D.CSVector3(0.0f, 0.0f, 1.0f);
            pMesh.AddCurve(circle, false);
        }
    }

    // Every axis here is straight, so the Line cast holds. Each gets a polyline from start to end
    // and an 800 mm circle centred 800 mm before its start along the unit direction.
    for (int i = 0; i < GridAxes.Count; i++)
    {
        Grid Base = GridAxes[i];
        XYZ FirstPointOf = Base.Curve.GetEndPoint(0);
        XYZ SecondPointOf = Base.Curve.GetEndPoint(1);
        ModelStudio.Graphics3D.CSVector3 EndPt =
            new ModelStudio.Graphics3D.CSVector3((float)(SecondPointOf.X * 304.8), (float)(SecondPointOf.Y * 304.8),
                (float)(SecondPointOf.Z * 304.8));
        ModelStudio.Graphics3D.CSVector3 StartPt =
            new ModelStudio.Graphics3D.CSVector3((float)(FirstPointOf.X * 304.8), (float)(FirstPointOf.Y * 304.8),
                (float)(FirstPointOf.Z * 304.8));

        CSPolyline pl1 = new CSPolyline(StartPt, EndPt);
        pMesh.AddCurve(pl1, false);

        ModelStudio.Graphics3D.CSVector3 MarkCenter = new ModelStudio.Graphics3D.CSVector3(
            (float)(FirstPointOf.X*304.8 - ((Line)Base.Curve).Direction.X*800),
            (float)(FirstPointOf.Y*304.8 - ((Line)Base.Curve).Direction.Y*800),
            (float)(FirstPointOf.Z*304.8 - ((Line)Base.Curve).Direction.Z*800));

        CSCircle circle2 = new CSCircle();
        circle2.fRadius = 800;
        circle2.ptCenter = MarkCenter;
        circle2.vtNormal = new ModelStudio.Graphics3D.CSVector3(0.0f, 0.0f, 1.0f);

        pMesh.AddCurve(circle2, false);
    }

    // The tree is published under "structure_data" with status 1, and the mesh is attached to the
    // returned id at the origin.
    int GridId = m_publisher.PublishElement(CSGrid, "structure_data", 1);
    List<CSMesh> CSMeshes = new List<CSMesh>(1);
    List<CSVectorD3> CSBasePoints = new List<CSVectorD3>(1);
    CSVectorD3 ptBase = new CSVectorD3(0, 0, 0);
    CSBasePoints.Add(ptBase);
    CSMeshes.Add(pMesh);
    m_publisher.PublishGraphics(CSMeshes, CSBasePoints, GridId, 0, null, null);
    return GridId;
  }
}
