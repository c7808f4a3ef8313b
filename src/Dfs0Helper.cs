/*
 * Reads time-series files for the load engine. Two obsolete helpers open a file through TSObject
 * and return its time axis or one item. An extension finds an item's 1-based index by name.
 * TimeInformation reads a file's first and last time step through the dfs API and closes the file
 * whether or not the read succeeds.
 */
using System;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.TimeSeries;

namespace LANNOLOR.MHydro.Load.Engine
{
  public static class Dfs0Helper
  {
    [Obsolete("TSObject has very bad performance.  Use instead dfs directly.")]
    public static TSTime TSTime(string fileName)
    {
      // Creates a new TSObject on every call, so each call opens the file again.
      TSObject tsObject = new TSObject();
      tsObject.Connection.FilePath = fileName;
      tsObject.Connection.Open();
      TSTime tsTime = tsObject.Time;
      return tsTime;
    }

    [Obsolete("TSObject has very bad performance.  Use instead dfs directly.")]
    public static TSItem TSItem(string fileName, int itemIndex)
    {
      TSObject tsObject = new TSObject();
      tsObject.Connection.FilePath = fileName;
      tsObject.Connection.Open();
      TSItem data = tsObject.Item(itemIndex);
      return data;
    }

    [Obsolete("TSObject has very bad performance.  Use instead dfs directly.")]
    public static int FindItem(this TSObject tsObject, string itemName)
    {
      // Items are numbered from 1 to Count. The first name that matches, ignoring case under the
      // current culture, wins, and -1 means none matched.
      for (int i = 1; i <= tsObject.Count; i++)
      {
        if (string.Compare(tsObject.Item(i).Name, itemName, StringComparison.CurrentCultureIgnoreCase) == 0)
          return i;
      }
      return -1;
    }

    public static void TimeInformation(string filename, out DateTime start, out DateTime end)
    {
      // Both values start at the current time and stay there when the name is blank or the file
      // does not exist.
      start = DateTime.Now;
      end = DateTime.Now;

      if (string.IsNullOrWhiteSpace(filename)) return;
      if (!System.IO.File.Exists(filename)) return;

      IDfsFile iDfsFile = null;
      try
      {
        if (String.IsNullOrEmpty(filename))
          return;

        iDfsFile = DfsFileFactory.DfsGenericOpen(filename);
        var timeAxis = iDfsFile.FileInfo.TimeAxis;
        start = timeAxis.GetDateTimes()[0];
        end = timeAxis.GetDateTimes()[timeAxis.NumberOfTimeSteps - 1];


      }
      catch
      {
      }
      finally
      {
        if (iDfsFile != null)
          iDfsFile.Close();
      }
    }

  }
}
