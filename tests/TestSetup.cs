/*
 * Builds each test's inputs as files in a fresh temp folder and resets the static LoadHelper state
 * that the load engine reads. The constructor replaces LoadData, the model document, the
 * dictionaries and the target units, and subscribes to the static LoadEngineEx events. Dispose
 * removes those handlers and deletes the folder. Catchment, Source and Rivers write series and
 * shapefiles and register their objects in LoadHelper; Run, Output and Statistic then drive the
 * engine and read its buffers. Because all of this state is static, two live instances would share
 * it, and test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.MHydro.Data;
using LANNOLOR.MHydro.Data.WQ;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using ThinkGeo.MapSuite.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANNOLOR.MHydro.Load.Engine.Tests
{
    /// <summary>
    /// Makes a test's input in a temp folder and fills LoadHelper afresh, as the modelling program
    /// does; collects the engine's messages and states until it is disposed.
    /// </summary>
    internal sealed class TestSetup : IDisposable
    {
        /// <summary>
        /// The item names of the flows file, in the order that Catchment's item numbers 1 to 4
        /// refer to.
        /// </summary>
        public const string Flows = "Runoff;Overland;Interflow;Baseflow";
        /// <summary>
        /// The start date of every series unless a test passes its own.
        /// </summary>
        public static readonly DateTime Start = new DateTime(2020, 1, 1);
        private static readonly GeometryFactory Factory = new GeometryFactory();

        public TestSetup()
        {
            // A GUID subfolder per instance keeps the files of separate tests apart.
            Folder = Path.Combine(Path.GetTempPath(), "LoadEngineTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            LoadHelper.LoadData = new LoadData();
            LoadHelper.LoadData.LoadOutput.MapsAndStatistics = true;
            // The model file sits in Folder, and the tests expect the LoadCalculatorResults folder
            // next to it.
            LoadHelper.MhydroData = new MhydroDocument { FileName = Path.Combine(Folder, "model.mhydro") };
            LoadHelper.CatchmentDictionary = new Dictionary<Guid, Catchment>();
            LoadHelper.BranchDictionary = new Dictionary<string, Branch>();
            // Both target units are kg/day, so loads stay unconverted unless a test sets another
            // unit.
            LoadHelper.TargetUnitTimeSeries = eumUnit.KilogramPerDay;
            LoadHelper.TargetUnitStatistics = eumUnit.KilogramPerDay;
            // The events are static; the same handlers must be removed in Dispose, or later tests
            // would still add to these lists.
            LoadEngineEx.MessageSent += OnMessageSent;
            LoadEngineEx.StateChanged += OnStateChanged;
        }

        public string Folder { get; private set; }

        public List<string> Messages { get; } = new List<string>();

        public List<int> States { get; } = new List<int>();

        public void Dispose()
        {
            LoadEngineEx.MessageSent -= OnMessageSent;
            LoadEngineEx.StateChanged -= OnStateChanged;
            // The recursive delete also removes the result folder and every written file.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Writes a daily series from 2020-01-01, one line of values a step.
        /// </summary>
        public string Series(string name, string itemNames, params string[] steps)
        {
            return Series(name, itemNames, Start, steps);
        }

        public string Series(string name, string itemNames, DateTime start, params string[] steps)
        {
            var path = Path.Combine(Folder, name);
            // Each step becomes one line with the date at midnight, i days after start, followed
            // by the step's semicolon-separated values.
            var lines = steps.Select((step, i) => string.Format("{0:yyyy-MM-dd} 00:00:00;{1}", start.AddDays(i), step));
            // The header line is "Time;" plus the item names, so a call with no steps writes a
            // file holding only the header.
            File.WriteAllLines(path, new[] { "Time;" + itemNames }.Concat(lines));
            return path;
        }

        /// <summary>
        /// A 2 km square catchment from x0 with its load catchment; the flows file holds the total
        /// runoff, overland flow, interflow and baseflow as items 1 to 4.
        /// </summary>
        public LoadCatchment Catchment(string shortName, double x0, string flowsFile)
        {
            // The rectangle runs from upper-left (x0, 2000) to lower-right (x0 + 2000, 0).
            var catchment = new Catchment
            {
                ObjectID = Guid.NewGuid(),
                Name = shortName,
                ShortName = shortName,
                Shape = new RectangleShape(new PointShape(x0, 2000), new PointShape(x0 + 2000, 0)),
                RunoffTs = new TimeSeriesFile { FilePath = flowsFile }
            };
            // Stored under ObjectID, which the LoadCatchment links to through CatchmentID.
            LoadHelper.CatchmentDictionary[catchment.ObjectID] = catchment;
            // All four flow files point to the same file and differ only in item number.
            var loadCatchment = new LoadCatchment
            {
                CatchmentID = catchment.ObjectID,
                TotalRunoffFile = flowsFile,
                TotalRunoffItemNumber = 1,
                OverlandflowFile = flowsFile,
                OverlandflowItemNumber = 2,
                InterflowFile = flowsFile,
                InterflowItemNumber = 3,
                BaseflowFile = flowsFile,
                BaseflowItemNumber = 4,
                WQRunoffStart = Start,
                WQRunoffEnd = Start.AddYears(1)
            };
            // Tests remove this entry to leave a catchment with no load catchment.
            LoadHelper.LoadData.LoadCatchmentList.Add(loadCatchment);
            return loadCatchment;
        }

        /// <summary>
        /// A load source of districts D1, D2, ... with these loads, and one output component N in
        /// kg/day, scaling 1 and reduction factor 1.
        /// </summary>
        public LoadSource Source(LoadSource.DistrictShapeFileTypeEnum type, params Tuple<Geometry, double>[] districts)
        {
            var source = new LoadSource
            {
                Name = type.ToString(),
                DistrictShapefileType = type,
                DistrictShapefile = Path.Combine(Folder, Guid.NewGuid() + ".shp"),
                DistrictNameField = "District",
                DistrictValueField = "Load"
            };
            // District i is named D(i+1) in the District field and its load goes in the Load
            // field, the fields named by DistrictNameField and DistrictValueField.
            var features = districts.Select((district, i) => new NetTopologySuite.Features.Feature(district.Item1,
                new AttributesTable { { "District", "D" + (i + 1) }, { "Load", district.Item2 } }));
            Shapefile.WriteAllFeatures(features, source.DistrictShapefile);
            // The loop is 1-based to match the names D1, D2 and so on.
            for (var i = 1; i <= districts.Length; i++)
                source.LoadReductionFactor["D" + i] = new Dictionary<string, double> { { "N", 1 } };
            source.LoadWQComponentList.Add(new LoadWQComponent { Name = "N", Output = true, Scaling = 1, Unit = eumUnit.KilogramPerDay, UnitSupportsConversion = true });
            LoadHelper.LoadData.LoadSourceList.Add(source);
            return source;
        }

        /// <summary>
        /// Writes the lines as the river network file and turns distance decay on at 20 degrees.
        /// </summary>
        public void Rivers(params Geometry[] lines)
        {
            var decay = LoadHelper.LoadData.LoadDecay;
            // Distance decay is on, with the network taken from a file rather than from the model.
            decay.ApplayDistanceDecay = true;
            decay.RiverNetworkMode = LoadDecay.RiverNetworkEnum.File;
            decay.RiverNetworkFile = Path.Combine(Folder, "rivers.shp");
            // Tests that check temperature correction overwrite this value afterwards.
            decay.Temperature = 20;
            var features = lines.Select(line => new NetTopologySuite.Features.Feature(line, new AttributesTable { { "Shortname", "R" } }));
            Shapefile.WriteAllFeatures(features, decay.RiverNetworkFile);
        }

        public static Tuple<Geometry, double> District(Geometry geometry, double load)
        {
            return Tuple.Create(geometry, load);
        }

        public static Geometry Rect(double x0, double y0, double x1, double y1)
        {
            // Envelope takes the x range first, then the y range.
            return Factory.ToGeometry(new Envelope(x0, x1, y0, y1));
        }

        public static Geometry Point(double x, double y)
        {
            return Factory.CreatePoint(new Coordinate(x, y));
        }

        public static Geometry Line(double x0, double y0, double x1, double y1)
        {
            return Factory.CreateLineString(new[] { new Coordinate(x0, y0), new Coordinate(x1, y1) });
        }

        /// <summary>
        /// Runs the engine's steps in the order the modelling program calls them.
        /// </summary>
        public static LoadEngine Run()
        {
            var loadEngine = new LoadEngine(LoadHelper.LoadData);
            // Asserting here stops a test at once if setup made Initialize fail.
            Assert.True(loadEngine.Initialize());
            loadEngine.CalculateQmean();
            loadEngine.Run();
            loadEngine.Finish();
            return loadEngine;
        }

        public static float[] Output(LoadEngine loadEngine, LoadCatchment loadCatchment, string key)
        {
            // Returns the values of item 1 of the catchment's series for the key, such as "N" or
            // "N_industry".
            return loadEngine.LoadResultBufferBasinTS[loadCatchment.CatchmentID][key].Item(1).GetData();
        }

        public static double Statistic(LoadEngine loadEngine, LoadCatchment loadCatchment, string key)
        {
            return loadEngine.LoadResultBufferStatistic[loadCatchment.CatchmentID][key];
        }

        private void OnMessageSent(object sender, EventArgs e)
        {
            // The engine passes the message text as the sender.
            Messages.Add((string)sender);
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            // The engine passes the progress state as a boxed int in the sender.
            States.Add((int)sender);
        }
    }
}
