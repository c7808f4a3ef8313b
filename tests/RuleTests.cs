/*
 * Checks the single rules behind the load engine's results: how Qmean is formed, and how
 * reduction, scaling, unit, category, runoff distribution, alpha series, temperature-corrected
 * decay and baseflow change a catchment's load. It also checks which inputs make Initialize fail
 * or switch distance decay off. Each test builds a minimal case with TestSetup, mostly catchment A
 * at x 0 to 2000 with one or two sources, and compares buffered series and statistics with numbers
 * traced by hand. Where one setup serves several cases, the test resets whatever would carry over
 * between them, such as BufferBasinQmean or the message list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.TimeSeries;
using ThinkGeo.MapSuite.Core;
using Xunit;
using static LANNOLOR.MHydro.Load.Engine.Tests.TestSetup;

namespace LANNOLOR.MHydro.Load.Engine.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void QmeanJointlyOrOverlandAloneAndSkippedOnMissingFile()
        {
            using (var setup = new TestSetup())
            {
                // One step: total 4, overland 2, interflow 1, baseflow 1.
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "4;2;1;1"));
                var loadEngine = new LoadEngine(LoadHelper.LoadData);

                // Jointly, the fast flow is 2 + 1 = 3 of 4, which gives 0.75.
                a.JointlyDealWithOverlandflowAndInterflow = true;
                loadEngine.CalculateQmean();
                Assert.Equal(0.75, loadEngine.BufferBasinQmean[a.CatchmentID]);

                // Overland flow alone is 2 of 4, which gives 0.5.
                a.JointlyDealWithOverlandflowAndInterflow = false;
                loadEngine.CalculateQmean();
                Assert.Equal(0.5, loadEngine.BufferBasinQmean[a.CatchmentID]);

                // Cleared so that an entry left by the earlier calls cannot hide that A was
                // skipped.
                loadEngine.BufferBasinQmean.Clear();
                // Only the interflow file goes missing; A is then expected to be left out
                // entirely, with a tab-prefixed message naming the file.
                a.InterflowFile = Path.Combine(setup.Folder, "missing.dfs0");
                loadEngine.CalculateQmean();
                Assert.Empty(loadEngine.BufferBasinQmean);
                Assert.Contains("\tskipped because missing file " + a.InterflowFile, setup.Messages);
            }
        }

        [Fact]
        public void PointLoadTakesReductionScalingUnitAndCategoryWhileSharedSeriesAddUp()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1"));
                // A field covering all of A adds 100 kg/day to the same N series as the plant.
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Field, District(Rect(0, 0, 2000, 2000), 100));
                var plants = setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 10));
                plants.Category = "industry";
                // Reduction factors are looked up by district name, then by component.
                plants.LoadReductionFactor["D1"]["N"] = 0.5;
                plants.LoadWQComponentList[0].Scaling = 2;
                plants.LoadWQComponentList[0].Unit = eumUnit.GramPerSecond;
                // Statistics are taken in t/year, that is kg/day times 0.365.
                LoadHelper.TargetUnitStatistics = eumUnit.TonPerYear;

                var loadEngine = Run();

                // 10 * 0.5 * 2 g/s = 864 kg/day, added to the district's 100 kg/day in the same series
                Assert.Equal(964, Output(loadEngine, a, "N")[0], 3);
                Assert.Equal(964 * 0.365, Statistic(loadEngine, a, "N"), 3);
                // N_industry holds only the plant's 864, because the field source has no category.
                Assert.Equal(864 * 0.365, Statistic(loadEngine, a, "N_industry"), 3);
            }
        }

        [Fact]
        public void RunoffDistributionKeepsTheMeanAndLimitedSpanStatisticsTakeOnlyTheSpan()
        {
            using (var setup = new TestSetup())
            {
                // Total runoff 1, 2, 3, 2 has a mean of 2; the two sources' combined 20 is scaled
                // by runoff over that mean, giving 10, 20, 30, 20.
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1", "2;0;0;1", "3;0;0;1", "2;0;0;1"));
                a.WQRunoffStart = Start.AddDays(1);
                // The WQ span covers the second and third steps only.
                a.WQRunoffEnd = Start.AddDays(2);
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 10)).DistributeAccordingToRunoff = true;
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Field, District(Rect(0, 0, 2000, 2000), 10)).DistributeAccordingToRunoff = true;

                var loadEngine = Run();
                Assert.Equal(new float[] { 10, 20, 30, 20 }, Output(loadEngine, a, "N"));
                // Without a limited span, the statistic averages all four steps.
                Assert.Equal(20, Statistic(loadEngine, a, "N"), 5);

                // The statistics now take only the span: (20 + 30) / 2 = 25.
                LoadHelper.LoadData.LoadOutput.MapsAndStatisticsOfLimitedSpan = true;
                loadEngine = Run();
                Assert.Equal(25, Statistic(loadEngine, a, "N"), 5);
            }
        }

        [Fact]
        public void AlphaSeriesIsReadInItsYearAndMovesLeapDayToFebruary28()
        {
            using (var setup = new TestSetup())
            {
                // The runoff steps are 28 Feb, 29 Feb and 1 Mar 2020, a leap year.
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, new DateTime(2020, 2, 28), "1;0;0;1", "1;0;0;1", "1;0;0;1"));
                var component = setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 10)).LoadWQComponentList[0];
                component.UseAlphaSeries = true;
                // The item number is 1-based, so this selects the Alpha item.
                component.AlphaSeriesItemNumber = 1;
                component.AlphaTimeSeriesObject = new TSObject();
                // Alpha is 1, 3, 5 on 27 Feb, 28 Feb and 1 Mar 2019; each runoff date is looked up
                // in 2019, 29 Feb as 28 Feb, so 3, 3, 5 times 10 gives 30, 30, 50.
                component.AlphaTimeSeriesObject.Connection.FilePath = setup.Series("alpha.dfs0", "Alpha", new DateTime(2019, 2, 27), "1", "3", "5");
                component.AlphaTimeSeriesObject.Connection.Open();

                var loadEngine = Run();

                Assert.Equal(new float[] { 30, 30, 50 }, Output(loadEngine, a, "N"));
            }
        }

        [Fact]
        public void DecayIsCorrectedForTemperatureAndAveragedOverDistrictGridCells()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1"));
                // The point lies 500 m from the river, so its distance term is 0.5.
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 1500), 10)).LoadWQComponentList[0].DecayRate = 1;
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Field, District(Rect(0, 0, 2000, 2000), 10)).LoadWQComponentList[0].DecayRate = 1;
                setup.Rivers(Line(-5000, 1000, 5000, 1000));
                // The expected factor 1.04^5 matches 25 degrees, 5 above the 20 that Rivers set.
                LoadHelper.LoadData.LoadDecay.Temperature = 25;

                var loadEngine = Run();

                // 1 km cells from the district's upper-left corner: 9 touch it, the centres of 6 lie
                // 500 m from the river and of 3 1500 m.
                var factor = Math.Pow(1.04, 5);
                var point = 10 * Math.Exp(-factor * 0.5);
                // The district's load is the mean of the decayed load over its nine cells.
                var district = 10 * (6 * Math.Exp(-factor * 0.5) + 3 * Math.Exp(-factor * 1.5)) / 9;
                Assert.Equal(point + district, Output(loadEngine, a, "N")[0], 4);
            }
        }

        [Fact]
        public void MissingEmptyOrNonPolylineRiverNetworkTurnsDecayOff()
        {
            using (var setup = new TestSetup())
            {
                setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1"));
                setup.Rivers(Line(0, 1000, 2000, 1000));
                var decay = LoadHelper.LoadData.LoadDecay;
                var rectangle = new Feature(new RectangleShape(new PointShape(0, 10), new PointShape(10, 0)));
                var column = new List<DbfColumn> { new DbfColumn("Name", DbfColumnType.Character, 10, 0) };
                var empty = Path.Combine(setup.Folder, "empty.shp");
                LoadFileServiceEx.SaveShapeFile(empty, new Collection<Feature>(), column, ShapeFileType.Polyline);
                var polygons = Path.Combine(setup.Folder, "polygons.shp");
                LoadFileServiceEx.SaveShapeFile(polygons, new Collection<Feature> { rectangle }, column, ShapeFileType.Polygon);

                // Each key is a river network path paired with the message prefix expected for it;
                // the empty key takes the MikeHydro mode instead of a file.
                var cases = new Dictionary<string, string>
                {
                    { Path.Combine(setup.Folder, "missing.shp"), "\tfile not found: " },
                    { empty, "\tshapefile is empty: " },
                    { polygons, "\tshapefile is not type of polyline: " },
                    { string.Empty, "\tno branches in mike hydro" }
                };
                foreach (var networkCase in cases)
                {
                    // An empty key selects MikeHydro mode; LoadHelper.BranchDictionary is left
                    // empty by TestSetup, and the expected message is the no-branches one.
                    decay.RiverNetworkMode = networkCase.Key.Length == 0 ? LoadDecay.RiverNetworkEnum.MikeHydro : LoadDecay.RiverNetworkEnum.File;
                    decay.RiverNetworkFile = networkCase.Key;
                    // Cleared so that each case sees only its own messages.
                    setup.Messages.Clear();
                    var loadEngine = new LoadEngine(LoadHelper.LoadData);

                    // A bad network does not fail Initialize; it only switches distance decay off
                    // and reports why.
                    Assert.True(loadEngine.Initialize());

                    Assert.False(loadEngine.EnableDistanceDecay);
                    Assert.Contains(networkCase.Value + networkCase.Key, setup.Messages);
                    Assert.Contains("\tdistance decay is disabled now", setup.Messages);
                }
            }
        }

        [Fact]
        public void InitializeFailsOnMissingRunoffFileOrMismatchedStepCounts()
        {
            using (var setup = new TestSetup())
            {
                // A's runoff file does not exist; with a source distributing by runoff, Initialize
                // is expected to return false and name the file.
                var a = setup.Catchment("A", 0, Path.Combine(setup.Folder, "missing.dfs0"));
                setup.Catchment("B", 2000, setup.Series("b.dfs0", Flows, "1;0;0;1", "1;0;0;1"));
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 10)).DistributeAccordingToRunoff = true;
                Assert.False(new LoadEngine(LoadHelper.LoadData).Initialize());
                Assert.Contains("\tfile not found " + a.TotalRunoffFile, setup.Messages);

                // the catchment's own series has two steps, the load catchment's runoff three
                a.TotalRunoffFile = setup.Series("a.dfs0", Flows, "1;0;0;1", "1;0;0;1", "1;0;0;1");
                // The catchment's own RunoffTs now has two steps and the load catchment's file
                // three; the message gives the component in brackets, the short name and both
                // counts.
                LoadHelper.CatchmentDictionary[a.CatchmentID].RunoffTs.FilePath = setup.Series("own.dfs0", "Runoff", "1", "1");
                Assert.False(new LoadEngine(LoadHelper.LoadData).Initialize());
                Assert.Contains("\t[N] A: 3 vs. 2", setup.Messages);
            }
        }

        [Fact]
        public void BaseflowIsAddedOnlyInsideItsSpanForNonZeroConcentrations()
        {
            using (var setup = new TestSetup())
            {
                var a = setup.Catchment("A", 0, setup.Series("a.dfs0", Flows, "1;0;0;1", "1;0;0;1", "1;0;0;1", "1;0;0;1"));
                // The baseflow series covers only the second and third steps, with values 1 and 2,
                // as its item 1.
                a.BaseflowFile = setup.Series("baseflow.dfs0", "Baseflow", Start.AddDays(1), "1", "2");
                a.BaseflowItemNumber = 1;
                // N at 2 adds 2 and 4 kg/day on those steps and nothing outside them; P at 0 gets
                // no series at all.
                a.BaseFlowConcentration = new Dictionary<string, double> { { "N", 2 }, { "P", 0 } };
                setup.Source(LoadSource.DistrictShapeFileTypeEnum.Point, District(Point(500, 500), 10));

                var loadEngine = Run();

                Assert.Equal(new float[] { 10, 12, 14, 10 }, Output(loadEngine, a, "N"));
                // The point's 10 plus the baseflow mean over all four steps, (0 + 2 + 4 + 0) / 4 =
                // 1.5.
                Assert.Equal(10 + 1.5, Statistic(loadEngine, a, "N"), 5);
                Assert.False(loadEngine.LoadResultBufferBasinTS[a.CatchmentID].ContainsKey("P"));
            }
        }
    }
}
