/*
 * Publishes the active Revit document through the converter, using connection settings read from a
 * key=value file beside the command's assembly. The converter gets the document first, then the
 * settings, then starts a publication for the configured object number. If starting fails, the
 * command disconnects and returns Failed with a message. Otherwise it publishes grids, then
 * elements, commits, disconnects and returns Succeeded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

//  ---------------------- Команда Revit  -----------------------

[Transaction(TransactionMode.Manual)]
public class RvtConverterCommand : IExternalCommand
{
  //МЕТОД Execute
  //---------------------
  public Result Execute(ExternalCommandData CommandData, ref string Message, ElementSet Elements)
  {
    // Настройки лежат рядом с DLL: по одной строке "ключ=значение".
    string SettingsPath = Path.Combine(Path.GetDirectoryName(typeof(RvtConverterCommand).Assembly.Location),
                                       "RvtConverter.settings");
    // Rows without '=' are skipped, and each row is split at its first '=' only, so a password may
    // itself contain '='. A duplicate key makes ToDictionary throw, and a missing key throws at
    // its lookup below.
    Dictionary<string, string> Settings = File.ReadAllLines(SettingsPath).Where(Row => Row.Contains('='))
      .Select(Row => Row.Split('=', 2)).ToDictionary(Pair => Pair[0].Trim(), Pair => Pair[1].Trim());

    RvtConverter Converter = new RvtConverter();
    Converter.m_doc = CommandData.Application.ActiveUIDocument.Document;
    Converter.InitConverter(Settings["Server"], Settings["Database"], Settings["User"], Settings["Password"],
                            Settings["Provider"], int.Parse(Settings["Port"]), Settings["CoordGridName"]);
    // ObjectNumber must parse as a long and Port as an int; bad text throws rather than returning
    // Failed.
    if (!Converter.BeginPublication(long.Parse(Settings["ObjectNumber"])))
    {
      Message = "Не удалось начать публикацию: проверьте настройки подключения в " + SettingsPath;
      // Disconnect is also called on this path, so a failed start leaves no connection open.
      Converter.Disconnect();
      return Result.Failed;
    }

    Converter.PublishRevitGrids();
    Converter.PublishRevitElements();
    Converter.CommitPublication();
    Converter.Disconnect();
    return Result.Succeeded;
  }
  // КОНЕЦ МЕТОДА
}
