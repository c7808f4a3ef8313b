/*
 * Holds the state of one load calculation: result buffers keyed by catchment Guid, which the
 * LoadFileServiceEx extension methods create, fill and write out, plus settings taken from
 * LoadData. EnableDistanceDecay follows LoadData's decay flag whenever a non-null LoadData is
 * given, through either the constructor or the setter. A null LoadData leaves the flag unchanged.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.TimeSeries;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Load.Engine
{
  public class LoadEngine
  {
    private string _loadResultFolder;
    private LoadFileServiceEx.StatisticsResultFileType _statisticsResultFileType = LoadFileServiceEx.StatisticsResultFileType.Shapefile;
    private LoadData _loadData;

    public Dictionary<Guid, Dictionary<string, double>> LoadResultBufferStatistic { get; set; }

    public Dictionary<Guid, Dictionary<string, TSObject>> LoadResultBufferBasinTS { get; set; }

    public Dictionary<Guid, Catchment> BufferCatchment { get; set; }
    public Dictionary<Guid, Dictionary<PointShape, double>> LoadSourceDistances { get; set; }

    public Dictionary<Guid, double> BufferBasinQmean { get; set; }

    public LoadEngineEx.AlphaMode AlphaMode { get; set; }

    /// <summary>
    /// Only the statistic, time-series and Qmean buffers are created here. BufferCatchment and
    /// LoadSourceDistances stay null until a caller sets them.
    /// </summary>
    public LoadEngine()
    {
      _loadResultFolder = string.Empty;
      LoadResultBufferStatistic = new Dictionary<Guid, Dictionary<string, double>>();
      LoadResultBufferBasinTS = new Dictionary<Guid, Dictionary<string, TSObject>>();
      BufferBasinQmean = new Dictionary<Guid, double>();
    }

    public LoadEngine(LoadData loadData)
      : this()
    {
      _loadData = loadData;
      if (_loadData != null)
        EnableDistanceDecay = _loadData.LoadDecay.ApplayDistanceDecay;
    }

    public LoadData LoadData
    {
      get
      {
        return _loadData;
      }
      set
      {
        _loadData = value;
        if (_loadData != null)
          EnableDistanceDecay = _loadData.LoadDecay.ApplayDistanceDecay;
      }
    }

    public bool EnableDistanceDecay { get; set; }
    public LoadFileServiceEx.StatisticsResultFileType StatisticsResultFileType
    {
      get
      {
        return _statisticsResultFileType;
      }
    }

    /// <summary>
    /// Reads the static directory that CreateWorkingDirectory sets, so it is shared by every engine
    /// and is null before that call.
    /// </summary>
    public string WorkingDirectory
    {
      get
      {
        return LoadFileServiceEx.WorkingDirectory;
      }
    }


    public class Catchment
    {
      public double TSAverage { get; set; }

      public TSObject TS { get; set; }
    }
  }
}
