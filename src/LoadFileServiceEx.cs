/*
 * Writes a load calculation's results through extension methods on LoadEngine, meant to run in
 * order. CreateWorkingDirectory picks the output folder, CreateResultFile builds empty
 * per-catchment dfs0 files and the statistics shapefile, and SaveResultFile fills them from the
 * engine's buffers. The static working directory, statistics file name and per-catchment file
 * names are shared between these calls and with every engine. Which outputs are made depends on
 * LoadOutput.Basin and LoadOutput.MapsAndStatistics of LoadHelper.LoadData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.TimeSeries;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Load.Engine
{
  public static class LoadFileServiceEx
  {
    /// <summary>
    /// Maps a catchment Guid to its dfs0 path. CreateResultFile fills it only when basin output is
    /// on, and SaveResultFile reads it for each buffered catchment.
    /// </summary>
    private static Dictionary<Guid, string> _resultFileNames = new Dictionary<Guid, string>();
    public static string WorkingDirectory { get; private set; }
    public static string StatisticsResultFileName { get; private set; }

    public static void CreateWorkingDirectory(this LoadEngine loadEngine)
    {
      try
      {
        // The folder sits beside the MHydro data file. Any failure here, such as a missing file
        // name, falls back to the same folder name under the temp path.
        WorkingDirectory = Path.Combine(new FileInfo(LoadHelper.MhydroData.FileName).DirectoryName, "LoadCalculatorResults");
        if (!Directory.Exists(WorkingDirectory))
          Directory.CreateDirectory(WorkingDirectory);
      }
      catch
      {
        WorkingDirectory = Path.Combine(Path.GetTempPath(), "LoadCalculatorResults");
        if (!Directory.Exists(WorkingDirectory))
          Directory.CreateDirectory(WorkingDirectory);
      }

      string message = string.Format("working directory is {0}", WorkingDirectory);
      loadEngine.SendMessage(message, EventArgs.Empty);
    }

    public static void CreateResultFile(this LoadEngine loadEngine)
    {
      var catchmentFeatures = new Collection<Feature>();
      foreach (var catchment in LoadHelper.CatchmentDictionary.Values)
      {
        // The output series follow the catchment's own runoff series, which CheckSourceTimeSeries
        // compares against the runoff of the load catchment.
        var tsRunoff = new TSObject();
        tsRunoff.Connection.FilePath = catchment.RunoffTs.FilePath;
        tsRunoff.Connection.Open();

        var resultFile = new TSObject();
        resultFile.Time = tsRunoff.Time;
        // Every catchment in CatchmentDictionary must have an entry in LoadResultBufferBasinTS, or
        // the indexer throws KeyNotFoundException.
        foreach (var loadResult in loadEngine.LoadResultBufferBasinTS[catchment.ObjectID])
        {
          // Each buffered series gets the runoff time axis and a zero-filled item named by its
          // key, and the result file gets a matching item. With 365 runoff steps, every item holds
          // 365 zeros until SaveResultFile copies in the data.
          loadResult.Value.Time = tsRunoff.Time;
          loadResult.Value.AddItem(loadResult.Key, new float[tsRunoff.Time.NrTimeSteps]);
          resultFile.AddItem(loadResult.Key, new float[tsRunoff.Time.NrTimeSteps]);
        }

        if (LoadHelper.LoadData.LoadOutput.Basin)
        {
          _resultFileNames[catchment.ObjectID] = Path.Combine(WorkingDirectory, catchment.ShortName + ".dfs0");
          resultFile.Connection.FilePath = _resultFileNames[catchment.ObjectID];
          resultFile.Connection.Save();
        }

        // Name and Shortname on each feature fill the two character columns below, and
        // SaveResultFile later finds features again by Shortname.
        var feature = catchment.Shape.GetFeature();
        feature.ColumnValues["Name"] = catchment.Name;
        feature.ColumnValues["Shortname"] = catchment.ShortName;
        catchmentFeatures.Add(feature);
      }

      if (LoadHelper.LoadData.LoadOutput.MapsAndStatistics)
      {
        var isShapefile = loadEngine.StatisticsResultFileType == StatisticsResultFileType.Shapefile;
        StatisticsResultFileName = Path.Combine(WorkingDirectory, isShapefile ? "Statistics.shp" : "Statistics.txt");
        // For text output nothing is created here; only the name is set, and SaveResultFile writes
        // the file.
        if (isShapefile)
        {
          var dbfColumnList = new List<DbfColumn>();
          dbfColumnList.Add(new DbfColumn("Name", DbfColumnType.Character, 50, 0));
          dbfColumnList.Add(new DbfColumn("Shortname", DbfColumnType.Character, 50, 0));
          // One column per statistic key, cut to the 10 characters that SaveResultFile writes.
          var columnNames = loadEngine.LoadResultBufferStatistic.Values.SelectMany(statistic => statistic.Keys)
            .Select(key => key.Substring(0, Math.Min(key.Length, 10))).Distinct();
          // Distinct runs after the cut, so keys sharing their first 10 characters, such as
          // NitrogenTotal and NitrogenTotalDissolved, share the single column NitrogenTo.
          foreach (var columnName in columnNames)
            dbfColumnList.Add(new DbfColumn(columnName, DbfColumnType.Numeric, 20, 10));
          SaveShapeFile(StatisticsResultFileName, catchmentFeatures, dbfColumnList, ShapeFileType.Polygon);
        }
      }
    }

    public static void SaveResultFile(this LoadEngine loadEngine)
    {
      if (LoadHelper.LoadData.LoadOutput.MapsAndStatistics)
      {
        if (loadEngine.StatisticsResultFileType == StatisticsResultFileType.Text)
        {
          // The header comes from the first catchment's keys only, so a row's values line up with
          // it only when every catchment has the same keys in the same order. Every field ends
          // with a semicolon, and values use the current culture's default number format.
          using var writer = new StreamWriter(StatisticsResultFileName, false);
          int numberOfCatchments = 0;

          foreach (var statisticsOfCatchment in loadEngine.LoadResultBufferStatistic)
          {
            if (numberOfCatchments == 0)
            {
              string headers = "Catchment Name;Catchment ShortName;";
              foreach (var key in statisticsOfCatchment.Value.Keys)
              {
                headers += key + ";";
              }
              writer.WriteLine(headers);
            }

            string resultLine = LoadHelper.CatchmentDictionary[statisticsOfCatchment.Key].Name + ";" + LoadHelper.CatchmentDictionary[statisticsOfCatchment.Key].ShortName + ";";
            foreach (var key in statisticsOfCatchment.Value.Keys)
            {
              resultLine += statisticsOfCatchment.Value[key] + ";";
            }
            writer.WriteLine(resultLine);
            numberOfCatchments++;
          }
          writer.Flush();
          writer.Close();
        }
        if (loadEngine.StatisticsResultFileType == StatisticsResultFileType.Shapefile)
        {
          var shapeFile = new ShapeFileFeatureSource(StatisticsResultFileName, ShapeFileReadWriteMode.ReadWrite);
          shapeFile.Open();
          try
          {
            shapeFile.BeginTransaction();

            foreach (var statisticsOfCatchment in loadEngine.LoadResultBufferStatistic)
            {
              Collection<Feature> features = shapeFile.GetFeaturesByColumnValue("Shortname", LoadHelper.CatchmentDictionary[statisticsOfCatchment.Key].ShortName);
              // A catchment is updated only when exactly one feature has its Shortname; no match
              // or several matches are skipped without notice.
              if (features.Count == 1)
              {
                foreach (var key in statisticsOfCatchment.Value.Keys)
                {
                  // Column names are cut to 10 characters as in CreateResultFile, and values are
                  // written as their ToString text.
                  shapeFile.UpdateDbfData(features[0].Id, key.Substring(0, Math.Min(key.Length, 10)), statisticsOfCatchment.Value[key].ToString());
                }
              }
            }
            shapeFile.CommitTransaction();
          }
          finally
          {
            shapeFile.Close();
          }
        }
        loadEngine.SendMessage(string.Format("file written {0}", LoadFileServiceEx.StatisticsResultFileName), EventArgs.Empty);
      }

      if (LoadHelper.LoadData.LoadOutput.Basin)
      {
        foreach (var catchment in loadEngine.LoadResultBufferBasinTS)
        {
          // Only catchments whose dfs0 file exists are written. The lookup in _resultFileNames
          // throws for a catchment that CreateResultFile did not register.
          if (File.Exists(_resultFileNames[catchment.Key]))
          {
            TSObject tsObject = new TSObject();
            tsObject.Connection.FilePath = _resultFileNames[catchment.Key];
            tsObject.Connection.Open();

            Dictionary<string, TSObject> itemResult = catchment.Value;
            foreach (var keyname in itemResult.Keys)
            {
              int i = tsObject.FindItem(keyname);
              // FindItem returns -1 when no item has the name, so i > 0 means a match. Only the
              // first item of each buffered TSObject is copied.
              if (i > 0 && itemResult[keyname].Count > 0)
                tsObject.Item(i).SetData(itemResult[keyname].Item(1).GetData());
            }

            tsObject.Connection.Save();
            loadEngine.SendMessage(string.Format("file written {0}", _resultFileNames[catchment.Key]), EventArgs.Empty);
          }
        }
      }
    }

    public static void SaveShapeFile(string fileName, Collection<Feature> featureCollection, List<DbfColumn> dbfColumnList, ShapeFileType shapeFileType)
    {
      try
      {
        // Overwrites any existing shapefile; an error during create or write is thrown on with
        // the file's name.
        ShapeFileFeatureSource.CreateShapeFile(shapeFileType, fileName, dbfColumnList.ToArray(), System.Text.Encoding.Default, OverwriteMode.Overwrite);
        ShapeFileFeatureSource shapeFileFeatureSource = new ShapeFileFeatureSource(fileName, ShapeFileReadWriteMode.ReadWrite);
        shapeFileFeatureSource.Open();
        shapeFileFeatureSource.BeginTransaction();
        foreach (Feature feature in featureCollection)
        {
          shapeFileFeatureSource.AddFeature(feature);
        }
        shapeFileFeatureSource.CommitTransaction();
        shapeFileFeatureSource.Close();
      }
      catch (Exception exception)
      {
        throw new IOException(string.Format("shapefile not saved: {0}", fileName), exception);
      }
    }

    /// <summary>
    /// Chooses between the semicolon-separated Statistics.txt and the Statistics.shp polygon
    /// shapefile.
    /// </summary>
    public enum StatisticsResultFileType { Text, Shapefile }
  }
}
