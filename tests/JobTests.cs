/*
 * Drives the load engine end to end on small hand-made inputs and checks its buffered series,
 * statistics, written files, distances, messages and progress states. Each test builds catchments,
 * sources and rivers with TestSetup inside a using block, so LoadHelper is refilled and the temp
 * folder removed for every test. Then it either calls single engine steps or TestSetup.Run, which
 * calls Initialize, CalculateQmean, Run and Finish in that order, and reads results through Output
 * and Statistic. Catchments are 2 km squares placed side by side along x, so the x of a point or
 * rectangle decides which catchment receives its load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.MHydro.Load.Example;
using LANNOLOR.TimeSeries;
using NetTopologySuite.IO.Esri;
using ThinkGeo.MapSuite.Core;
using Xunit;
using static LANNOLOR.MHydro.Load.Engine.Tests.TestSetup;

namespace LANNOLOR.MHydro.Load.Engine.Tests
{
    /// <summary>
    /// One test a job of shared/jobs.md, through the engine as the modelling program calls it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void PrepareReadsRunoffMakesResultFilesAndMeasuresDistances()
        {
            using (var setup = new TestSetup())
            {
                // Items are total runoff, overland flow, interflow and baseflow; A's total runoff
                // is 1 then 3, so its expected TSAverage is 2.
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;0", "3;0;0;0"));
                // B has no load catchment, so its own runoff series is read.
                var b = setup.Catchment("B", 2000, setup.Series("b.dfs0", "Runoff", "4", "6"));
                // B is now only in CatchmentDictionary, yet the test still expects it in
                // BufferCatchment and in the result series.
                LoadHelper.LoadData.LoadCatchmentList.Remove(b);
                // The point at x 500 lies inside A, so B's expected N series is two zeros, one per
                // step.
                var source = setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 1500), 10));
                // The river runs along y 1000, 500 m below the point, which is the source's only
                // expected distance.
                setup.Rivers(Line(0, 1000, 4000, 1000));
                // With Basin output on, a per-catchment result file B.dfs0 is expected after
                // Initialize.
                LoadHelper.LoadData.LoadOutput.Basin = true;

                var loadEngine = new LoadEngine(LoadHelper.LoadData);
                // Only Initialize is called, yet runoff averages, the result folder, B.dfs0 and
                // the statistics file are all expected afterwards.
                Assert.True(loadEngine.Initialize());

                Assert.Equal(2, loadEngine.BufferCatchment[a.CatchmentID].TSAverage);
                // B's own runoff values 4 and 6 average to 5.
                Assert.Equal(5, loadEngine.BufferCatchment[b.CatchmentID].TSAverage);
                Assert.Equal(new float[2], Output(loadEngine, b, "N"));
                Assert.Equal(Path.Combine(setup.Folder, "LoadCalculatorResults"), loadEngine.WorkingDirectory);
                Assert.True(File.Exists(Path.Combine(loadEngine.WorkingDirectory, "B.dfs0")));
                Assert.True(File.Exists(LoadFileServiceEx.StatisticsResultFileName));
                // The third argument is the number of decimal places compared.
                Assert.Equal(500, loadEngine.LoadSourceDistances[source.ID].Values.Single(), 6);
            }
        }

        [Fact]
        public void QmeanIsTheFastFlowFractionOverTheWQSpan()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0.3;0.2;0.5", "2;0.9;0.6;0.5", "3;1.2;0.8;1", "2;0.6;0.4;1"));
                // Starting the WQ span one day after Start leaves the first row out of the means.
                a.WQRunoffStart = Start.AddDays(1);
                // Jointly, overland flow and interflow together form the fast flow, 0.9 + 0.6 =
                // 1.5, set against the baseflow mean.
                a.JointlyDealWithOverlandflowAndInterflow = true;

                var loadEngine = new LoadEngine(LoadHelper.LoadData);
                // CalculateQmean is called without Initialize, so it has to read the flow files on
                // its own.
                loadEngine.CalculateQmean();

                // means over days 2 to 4: overland 0.9, interflow 0.6, baseflow 2.5 / 3
                Assert.Equal(1.5 / (1.5 + 2.5 / 3), loadEngine.BufferBasinQmean[a.CatchmentID], 6);
            }
        }

        [Fact]
        public void PointSourceAddsEachPointInTheCatchment()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1", "1;0;0;1"));
                // B has no load catchment, so its own runoff series is used.
                var b = setup.Catchment("B", 2000, setup.Series("b.dfs0", "Runoff", "1", "1"));
                LoadHelper.LoadData.LoadCatchmentList.Remove(b);
                // D1 (4) and D2 (6) lie inside A and D3 (99) at x 2500 inside B; A's expected 10
                // is the sum of its two points.
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 4), District(Point(1500, 500), 6), District(Point(2500, 500), 99));

                var loadEngine = Run();

                Assert.Equal(new float[] { 10, 10 }, Output(loadEngine, a, "N"));
                Assert.Equal(10, Statistic(loadEngine, a, "N"), 6);
                // B still receives its own point, although it was removed from the load catchment
                // list.
                Assert.Equal(new float[] { 99, 99 }, Output(loadEngine, b, "N"));
            }
        }

        [Fact]
        public void DistrictSourceSplitsByAreaShare()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1", "1;0;0;1"));
                var b = setup.Catchment("B", 2000, setup.Series("b.dfs0", "Runoff", "1", "1"));
                LoadHelper.LoadData.LoadCatchmentList.Remove(b);
                // The field spans x 1000 to 3000, half over A and half over B, so its 40 kg/day is
                // split 20 and 20 by area share.
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Field, District(Rect(1000, 0, 3000, 2000), 40));

                var loadEngine = Run();

                Assert.Equal(new float[] { 20, 20 }, Output(loadEngine, a, "N"));
                Assert.Equal(20, Statistic(loadEngine, a, "N"), 6);
                Assert.Equal(new float[] { 20, 20 }, Output(loadEngine, b, "N"));
            }
        }

        [Fact]
        public void BaseflowLoadIsBaseflowTimesConcentration()
        {
            using (var setup = new TestSetup())
            {
                // Baseflow is 0.5 then 1; at concentration 2 this gives loads 1 and 2, with a mean
                // of 1.5.
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;0.5", "1;0;0;1"));
                a.BaseFlowConcentration["N"] = 2;

                var loadEngine = Run();

                Assert.Equal(new float[] { 1, 2 }, Output(loadEngine, a, "N"));
                Assert.Equal(1.5, Statistic(loadEngine, a, "N"), 6);
            }
        }

        [Fact]
        public void DistanceDecayReducesPointLoadByDistanceToRiver()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1"));
                var source = setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 1500), 10));
                // With decay rate 1 and the point 0.5 km from the river, the expected load is
                // 10·e^−0.5 at the 20 degrees set by Rivers.
                source.LoadWQComponentList[0].DecayRate = 1;
                setup.Rivers(Line(0, 1000, 4000, 1000));

                var loadEngine = Run();

                Assert.Equal(10 * Math.Exp(-0.5), Output(loadEngine, a, "N")[0], 5);
            }
        }

        [Fact]
        public void FinishSavesStatisticsAndSeriesOfTheSampleData()
        {
            using (var setup = new TestSetup())
            {
                // Copies every file of the sample folder next to the test assembly; the expected
                // numbers below rest on that data.
                foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample")))
                    File.Copy(file, Path.Combine(setup.Folder, Path.GetFileName(file)));
                // Fills LoadHelper from the copied folder, on top of the fresh state from the
                // TestSetup constructor.
                Program.FillLoadHelper(setup.Folder);

                Run();

                // Progress ends at 100 once Finish has run.
                Assert.Equal(100, setup.States.Last());
                var results = Path.Combine(setup.Folder, "LoadCalculatorResults");
                // Statistics.shp holds features keyed by Shortname; Single requires exactly one
                // feature named UP.
                var upper = Shapefile.ReadAllFeatures(Path.Combine(results, "Statistics.shp")).Single(f => (string)f.Attributes["Shortname"] == "UP");
                // t/year: 365/1000 of the mean kg/day of the plant (decayed), the farms and the baseflow
                Assert.Equal((5 * Math.Exp(-0.5) + 16 + 1.5) * 0.365, (double)(decimal)upper.Attributes["N"], 6);
                // N_industry holds only the decayed plant share, converted by the same 0.365.
                Assert.Equal(5 * Math.Exp(-0.5) * 0.365, (double)(decimal)upper.Attributes["N_industry"], 6);
                // 3.65 t/year equals a mean of 10 kg/day times 0.365.
                Assert.Equal(3.65, (double)(decimal)upper.Attributes["P"], 6);
                // UP.dfs0 is opened as a time series, and time step number 1 of item N is compared
                // in kg/day, without the yearly factor.
                var series = new TSObject();
                series.Connection.FilePath = Path.Combine(results, "UP.dfs0");
                series.Connection.Open();
                Assert.Equal(5 * Math.Exp(-0.5) + 8 + 1, series.Item(series.FindItem("N")).GetDataForTimeStepNr(1), 5);
            }
        }

        [Fact]
        public void PresentLoadsAreOutputComponentsThenNonZeroConcentrations()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, null);
                // O at 1 and N at −2 count as present, P at 0 does not: only non-zero
                // concentrations are listed.
                a.BaseFlowConcentration = new Dictionary<string, double> { { "O", 1 }, { "P", 0 }, { "N", -2 } };
                var source = setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(0, 0), 1));
                source.LoadWQComponentList.Add(new LoadWQComponent { Name = "P" });
                // The source's components are now N (output), P (not output), N (output).
                source.LoadWQComponentList.Add(new LoadWQComponent { Name = "N", Output = true });

                // The output components of one source are listed in their list order, with
                // duplicates kept.
                Assert.Equal(new[] { "N", "N" }, LoadEngineHelper.GetNamesOfPresentLoads(source));
                // Across the source list the duplicates collapse to one N.
                Assert.Equal(new[] { "N" }, LoadEngineHelper.GetNamesOfPresentLoads(LoadHelper.LoadData.LoadSourceList));
                Assert.Equal(new[] { "O", "N" }, LoadEngineHelper.GetNamesOfPresentLoads(a));
                // Without an argument the names from output components come first, then the
                // concentration names not yet listed.
                Assert.Equal(new[] { "N", "O" }, LoadEngineHelper.GetNamesOfPresentLoads());
            }
        }

        [Fact]
        public void TimeInformationGivesFirstAndLastTimeOrNow()
        {
            using (var setup = new TestSetup())
            {
                DateTime start, end;
                // Three daily steps give start at Start and end two days later.
                Dfs0Helper.TimeInformation(setup.Series("a.dfs0", "Runoff", "1", "2", "3"), out start, out end);
                Assert.Equal(Start, start);
                Assert.Equal(Start.AddDays(2), end);

                // A blank name, a missing file and a series holding only a header; each is
                // expected to give the current time for both start and end.
                foreach (var fileName in new[] { " ", Path.Combine(setup.Folder, "missing.dfs0"), setup.Series("empty.dfs0", "Runoff") })
                {
                    // The current time before the call and after it bracket the expected value,
                    // since the exact moment cannot be compared.
                    var before = DateTime.Now;
                    Dfs0Helper.TimeInformation(fileName, out start, out end);
                    Assert.InRange(start, before, DateTime.Now);
                    Assert.InRange(end, before, DateTime.Now);
                }
            }
        }

        [Fact]
        public void SaveShapeFileWritesFeaturesWithColumns()
        {
            using (var setup = new TestSetup())
            {
                var fileName = Path.Combine(setup.Folder, "saved.shp");
                // RectangleShape takes the upper-left then the lower-right corner, so this is 1000
                // m by 2000 m, which is 2 km².
                var feature = new Feature(new RectangleShape(new PointShape(0, 2000), new PointShape(1000, 0)));
                feature.ColumnValues["Name"] = "field";
                feature.ColumnValues["Area"] = "2";
                // Area is numeric with 10 decimals; it is written from the string "2" and parsed
                // back when read.
                var columns = new List<DbfColumn> { new DbfColumn("Name", DbfColumnType.Character, 20, 0), new DbfColumn("Area", DbfColumnType.Numeric, 20, 10) };

                LoadFileServiceEx.SaveShapeFile(fileName, new System.Collections.ObjectModel.Collection<Feature> { feature }, columns, ShapeFileType.Polygon);

                var layer = new ShapeFileFeatureLayer(fileName);
                layer.Open();
                var saved = layer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns).Single();
                Assert.Equal(ShapeFileType.Polygon, layer.GetShapeFileType());
                Assert.Equal("field", saved.ColumnValues["Name"]);
                Assert.Equal(2, double.Parse(saved.ColumnValues["Area"]));
                Assert.Equal(2, ((AreaBaseShape)saved.GetShape()).GetArea(GeographyUnit.Meter, AreaUnit.SquareKilometers), 6);

                // a shapefile that cannot be written is not taken as saved
                Assert.ThrowsAny<IOException>(() => LoadFileServiceEx.SaveShapeFile(Path.Combine(setup.Folder, "missing", "saved.shp"), new System.Collections.ObjectModel.Collection<Feature> { feature }, columns, ShapeFileType.Polygon));
            }
        }

        [Fact]
        public void ProgressAndMessagesAreSentThroughout()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1"));
                a.BaseFlowConcentration["N"] = 1;

                Run();

                // The exact sequence of states across Initialize, CalculateQmean, Run and Finish,
                // including the repeated 10.
                Assert.Equal(new[] { 0, 5, 10, 10, 50, 90, 100 }, setup.States);
                // Contains compares whole list entries, so every message must match exactly.
                Assert.Contains("working directory is " + Path.Combine(setup.Folder, "LoadCalculatorResults"), setup.Messages);
                Assert.Contains("calculating Qmean of A", setup.Messages);
                Assert.Contains("calculating baseflow load of A done", setup.Messages);
                Assert.Contains("file written " + LoadFileServiceEx.StatisticsResultFileName, setup.Messages);
            }
        }
    }
}
