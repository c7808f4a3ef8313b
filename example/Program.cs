/*
 * Builds the load setup from a model folder into the static LoadHelper and then drives one
 * LoadEngine through its steps, so the order of calls matters. FillLoadHelper has to finish before
 * the engine is constructed, because the engine receives LoadHelper.LoadData. CalculateQmean, Run
 * and Finish are reached only when Initialize returns true. The results are then looked up in the
 * engine's buffers by each catchment's ObjectID, the same Guid that keys
 * LoadHelper.CatchmentDictionary, while the engine's static events print progress and state to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.MHydro.Data;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.MHydro.Load.Engine;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Load.Example
{
    /// <summary>
    /// Does the modelling program's part: fills LoadHelper from a folder, runs the engine's steps
    /// and prints the statistics and Qmean of each catchment.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument, the current directory is used as the model folder.
            FillLoadHelper(args.Length > 0 ? args[0] : ".");

            // The events are static, so these handlers stay attached for the life of the process;
            // each handler writes its sender as the text.
            LoadEngineEx.MessageSent += (sender, e) => Console.WriteLine(sender);
            LoadEngineEx.StateChanged += (sender, e) => Console.WriteLine(string.Format("state {0}", sender));

            var loadEngine = new LoadEngine(LoadHelper.LoadData);
            // A failed initialization ends the program with exit code 1 before any calculation is
            // done.
            if (!loadEngine.Initialize())
                return 1;
            loadEngine.CalculateQmean();
            loadEngine.Run();
            loadEngine.Finish();

            foreach (var catchment in LoadHelper.CatchmentDictionary.Values)
            {
                Console.WriteLine(catchment.ShortName);
                foreach (var statistic in loadEngine.LoadResultBufferStatistic[catchment.ObjectID])
                    Console.WriteLine(string.Format("\t{0} = {1}", statistic.Key, statistic.Value));
                double qmean;
                // Qmean is printed only for catchments that have an entry in BufferBasinQmean.
                if (loadEngine.BufferBasinQmean.TryGetValue(catchment.ObjectID, out qmean))
                    Console.WriteLine(string.Format("\tQmean = {0}", qmean));
            }
            return 0;
        }

        /// <summary>
        /// Reads catchments.shp, branches.shp (when present) and load.json of the folder; the files
        /// they name are read relative to the folder, which becomes the current directory.
        /// </summary>
        public static void FillLoadHelper(string folder)
        {
            // This changes the directory for the whole process. From here on, relative paths,
            // including load.json, the shapefiles and the runoff files named in catchments.shp,
            // resolve against the model folder.
            Directory.SetCurrentDirectory(Path.GetFullPath(folder));
            var options = new JsonSerializerOptions();
            // Lets enum values in load.json be written by name, for example "WholeCatchmentArea".
            options.Converters.Add(new JsonStringEnumConverter());
            LoadHelper.LoadData = JsonSerializer.Deserialize<LoadData>(File.ReadAllText("load.json"), options);
            LoadHelper.MhydroData = new MhydroDocument { FileName = Path.GetFullPath("load.json") };
            LoadHelper.TargetUnitTimeSeries = eumUnit.KilogramPerDay;
            LoadHelper.TargetUnitStatistics = eumUnit.TonPerYear;

            LoadHelper.CatchmentDictionary = new Dictionary<Guid, Catchment>();
            // Each feature needs the columns ID, Name, Shortname and Runoff. ID must parse as a
            // Guid; otherwise Guid.Parse throws and filling stops partway.
            foreach (var feature in ReadShapeFile("catchments.shp"))
            {
                var catchment = new Catchment
                {
                    ObjectID = Guid.Parse(feature.ColumnValues["ID"]),
                    Name = feature.ColumnValues["Name"],
                    ShortName = feature.ColumnValues["Shortname"],
                    Shape = feature.GetShape(),
                    RunoffTs = new TimeSeriesFile { FilePath = feature.ColumnValues["Runoff"] }
                };
                // A repeated ID replaces the earlier catchment, so the last feature with that ID
                // wins.
                LoadHelper.CatchmentDictionary[catchment.ObjectID] = catchment;
            }

            LoadHelper.BranchDictionary = new Dictionary<string, Branch>();
            // Without branches.shp the branch dictionary stays empty, and reading goes on without
            // failing.
            if (File.Exists("branches.shp"))
            {
                foreach (var feature in ReadShapeFile("branches.shp"))
                {
                    var branch = new Branch { ShortName = feature.ColumnValues["Shortname"], Shape = feature.GetShape() };
                    // Branches are keyed by short name; when a short name repeats, the last
                    // feature is kept.
                    LoadHelper.BranchDictionary[branch.ShortName] = branch;
                }
            }
        }

        /// <summary>
        /// Opens the layer only for the read; the features returned are used after the layer has
        /// been closed.
        /// </summary>
        private static IEnumerable<Feature> ReadShapeFile(string fileName)
        {
            var layer = new ShapeFileFeatureLayer(fileName);
            layer.Open();
            var features = layer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns);
            layer.Close();
            return features;
        }
    }
}
