// Small working replacement for the publishing library's element (CADLibKernel), which can't be
// had: a named element with its parameters and its tree of children, as MSDbPublisher writes it.
using System.Collections.Generic;

namespace CADLibKernel
{
  public class CSParameter
  {
    public string Name, Value, Caption, Category;
  }

  public class CSElement
  {
    public string Name { get; set; }
    public int Id { get; set; }
    public List<CSParameter> Parameters { get; } = new List<CSParameter>();
    public List<CSElement> Children { get; } = new List<CSElement>();

    public void AddParameter(string name, string value, string caption, string category)
    {
      Parameters.Add(new CSParameter { Name = name, Value = value, Caption = caption, Category = category });
    }

    public CSElement AddChild(string name)
    {
      CSElement Child = new CSElement { Name = name };
      Children.Add(Child);
      return Child;
    }
  }
}
