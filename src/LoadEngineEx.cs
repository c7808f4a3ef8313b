/*
 * Calculates pollutant loads per catchment through extension methods on LoadEngine. Run reads the
 * buffers that Initialize creates, and Finish saves what Run wrote, so the calls must come in the
 * order Initialize, Run, Finish. Initialize opens each catchment's runoff series and builds
 * per-catchment dictionaries of output series and statistics keyed by component name. Run adds
 * point-source, field-source and baseflow loads into those shared series and statistics. Distance
 * decay uses a per-source table of distances to the river network, which Initialize builds only
 * when the network check passes. CalculateQmean stands apart and fills BufferBasinQmean from the
 * flow component files of each load catchment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.MHydro.Data;
using LANNOLOR.MHydro.Data.WQ;
using LANNOLOR.TimeSeries;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Load.Engine
{
    /// <summary>
    /// All working state lives on the LoadEngine passed in and in LoadHelper's static data; the
    /// class itself holds only the two static events.
    /// </summary>
    public static class LoadEngineEx
    {

        #region Event MessageSent

        /// <summary>
        /// Static, so one handler receives messages from every LoadEngine instance; SendMessage
        /// raises it with the text as the first argument.
        /// </summary>
        public static event MessageSentEventHandler MessageSent;

        #endregion

        #region Event StateChanged

        /// <summary>
        /// Carries progress as an integer percentage: Initialize reports 0, 5 and 10, Run moves
        /// from 10 to 90, and Finish reports 100.
        /// </summary>
        public static event StateChangedEventHandler StateChanged;

        #endregion

        /// <summary>
        /// The engine argument only makes this callable as an extension; the text goes to the
        /// shared static event, and nothing happens when no handler is attached.
        /// </summary>
        public static void SendMessage(this LoadEngine loadEngine, string message, EventArgs e)
        {
            if (MessageSent != null)
                MessageSent(message, e);
        }

        /// <summary>
        /// Like SendMessage, ignores the engine and forwards the state to StateChanged only when a
        /// handler is attached.
        /// </summary>
        public static void SetState(this LoadEngine loadEngine, int state, EventArgs e)
        {
            if (StateChanged != null)
                StateChanged(state, e);
        }

        /// <summary>
        /// Returns false when any runoff file is missing or a runoff-distributed source fails the
        /// step-count check. It keeps going after a failure so that every problem is reported in
        /// one pass. Each call replaces the three buffers, so calling it again discards earlier
        /// results.
        /// </summary>
        public static bool Initialize(this LoadEngine loadEngine)
        {
            var RESULT = true;

            SetState(loadEngine, 0, EventArgs.Empty);
            SendMessage(loadEngine, string.Format("current EcoLAB file is {0}", LoadHelper.EcoLabFileName), EventArgs.Empty);


            // All three buffers are keyed by catchment ObjectID; later methods index them with
            // that ID, so a catchment skipped here has no entries there.
            loadEngine.BufferCatchment = new Dictionary<Guid, LoadEngine.Catchment>();
            loadEngine.LoadResultBufferStatistic = new Dictionary<Guid, Dictionary<string, double>>();
            loadEngine.LoadResultBufferBasinTS = new Dictionary<Guid, Dictionary<string, TSObject>>();

            foreach (var catchment in LoadHelper.CatchmentDictionary.Values)
            {
                // A catchment with a matching load catchment takes its runoff from that load
                // catchment's total runoff file and item number; otherwise it uses its own runoff
                // series with item 1.
                var loadCatchment = loadEngine.LoadData.LoadCatchmentList.Find(c => c.CatchmentID == catchment.ObjectID);
                TSObject tsRunoff = new TSObject();
                var itemNumber = 1;
                if (ReferenceEquals(loadCatchment, null))
                {
                    if (!File.Exists(catchment.RunoffTs.FilePath))
                    {
                        SendMessage(loadEngine, string.Format("\tfile not found {0}", catchment.RunoffTs.FilePath),
                            EventArgs.Empty);
                        RESULT = false;
                        // The skipped catchment gets no entries in any buffer, neither a runoff
                        // series nor output slots.
                        continue;
                    }
                    tsRunoff.Connection.FilePath = catchment.RunoffTs.FilePath;
                }
                else
                {                    
                    if (!File.Exists(loadCatchment.TotalRunoffFile))
                    {
                        SendMessage(loadEngine, string.Format("\tfile not found {0}", loadCatchment.TotalRunoffFile),
                            EventArgs.Empty);
                        RESULT = false;
                        continue;
                    }                        
                    tsRunoff.Connection.FilePath = loadCatchment.TotalRunoffFile;
                    itemNumber = loadCatchment.TotalRunoffItemNumber;
                }
                tsRunoff.Connection.Open();
                // TSAverage is the mean of the chosen item over the whole file. Sources that
                // distribute by runoff divide their load by it and then multiply by each step's
                // runoff, so the mean load stays the same.
                loadEngine.BufferCatchment[catchment.ObjectID] = new LoadEngine.Catchment
                {
                    TS = tsRunoff,
                    TSAverage = tsRunoff.Item(itemNumber).Statistics.GetAverageValue()
                };


                //input for output dfs0 of loads
                var loadResultBufferStatistic = new Dictionary<string, double>();
                // Series are keyed by component name only, while statistics also get a
                // name_category key. For example, component N from a source with category Farm
                // yields the series key N and the statistic keys N and N_Farm.
                var loadResultBufferBasinTS = new Dictionary<string, TSObject>();
                foreach (var loadSource in LoadHelper.LoadData.LoadSourceList)
                {
                    foreach (var wqComponent in loadSource.LoadWQComponentList)
                    {
                        // Components without Output get no slot, and the calculation methods skip
                        // them as well.
                        if (!wqComponent.Output) continue;
                        if (!loadResultBufferBasinTS.ContainsKey(wqComponent.Name))
                            loadResultBufferBasinTS.Add(wqComponent.Name, new TSObject());
                        var fileKeyName = wqComponent.Name;
                        if (!loadResultBufferStatistic.ContainsKey(fileKeyName))
                            loadResultBufferStatistic.Add(fileKeyName, 0);
                        // support flexible columns, for example, categories
                        if (!string.IsNullOrEmpty(loadSource.Category))
                        {
                            fileKeyName = string.Format("{0}_{1}", wqComponent.Name, loadSource.Category);
                            if (!loadResultBufferStatistic.ContainsKey(fileKeyName))
                                loadResultBufferStatistic.Add(fileKeyName, 0);
                        }
                    }
                }
                // Names returned for the load catchments get the same slots, so
                // CalculateBaseFlowLoad finds a series and a statistic for each of them.
                foreach (var wqComponentWithNoLoadSource in LoadEngineHelper.GetNamesOfPresentLoads(LoadHelper.LoadData.LoadCatchmentList))
                {
                    if (!loadResultBufferBasinTS.ContainsKey(wqComponentWithNoLoadSource))
                        loadResultBufferBasinTS.Add(wqComponentWithNoLoadSource, new TSObject());
                    if (!loadResultBufferStatistic.ContainsKey(wqComponentWithNoLoadSource))
                        loadResultBufferStatistic.Add(wqComponentWithNoLoadSource, 0);
                }
                // Both dictionaries are stored while their TSObject values are still newly created
                // empty objects.
                loadEngine.LoadResultBufferStatistic.Add(catchment.ObjectID, loadResultBufferStatistic);
                loadEngine.LoadResultBufferBasinTS.Add(catchment.ObjectID, loadResultBufferBasinTS);
            }

            SetState(loadEngine, 5, EventArgs.Empty);

            //initialize file for dfs0/shp save
            if (RESULT)
            {
                LoadFileServiceEx.CreateWorkingDirectory(loadEngine);
                LoadFileServiceEx.CreateResultFile(loadEngine);
            }

            // The check turns EnableDistanceDecay off when it fails, so whenever decay is still
            // enabled later, LoadSourceDistances holds the table built here.
            if (loadEngine.EnableDistanceDecay && CheckLoadDecayRiverNetwork(loadEngine))
            { 
                loadEngine.LoadSourceDistances = InitDistanceDictionary(loadEngine);
            }

            // Every runoff-distributed source is checked rather than stopping at the first
            // failure, so all mismatches are reported.
            foreach (var loadSource in loadEngine.LoadData.LoadSourceList)
            {
                if (loadSource.DistributeAccordingToRunoff && !CheckSourceTimeSeries(loadSource, loadEngine))                
                {
                    RESULT = false;
                }
            }            

            SetState(loadEngine, 10, EventArgs.Empty);

            return RESULT;

        }

        /// <summary>
        /// For a source distributed by runoff, each buffered catchment's runoff series must have as
        /// many time steps as each output series of the source. The calculation methods read runoff
        /// at step index+1 for each output index. For example, a runoff file with 365 steps against
        /// an output series of 366 fails and reports "365 vs. 366" for that component and
        /// catchment.
        /// </summary>
        public static bool CheckSourceTimeSeries(this LoadSource loadSource, LoadEngine loadEngine) 
        {
            var RESULT = true;

            foreach (var id in LoadHelper.CatchmentDictionary.Keys)
            {
                var catchment = LoadHelper.CatchmentDictionary[id];
                // A catchment whose runoff file is missing is not in the buffer; Initialize has
                // failed for it already.
                if (!loadEngine.BufferCatchment.ContainsKey(catchment.ObjectID)) continue;
                var timeOfRunoff = loadEngine.BufferCatchment[catchment.ObjectID].TS.Time;
                foreach (var wqComponent in loadSource.LoadWQComponentList.Where(wq => wq.Output))
                {
                    // Without every runoff series Initialize makes no output series to compare.
                    if (loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Count == 0) continue;
                    // Item 1 is the only item that the calculation methods write, so its length is
                    // the output length.
                    var length = loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).GetData().Length;
                    if (timeOfRunoff.NrTimeSteps != length)
                    {
                        string message = string.Format("\t[{0}] {1}: {2} vs. {3}", wqComponent.Name, catchment.Name,
                            timeOfRunoff.NrTimeSteps, length);
                        SendMessage(loadEngine, message, EventArgs.Empty);
                        RESULT = false;
                    }
                }
            }

            // The three messages follow the per-component details, ending with the source name.
            if (!RESULT)
            {
                SendMessage(loadEngine,
                    "\tdisable 'distribute according to runoff' or fit series used in panel 'Catchments' to catchment definition in MIKE HYDRO",
                    EventArgs.Empty);
                SendMessage(loadEngine,
                    "\tcannot distribute to runoff, because different properties of used time series (count of time steps)",
                    EventArgs.Empty);
                SendMessage(loadEngine, loadSource.Name, EventArgs.Empty);
            }

            return RESULT;
        }

        /// <summary>
        /// Returns true when the selected river network can be used. It also returns true for any
        /// mode other than MikeHydro or File, because those modes check nothing. A false result
        /// disables distance decay on the engine as a side effect.
        /// </summary>
        public static bool CheckLoadDecayRiverNetwork(this LoadEngine loadEngine)
        {
            var RESULT = true; 
            if (loadEngine.LoadData.LoadDecay.RiverNetworkMode == LoadDecay.RiverNetworkEnum.MikeHydro)
            {
                // In MikeHydro mode the network is the model's branches, so at least one branch is
                // required.
                RESULT = LoadHelper.BranchDictionary.Count > 0;
                if (!RESULT)
                    SendMessage(loadEngine, "\tno branches in mike hydro", EventArgs.Empty);
            }
            else if (loadEngine.LoadData.LoadDecay.RiverNetworkMode == LoadDecay.RiverNetworkEnum.File)
            {
                if (File.Exists(loadEngine.LoadData.LoadDecay.RiverNetworkFile))
                {
                    try
                    {
                        var shapefileFeatureLayer =
                            new ShapeFileFeatureLayer(loadEngine.LoadData.LoadDecay.RiverNetworkFile);
                        // With RequireIndex off, the layer opens without a spatial index file.
                        shapefileFeatureLayer.RequireIndex = false;
                        shapefileFeatureLayer.Open();
                        var shapefileType = shapefileFeatureLayer.GetShapeFileType();
                        // Only line geometries can give a distance to a river, so the three
                        // polyline types pass and every other type fails.
                        switch (shapefileType)
                        {
                            case ShapeFileType.Polyline:
                            case ShapeFileType.PolylineZ:
                            case ShapeFileType.PolylineM:
                                break;
                            default:
                                RESULT = false;
                                SendMessage(loadEngine,
                                    string.Format("\tshapefile is not type of polyline: {0}",
                                        loadEngine.LoadData.LoadDecay.RiverNetworkFile),
                                    EventArgs.Empty);
                                break;
                        }

                        // A file of the right type with no features also fails, because there
                        // would be nothing to measure distances to.
                        if (shapefileFeatureLayer.FeatureSource.GetCount() == 0)
                        {
                            RESULT = false;
                            SendMessage(loadEngine,
                                string.Format("\tshapefile is empty: {0}", loadEngine.LoadData.LoadDecay.RiverNetworkFile),
                                EventArgs.Empty);
                        }

                        shapefileFeatureLayer.Close();
                    }
                    catch
                    {
                        RESULT = false;
                        SendMessage(loadEngine,
                            string.Format("\tshapefile cannot be read: {0}", loadEngine.LoadData.LoadDecay.RiverNetworkFile),
                            EventArgs.Empty);
                    }
                }
                else
                {
                    RESULT = false;
                    SendMessage(loadEngine,
                        string.Format("\tfile not found: {0}", loadEngine.LoadData.LoadDecay.RiverNetworkFile),
                        EventArgs.Empty);
                }
            }

            if (!RESULT)
            {
                // Every failed mode ends here, so the decay loops in Run never use a network that
                // failed this check.
                loadEngine.EnableDistanceDecay = false;
                SendMessage(loadEngine, "\tdistance decay is disabled now", EventArgs.Empty);
            }

            return RESULT;
        }

        /// <summary>
        /// For each load catchment, reads the total runoff, overland flow, interflow and baseflow
        /// files. It averages each over the steps whose time lies between WQRunoffStart and
        /// WQRunoffEnd, both bounds inclusive. Qmean is the share of the mean fast flow in the sum
        /// of the three component means. A missing file skips the catchment with a message and
        /// leaves BufferBasinQmean without a new entry for it.
        /// </summary>
        public static void CalculateQmean(this LoadEngine loadEngine)
        {
            double qmean;
            foreach (var loadCatchment in loadEngine.LoadData.LoadCatchmentList)
            {
                // A load catchment whose ID is not a model catchment is reported and skipped.
                if (!LoadHelper.CatchmentDictionary.ContainsKey(loadCatchment.CatchmentID))
                {
                    SendMessage(loadEngine, string.Format("\tmissing catchment {0}", loadCatchment.CatchmentID), EventArgs.Empty);
                    continue;
                }
                var catchment = LoadHelper.CatchmentDictionary[loadCatchment.CatchmentID];

                SendMessage(loadEngine, string.Format("calculating Qmean of {0}", catchment.Name), EventArgs.Empty);

                double sumOfTotalRunoff;
                double sumOfOverlandFlow;
                double sumOfInterFlow;
                double sumOfBaseFlow;
                int countOfTotalRunoff;
                int countOfOverlandFlow;
                int countOfInterFlow;
                int countOfBaseFlow;

                //total runoff, reference runoff, q ref_overland, q ref_interflow
                var fileName = loadCatchment.TotalRunoffFile;
                // Each of the four files must exist; the first missing one ends the work for this
                // catchment.
                if (File.Exists(fileName))
                {
                    var timeOfRunoff = Dfs0Helper.TSTime(fileName);
                    var tsRunoff = Dfs0Helper.TSItem(fileName, loadCatchment.TotalRunoffItemNumber);
                    sumOfTotalRunoff = 0;
                    countOfTotalRunoff = 0;
                    // Time step numbers are 1-based, so the index runs from 1 to Size inclusive.
                    for (int index = 1; index <= tsRunoff.Size; index++)
                    {
                        DateTime timeOfStep = timeOfRunoff.GetTimeForTimeStepNr(index);
                        if (DateTime.Compare(timeOfStep, loadCatchment.WQRunoffStart) >= 0 &&
                            DateTime.Compare(timeOfStep, loadCatchment.WQRunoffEnd) <= 0)
                        {
                            sumOfTotalRunoff += tsRunoff.GetDataForTimeStepNr(index);
                            countOfTotalRunoff += 1;
                        }
                    }
                }
                else
                {
                    // An empty file name gives the "usage of total runoff" message instead of the
                    // missing-file message.
                    SendMessage(loadEngine, string.IsNullOrEmpty(fileName) ? "\tskipped, usage of total runoff" : string.Format("\tskipped because missing file {0}",fileName), EventArgs.Empty);
                    continue;
                }

                fileName = loadCatchment.OverlandflowFile;
                if (File.Exists(fileName))
                {
                    var timeOfRunoff = Dfs0Helper.TSTime(fileName);
                    var tsRunoff = Dfs0Helper.TSItem(fileName, loadCatchment.OverlandflowItemNumber);
                    sumOfOverlandFlow = 0;
                    countOfOverlandFlow = 0;
                    for (int index = 1; index <= tsRunoff.Size; index++)
                    {
                        DateTime timeOfStep = timeOfRunoff.GetTimeForTimeStepNr(index);
                        if (DateTime.Compare(timeOfStep, loadCatchment.WQRunoffStart) >= 0 &&
                            DateTime.Compare(timeOfStep, loadCatchment.WQRunoffEnd) <= 0)
                        {
                            sumOfOverlandFlow += tsRunoff.GetDataForTimeStepNr(index);
                            countOfOverlandFlow += 1;
                        }
                    }
                }
                else
                {
                    SendMessage(loadEngine, string.IsNullOrEmpty(fileName) ? "\tskipped, usage of total runoff" : string.Format("\tskipped because missing file {0}", fileName), EventArgs.Empty);
                    continue;
                }

                fileName = loadCatchment.InterflowFile;
                if (File.Exists(fileName))
                {
                    var timeOfRunoff = Dfs0Helper.TSTime(fileName);
                    var tsRunoff = Dfs0Helper.TSItem(fileName, loadCatchment.InterflowItemNumber);
                    sumOfInterFlow = 0;
                    countOfInterFlow = 0;
                    for (int index = 1; index <= tsRunoff.Size; index++)
                    {
                        DateTime timeOfStep = timeOfRunoff.GetTimeForTimeStepNr(index);
                        if (DateTime.Compare(timeOfStep, loadCatchment.WQRunoffStart) >= 0 &&
                            DateTime.Compare(timeOfStep, loadCatchment.WQRunoffEnd) <= 0)
                        {
                            sumOfInterFlow += tsRunoff.GetDataForTimeStepNr(index);
                            countOfInterFlow += 1;
                        }
                    }
                }
                else
                {
                    SendMessage(loadEngine, string.IsNullOrEmpty(fileName) ? "\tskipped, usage of total runoff" : string.Format("\tskipped because missing file {0}", fileName), EventArgs.Empty);
                    continue;
                }

                fileName = loadCatchment.BaseflowFile;
                if (File.Exists(fileName))
                {
                    var timeOfRunoff = Dfs0Helper.TSTime(fileName);
                    var tsRunoff = Dfs0Helper.TSItem(fileName, loadCatchment.BaseflowItemNumber);
                    sumOfBaseFlow = 0;
                    countOfBaseFlow = 0;
                    for (int index = 1; index <= tsRunoff.Size; index++)
                    {
                        DateTime timeOfStep = timeOfRunoff.GetTimeForTimeStepNr(index);
                        if (DateTime.Compare(timeOfStep, loadCatchment.WQRunoffStart) >= 0 &&
                            DateTime.Compare(timeOfStep, loadCatchment.WQRunoffEnd) <= 0)
                        {
                            sumOfBaseFlow += tsRunoff.GetDataForTimeStepNr(index);
                            countOfBaseFlow += 1;
                        }
                    }
                }
                else
                {
                    SendMessage(loadEngine, string.IsNullOrEmpty(fileName) ? "\tskipped, usage of total runoff" : string.Format("\tskipped because missing file {0}", fileName), EventArgs.Empty);
                    continue;
                }

                // Qmean stays 0 when any component has no step inside the window, which also keeps
                // the divisions below from using a zero count.
                qmean = 0;
                if (countOfOverlandFlow > 0 && countOfInterFlow > 0 && countOfBaseFlow > 0)
                {
                    // For example, means of 2 for overland flow, 1 for interflow and 1 for
                    // baseflow give 3/4 = 0.75 when overland flow and interflow are taken jointly,
                    // and 2/4 = 0.5 when they are not.
                    if (loadCatchment.JointlyDealWithOverlandflowAndInterflow)
                        qmean = (sumOfOverlandFlow/countOfOverlandFlow + sumOfInterFlow/countOfInterFlow)
                                 / (sumOfOverlandFlow/countOfOverlandFlow + sumOfInterFlow/countOfInterFlow +
                                    sumOfBaseFlow/countOfBaseFlow);
                    else
                        qmean = (sumOfOverlandFlow/countOfOverlandFlow)
                                 /
                                 (sumOfOverlandFlow/countOfOverlandFlow + sumOfInterFlow/countOfInterFlow +
                                  sumOfBaseFlow/countOfBaseFlow);
                }
                
                // Assigning through the indexer overwrites any value from an earlier call for the
                // same catchment.
                loadEngine.BufferBasinQmean[loadCatchment.CatchmentID] = qmean;
            }
        }

        /// <summary>
        /// Sources run first and baseflow loads run last, all adding into the same buffered series,
        /// so the baseflow load ends up on top of every source load. A failed part is reported and
        /// the loop goes on; the method returns no overall result.
        /// </summary>
        public static void Run(this LoadEngine loadEngine)
        {            
            var indexOfPart = 1;
            double progress = 10;
            SetState(loadEngine, (int)progress, EventArgs.Empty);

            var done = true;            
            foreach (var loadSource in LoadHelper.LoadData.LoadSourceList)
            {
                // A duplicate name only raises a warning, and each source with that name is still
                // calculated.
                if (LoadHelper.LoadData.LoadSourceList.FindAll(ls => ls.Name == loadSource.Name).Count > 1)
                {
                    SendMessage(loadEngine, string.Format("\tmore than one load source name '{0}'", loadSource.Name), EventArgs.Empty);
                }
                // Progress spreads 80 points over the sources plus the load catchments plus one.
                // For example, 3 sources and 2 load catchments give a denominator of 6, so the
                // first source reports (int)(10 + 80/6) = 23.
                progress = 10 + 80.0*indexOfPart/(LoadHelper.LoadData.LoadSourceList.Count + LoadHelper.LoadData.LoadCatchmentList.Count + 1);
                SetState(loadEngine, (int)progress, EventArgs.Empty);
                SendMessage(loadEngine, string.Format("calculating {0} ...", loadSource.Name), EventArgs.Empty);
                // WholeCatchmentArea and any other type fall to the default branch and count as
                // failed.
                switch (loadSource.DistrictShapefileType)
                {
                    case LoadSource.DistrictShapeFileTypeEnum.Point:
                        done = CalculatePointSource(loadEngine, loadSource);
                        break;

                    case LoadSource.DistrictShapeFileTypeEnum.Field:
                        done = CalculateFieldSource(loadEngine, loadSource);
                        break;

                    default:
                        SendMessage(loadEngine, "\tinvalid shape type", EventArgs.Empty);
                        done = false;
                        break;
                }
                indexOfPart++;
                SendMessage(loadEngine, done ? string.Format("calculating {0} done", loadSource.Name) : string.Format("calculating {0} failed", loadSource.Name), EventArgs.Empty);                
            }

            foreach (var loadCatchment in LoadHelper.LoadData.LoadCatchmentList)
            {
                // A skipped load catchment does not advance indexOfPart, so progress continues
                // from the last part that was counted.
                if (!LoadHelper.CatchmentDictionary.ContainsKey(loadCatchment.CatchmentID))
                {
                    SendMessage(loadEngine, string.Format("\tmissing catchment {0}", loadCatchment.CatchmentID), EventArgs.Empty);
                    continue;
                }
                var catchmentName = LoadHelper.CatchmentDictionary[loadCatchment.CatchmentID].Name;
                progress = 10 + 80.0 * indexOfPart / (LoadHelper.LoadData.LoadSourceList.Count + LoadHelper.LoadData.LoadCatchmentList.Count + 1);
                SetState(loadEngine, (int)progress, EventArgs.Empty);
                SendMessage(loadEngine, string.Format("calculating baseflow load of {0} ...", catchmentName), EventArgs.Empty);                
                done = CalculateBaseFlowLoad(loadEngine, loadCatchment);
                indexOfPart++;
                SendMessage(loadEngine, done ? string.Format("calculating baseflow load of {0} done", catchmentName) : string.Format("calculating baseflow load of {0} failed", catchmentName), EventArgs.Empty);                
            }

            // Set to 90 whatever the outcome of the parts, leaving the last 10 points for Finish.
            SetState(loadEngine, 90, EventArgs.Empty);
        }

        /// <summary>
        /// Adds baseflow times concentration to this catchment's output series for each load name.
        /// For example, a concentration of 0.5 and a baseflow of 4 at a step add 2 to that step's
        /// load.
        /// </summary>
        private static bool CalculateBaseFlowLoad(this LoadEngine loadEngine, LoadCatchment loadCatchment)
        {
            var RESULT = true;
            // Item 1 is the same item that the source calculations write.
            const int itemNumber = 1;
            double[] statisticsValue =
            {
                0
            };

            // Each key must already be a series key of this catchment from Initialize, and the
            // catchment must be in BufferCatchment, or the dictionary lookups below throw.
            foreach (var loadName in loadCatchment.BaseFlowConcentration.Keys)
            {
                var concentration = loadCatchment.BaseFlowConcentration[loadName];
                //skip zero values
                if (Math.Abs(concentration) <= double.Epsilon) continue;

                // The file is checked per load name, so a missing file yields one message for each
                // nonzero concentration.
                var fileName = loadCatchment.BaseflowFile;
                if (!File.Exists(fileName))
                {
                    SendMessage(loadEngine, string.Format("\tfile not found {0}", fileName), EventArgs.Empty);
                    RESULT = false;
                    continue;
                }

                var timeOfOutput = loadEngine.BufferCatchment[loadCatchment.CatchmentID].TS.Time;
                var timeOfBaseflow = Dfs0Helper.TSTime(fileName);
                float[] baseflowDatas =
                    Dfs0Helper.TSItem(fileName, loadCatchment.BaseflowItemNumber).GetData();
                var outputDatas = loadEngine.LoadResultBufferBasinTS[loadCatchment.CatchmentID][loadName].Item(itemNumber).GetData();
                // The statistics take only the baseflow load, not the source loads already in the
                // series.
                var baseflowLoads = new float[outputDatas.Length];

                // The loop runs over the output steps and maps each one to the baseflow series by
                // time, so the two series may differ in start time and step length.
                for (int index = 0; index < outputDatas.Length; index++)
                {                    
                    DateTime timestepTime = timeOfOutput.GetTimeForTimeStepNr(index + 1);
                    // Output steps outside the baseflow period keep their value and contribute 0
                    // to baseflowLoads.
                    if (timestepTime < timeOfBaseflow.StartTime || timestepTime > timeOfBaseflow.EndTime)
                        continue;
                    string message;
                    // GetTimeStepNr returns a 1-based step number, hence the -1 for the array
                    // index; the message it returns is not used.
                    baseflowLoads[index] = (float)(baseflowDatas[timeOfBaseflow.GetTimeStepNr(timestepTime, out message) - 1]*concentration);
                    outputDatas[index] += baseflowLoads[index];
                }
                loadEngine.LoadResultBufferBasinTS[loadCatchment.CatchmentID][loadName].Item(itemNumber).SetData(outputDatas);

                if (loadEngine.LoadData.LoadOutput.MapsAndStatistics)
                {
                    double sum = 0;
                    foreach (var baseflowLoad in baseflowLoads)
                    {
                        sum += baseflowLoad;
                    }
                    // The mean is taken over all output steps, including those outside the
                    // baseflow period; with a single step the sum is used as it is.
                    if(outputDatas.Length > 1)
                        sum /= outputDatas.Length;

                    statisticsValue[0] = sum;                    
                    // Converts in place from the time series unit to the statistics unit, without
                    // the UnitSupportsConversion check that the source calculations make; the
                    // one-element array lets the array call convert a single value.
                    EUMWrapper.eumConvertItemArrayD((int)LoadHelper.TargetUnitTimeSeries, (int)LoadHelper.TargetUnitStatistics, statisticsValue, statisticsValue.Length, 0);
                    sum = statisticsValue[0];

                    // The += adds to the statistics of sources that Run has already calculated.
                    loadEngine.LoadResultBufferStatistic[loadCatchment.CatchmentID][loadName] += sum;
                }
            }
            return RESULT;
        }

        /// <summary>
        /// Each feature of the source shapefile inside a catchment adds its own load to every time
        /// step of that catchment's series, for each output component. The load is the feature
        /// value times its reduction factor and the component scaling, converted to the series
        /// unit. Runoff, an alpha series and distance decay can then shape it per step. Returns
        /// false only when the source has no output component.
        /// </summary>
        private static bool CalculatePointSource(this LoadEngine loadEngine, LoadSource loadSource)
        {
            if (loadSource.LoadWQComponentListOutputCount < 1)
            {
                SendMessage(loadEngine,
                    string.Format("\tskipped loadsource {0} without outputs", loadSource.Name),
                    EventArgs.Empty);
                return false;
            }
            
            // Only the name and value columns are fetched with the features.
            var fieldsOrColumns = new[] {loadSource.DistrictNameField, loadSource.DistrictValueField};
            var shapefileFeatureLayer = new ShapeFileFeatureLayer(loadSource.DistrictShapefile);
            shapefileFeatureLayer.RequireIndex = false;
            shapefileFeatureLayer.Open();

            double value;
            double[] statisticsValue = { 0 };
            double[] datas = { 0 };
            // Temperature correction for the decay rate, 1.04^(T-20): it is 1 at 20 degrees, about
            // 0.68 at 10 degrees and about 1.48 at 30 degrees.
            var factor = Math.Pow(1.04, loadEngine.LoadData.LoadDecay.Temperature - 20.0);

            foreach (var guid in LoadHelper.CatchmentDictionary.Keys)
            {
                var catchment = LoadHelper.CatchmentDictionary[guid];
                var loadCatchment = loadEngine.LoadData.LoadCatchmentList.Find(c => c.CatchmentID == catchment.ObjectID);
                //find corresponding catchment and subcatchment to capture the time seris of runoff or catchment runoff
                // Without a load catchment the buffer holds the catchment's own series, item 1, as
                // in Initialize.
                var runoffIndexOfCatchment = ReferenceEquals(loadCatchment, null) ? 1 : loadCatchment.TotalRunoffItemNumber;

                // A feature is picked when it intersects the catchment polygon, so one feature
                // touching two catchments adds load to both.
                var features = shapefileFeatureLayer.QueryTools.GetFeaturesIntersecting(catchment.Shape, fieldsOrColumns);
                // support multiple pollution components at one same position
                foreach (var wqComponent in loadSource.LoadWQComponentList)
                {
                    if (!wqComponent.Output) continue;
                    SendMessage(loadEngine, string.Format("\tcatchment {0}, component {1}", catchment.ShortName, wqComponent.Name), EventArgs.Empty);
                    datas[0] = 0;
                    // The series is shared with earlier sources, so the statistics below take only
                    // what this source adds to it.
                    var previousDatas = loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).GetData();
                    foreach (var feature in features)
                    {
                        // Reset for each feature, so each feature's load is applied on its own;
                        // the field source instead sums its features first.
                        datas[0] = 0;
                        // TryParse return false when failure
                        if (double.TryParse(feature.ColumnValues[loadSource.DistrictValueField], out value))
                        {
                            //loadreductionfactors dictionary by district and compnent
                            value *= loadSource.LoadReductionFactor[feature.ColumnValues[loadSource.DistrictNameField]][wqComponent.Name];
                            datas[0] += value;
                        }
                        // When the value does not parse, datas[0] stays 0, and the loop below adds
                        // nothing for this feature.
                        datas[0] *= wqComponent.Scaling;

                        if (wqComponent.UnitSupportsConversion)
                        {
                            EUMWrapper.eumConvertItemArrayD((int)wqComponent.Unit, (int)LoadHelper.TargetUnitTimeSeries, datas, datas.Length, 0);
                        }
                        if (loadSource.DistributeAccordingToRunoff)
                        {
                            // Dividing by the mean runoff and multiplying by each step's runoff
                            // keeps the mean load. For example, a load of 10, a mean runoff of 2
                            // and a runoff of 3 at a step give 10 / 2 * 3 = 15 at that step.
                            datas[0] /= loadEngine.BufferCatchment[catchment.ObjectID].TSAverage;
                        }

                        //some data is present
                        var outputDatas = loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).GetData();

                        for (var index = 0; index < outputDatas.Length; index++)
                        {                            
                            // Runoff and alpha both default to 1, which leaves the load unchanged
                            // when those options are off.
                            float runoff = 1;
                            if (loadSource.DistributeAccordingToRunoff)
                                runoff = loadEngine.BufferCatchment[catchment.ObjectID].TS.Item(runoffIndexOfCatchment).GetDataForTimeStepNr(index + 1);

                            float alpha = 1;
                            if (wqComponent.UseAlphaSeries && wqComponent.AlphaTimeSeriesObject != null)
                            {
                                //override the alpha value when using time series.
                                DateTime date = loadEngine.BufferCatchment[catchment.ObjectID].TS.Time.GetTimeForTimeStepNr(index + 1);
                                // The alpha lookup uses the time of step index+1 of the
                                // catchment's runoff series, so output steps and runoff steps are
                                // taken to line up.
                                alpha = GetAlphaValue(wqComponent.AlphaTimeSeriesObject, wqComponent.AlphaSeriesItemNumber, date);
                            }

                            // Decay applies only when it is enabled and the rate is nonzero.
                            // Distances are in metres and divided by 1000, so the rate works per
                            // kilometre. For example, a rate of 0.1, a factor of 1 and 5000 m give
                            // exp(-0.5), about 0.61.
                            if (loadEngine.EnableDistanceDecay && Math.Abs(wqComponent.DecayRate) > double.Epsilon)
                            {
                                var featureShape = feature.GetShape();
                                if (featureShape is PolygonShape)
                                {
                                    // A polygon feature in a point source shares its load
                                    // equally over the stored distances of the source, as a
                                    // district does over its grid cells.
                                    var totalDistanceNumber = loadEngine.LoadSourceDistances[loadSource.ID].Count;
                                    foreach (var distance in loadEngine.LoadSourceDistances[loadSource.ID].Values)
                                    {
                                        outputDatas[index] += ((float)datas[0])*runoff
                                                              *alpha
                                                              *
                                                              (float)
                                                                  Math.Exp(-factor*wqComponent.DecayRate*distance/
                                                                           1000.0)/
                                                              totalDistanceNumber;
                                    }
                                }
                                else if (featureShape is PointShape)
                                {
                                    var point = featureShape as PointShape;
                                    var keys = loadEngine.LoadSourceDistances[loadSource.ID].Keys;
                                    // The point is matched to a stored key by its coordinates,
                                    // within 0.1 on each axis, rather than by a key lookup.
                                    // InitDistanceDictionary must have stored it, because a failed
                                    // match leaves storedPoint null and the indexer then throws.
                                    var storedPoint =
                                        keys.ToList().Find(
                                            (p) =>
                                                Math.Abs(p.X - point.X) < 0.1 &&
                                                Math.Abs(p.Y - point.Y) < 0.1);
                                    var decayDistance = loadEngine.LoadSourceDistances[loadSource.ID][storedPoint];
                                    outputDatas[index] += ((float) datas[0])*runoff
                                                          *alpha
                                                          *
                                                          (float)
                                                              Math.Exp(-factor*wqComponent.DecayRate*decayDistance/
                                                                       1000.0);
                                }
                            }
                            else
                            {
                                // Without decay, every feature adds its full load at each step.
                                outputDatas[index] += ((float)datas[0])*runoff*alpha;
                            }
                        }                        
                        // Written back after each feature, so the next feature and the statistics
                        // see the running total.
                        loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).SetData(outputDatas);
                    }

                    if (loadEngine.LoadData.LoadOutput.MapsAndStatistics)
                    {
                        LoadCatchment tmpLoadCatchment = null;
                        // With the limited span, only steps within the load catchment's
                        // WQRunoffStart to WQRunoffEnd, both bounds inclusive, are counted; a
                        // catchment without a load catchment counts every step.
                        if (loadEngine.LoadData.LoadOutput.MapsAndStatisticsOfLimitedSpan)
                            tmpLoadCatchment = LoadHelper.LoadData.LoadCatchmentList.Find(c => c.CatchmentID == guid);
                        int countOfSpan = 0;
                        int indexOfStep = 0;
                        statisticsValue[0] = 0;

                        var outputDatas = loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).GetData();
                        foreach (var data in outputDatas)
                        {
                            // indexOfStep is incremented here, so below it already holds the
                            // 1-based step number of data.
                            var addedLoad = data - previousDatas[indexOfStep++];
                            if (loadEngine.LoadData.LoadOutput.MapsAndStatisticsOfLimitedSpan)
                            {
                                DateTime timeOfOutput = loadEngine.BufferCatchment[catchment.ObjectID].TS.Time.GetTimeForTimeStepNr(indexOfStep);
                                bool ok = tmpLoadCatchment == null || !(tmpLoadCatchment.WQRunoffStart > timeOfOutput) && !(tmpLoadCatchment.WQRunoffEnd < timeOfOutput);                                
                                if (!ok) continue;
                            }
                            statisticsValue[0] += addedLoad;
                            countOfSpan += 1;                            
                        }
                        // The added load is averaged over the counted steps; with one counted step
                        // or none, the sum stays as it is. For example, added loads of 2, 4 and 6
                        // give 4.
                        if (countOfSpan > 1)
                            statisticsValue[0] /= countOfSpan;
                        // The converted value goes into the statistics unit only when the
                        // component's unit supports conversion; otherwise it stays in the series
                        // unit.
                        if (wqComponent.UnitSupportsConversion)
                            EUMWrapper.eumConvertItemArrayD((int)LoadHelper.TargetUnitTimeSeries, (int)LoadHelper.TargetUnitStatistics, statisticsValue, statisticsValue.Length, 0);
                        // Both the plain key and the category key accumulate, so the plain key
                        // holds the total over all sources and categories.
                        loadEngine.LoadResultBufferStatistic[catchment.ObjectID][wqComponent.Name] += statisticsValue[0];
                        if (!string.IsNullOrEmpty(loadSource.Category))
                        {
                            var concatKey = string.Format("{0}_{1}", wqComponent.Name, loadSource.Category);
                            loadEngine.LoadResultBufferStatistic[catchment.ObjectID][concatKey] += statisticsValue[0];
                        }
                    }
                }
            }

            shapefileFeatureLayer.Close();

            // The result is true once the layer is open; unparsed values or empty catchments do
            // not change it.
            return true;
        }

        /// <summary>
        /// Builds, for each source that has an output component and a Field or Point shapefile
        /// type, a table from a location to its distance in metres to the river network. Field
        /// sources get the centres of grid cells laid over each district, and point sources get the
        /// points themselves. One source's table gathers locations from all catchments, and the
        /// decay loops of the calculation methods average over all of them. With
        /// createDistanceShapeFile set, the cells or points and their distances are also written to
        /// shapefiles in the working directory.
        /// </summary>
        private static Dictionary<Guid, Dictionary<PointShape, double>> InitDistanceDictionary(this LoadEngine loadEngine, bool createDistanceShapeFile = false)
        {
            var distanceDictionary = new Dictionary<Guid, Dictionary<PointShape, double>>();

            foreach (var loadSource in loadEngine.LoadData.LoadSourceList)
            {
                if (!loadSource.LoadWQComponentList.Any(component => component.Output)) continue;
                // Whole-catchment sources get no table, since they have no district geometry to
                // measure from.
                if (loadSource.DistrictShapefileType == LoadSource.DistrictShapeFileTypeEnum.WholeCatchmentArea) continue;

                SendMessage(loadEngine, string.Format("calculating distances of load source {0} to river network", loadSource.Name), EventArgs.Empty);

                var distance = new Dictionary<PointShape, double>();
                
                if (loadSource.DistrictShapefileType == LoadSource.DistrictShapeFileTypeEnum.Field)
                {
                    var resultFeatures = new Collection<Feature>();
                    // The river network comes from the model's branches in MikeHydro mode and from
                    // LoadDecay.RiverNetwork otherwise.
                    var riverNetworkLayer = new InMemoryFeatureLayer();
                    if (loadEngine.LoadData.LoadDecay.RiverNetworkMode == LoadDecay.RiverNetworkEnum.MikeHydro)
                    {
                        //implied ReturningColumn = AllColumns
                        foreach (var branch in LoadHelper.BranchDictionary.Values)
                        {
                            riverNetworkLayer.InternalFeatures.Add(branch.ShortName, branch.Shape.GetFeature());
                        }
                    }
                    else
                    {                        
                        //implied ReturningColumn = AllColumns
                        foreach (var feature in loadEngine.LoadData.LoadDecay.RiverNetwork)
                        {
                            riverNetworkLayer.InternalFeatures.Add(feature.Id, feature);
                        }
                    }
                    riverNetworkLayer.FeatureSource.Open();
                    var branchFeatures = riverNetworkLayer.FeatureSource.GetAllFeatures(ReturningColumnsType.AllColumns);
                    riverNetworkLayer.FeatureSource.Close();
                    
                    //collection of districts
                    var collectionOfDistrict = new Collection<Feature>();
                    // A missing district file is reported but leaves the collection empty, so the
                    // source gets an empty table.
                    if (File.Exists(loadSource.DistrictShapefile))
                    {
                        var districtLayer = new ShapeFileFeatureLayer(loadSource.DistrictShapefile);
                        districtLayer.RequireIndex = false;
                        districtLayer.Open();
                        collectionOfDistrict = districtLayer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns);
                        districtLayer.Close();
                    }
                    else
                    {
                        SendMessage(loadEngine, string.Format("\tfile not found {0}", loadSource.DistrictShapefile), EventArgs.Empty);
                    }
                    foreach (var catchment in LoadHelper.CatchmentDictionary.Values)
                    {
                        SendMessage(loadEngine, string.Format("\t{0}", catchment.Name), EventArgs.Empty);
                        var catchmentFeature = new Feature(catchment.Shape);

                        // Only branches that intersect this catchment form the network that
                        // distances are measured to.
                        var multiLine = new MultilineShape();
                        //LINQ
                        foreach (var branch in branchFeatures.Where(bf => bf.Intersects(catchmentFeature)))
                        {
                            multiLine.Lines.Add(branch.GetShape() as LineShape);
                        }
                        
                        int countOfDistrict = 1;
                        //LINQ
                        foreach (var district in collectionOfDistrict.Where(f => f.Intersects(catchmentFeature)))
                        {
                            SendMessage(loadEngine, string.Format("\t\t district #{0}", countOfDistrict++), EventArgs.Empty);
                            var boundingBox = district.GetBoundingBox();
                            var upperLeft = boundingBox.UpperLeftPoint;
                            // For example, a district 25000 m wide gives cells of 2500 m, while
                            // one 5000 m wide gives 500 m, which is raised to 1000 m.
                            var cellSize = Math.Max((int)(boundingBox.Width / 10.0), 1000); //at least 1000m
                            boundingBox = boundingBox.Buffer(cellSize, GeographyUnit.Meter, DistanceUnit.Meter).GetBoundingBox(); //expand one cell
                            // The counts come from the enlarged box, while the grid starts at the
                            // district's own upper-left corner, and the loops include the end
                            // value. For example, a width of 25000 m with 2500 m cells gives an
                            // enlarged width of 30000 m and a count of 12, so 13 columns of cells
                            // reach 32500 m to the right.
                            var countInRow = boundingBox.Width / cellSize;
                            var countInColumn = boundingBox.Height / cellSize;

                            var rectangleOfDistrict = new InMemoryFeatureLayer();
                            rectangleOfDistrict.Open();
                            rectangleOfDistrict.FeatureSource.BeginTransaction();
                            for (int indexOfRow = 0; indexOfRow <= countInColumn; indexOfRow++)
                                for (int indexOfColumn = 0; indexOfColumn <= countInRow; indexOfColumn++)
                                {
                                    // Rows go down from the upper-left corner, hence the minus on
                                    // Y.
                                    var rect = new RectangleShape(new PointShape(upperLeft.X + indexOfColumn * cellSize, upperLeft.Y - indexOfRow * cellSize), new PointShape(upperLeft.X + (indexOfColumn + 1) * cellSize, upperLeft.Y - (indexOfRow + 1) * cellSize));
                                    rectangleOfDistrict.InternalFeatures.Add(rect.GetFeature());
                                }
                            rectangleOfDistrict.FeatureSource.CommitTransaction();

                            // Only cells touching the district are kept here, and below only those
                            // that also touch the catchment.
                            var collectionOfRectangle = rectangleOfDistrict.QueryTools.GetFeaturesIntersecting(district, ReturningColumnsType.NoColumns);
                            rectangleOfDistrict.Close();

                            //LINQ
                            foreach (var rect in collectionOfRectangle.Where(cff => cff.Intersects(catchmentFeature)))
                            {
                                var point = rect.GetShape().GetCenterPoint();
                                // The key is the cell centre; a centre seen again in another
                                // district or catchment overwrites its earlier distance.
                                distance[point] = point.GetDistanceTo(multiLine, GeographyUnit.Meter, DistanceUnit.Meter);
                                if (createDistanceShapeFile)
                                {
                                    var distributedFeature = new Feature(rect.GetShape());
                                    distributedFeature.ColumnValues["District"] = district.Id;
                                    distributedFeature.ColumnValues["Distance"] = distance[point].ToString(CultureInfo.InvariantCulture);
                                    resultFeatures.Add(distributedFeature);
                                }
                            }
                        }
                        // Written after each catchment with all features gathered so far, so the
                        // last write holds every cell.
                        if (createDistanceShapeFile)
                        {
                            var col = new List<DbfColumn>();
                            col.Add(new DbfColumn("District", DbfColumnType.Character, 20, 0));
                            col.Add(new DbfColumn("Distance", DbfColumnType.Numeric, 20, 10));
                            LoadFileServiceEx.SaveShapeFile(Path.Combine(LoadFileServiceEx.WorkingDirectory, "GridDistance.shp"), resultFeatures, col, ShapeFileType.Polygon);                        
                        }
                    }
                }
                else if (loadSource.DistrictShapefileType == LoadSource.DistrictShapeFileTypeEnum.Point)
                {
                    var resultFeatures = new Collection<Feature>();
                    
                    foreach (var catchment in LoadHelper.CatchmentDictionary.Values)
                    {                       
                        var catchmentFeature = new Feature(catchment.Shape);
                        // The network layer is rebuilt and the point file is read again for every
                        // catchment.
                        var riverNetworkLayer = new InMemoryFeatureLayer();
                        if (loadEngine.LoadData.LoadDecay.RiverNetworkMode == LoadDecay.RiverNetworkEnum.MikeHydro)
                        {
                            //implied ReturningColumn = AllColumns
                            foreach (var branch in LoadHelper.BranchDictionary.Values)
                            {
                                riverNetworkLayer.InternalFeatures.Add(branch.ShortName, branch.Shape.GetFeature());
                            }
                        }
                        else
                        {
                            //implied ReturningColumn = AllColumns
                            foreach (var feature in loadEngine.LoadData.LoadDecay.RiverNetwork)
                            {
                                riverNetworkLayer.InternalFeatures.Add(feature.Id, feature);
                            }
                        }
                        var pointLayer = new ShapeFileFeatureLayer(loadSource.DistrictShapefile);
                        pointLayer.RequireIndex = false;
                        pointLayer.Open();
                        var featuresOfPointShapefile = pointLayer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns);
                        pointLayer.Close();
                        riverNetworkLayer.FeatureSource.Open();
                        var branchFeatures = riverNetworkLayer.FeatureSource.GetAllFeatures(ReturningColumnsType.NoColumns);
                        riverNetworkLayer.FeatureSource.Close();
                        //LINQ
                        foreach (var feature in featuresOfPointShapefile.Where(df => df.Intersects(catchmentFeature)))
                        {
                            SendMessage(loadEngine, string.Format("\t{0} {1}", loadSource.Name, feature.Id), EventArgs.Empty);
                            // double.MaxValue remains when no branch crosses the catchment, which
                            // makes the decay factor exp of a huge negative number, that is 0, for
                            // a positive rate.
                            var value = double.MaxValue;
                            // The cast requires every feature picked from the file to be a point
                            // shape.
                            var point = (PointShape)feature.GetShape();
                            
                            //LINQ
                            foreach (var branchFeature in branchFeatures.Where(bf => bf.Intersects(catchmentFeature)))
                            {
                                // The distance is to the part of each branch inside the catchment,
                                // and the nearest branch wins.
                                value = Math.Min(value, point.GetDistanceTo(branchFeature.GetIntersection(catchmentFeature), GeographyUnit.Meter, DistanceUnit.Meter));
                            }

                            distance[point] = value;
                            if (createDistanceShapeFile)
                            {
                                var resultFeature = new Feature(point);
                                resultFeature.ColumnValues["Distance"] = value.ToString(CultureInfo.InvariantCulture);
                                resultFeatures.Add(resultFeature);
                            }
                        }                        
                    }

                    // Written once after all catchments, unlike the grid file, which is written
                    // per catchment.
                    if (createDistanceShapeFile)
                    {
                        var col = new List<DbfColumn>();
                        col.Add(new DbfColumn("Distance", DbfColumnType.Numeric, 20, 10));
                        LoadFileServiceEx.SaveShapeFile(Path.Combine(LoadFileServiceEx.WorkingDirectory, "PointDistance.shp"), resultFeatures, col, ShapeFileType.Point);            
                    }                    
                }

                // Overwrites any earlier table of a source with the same ID.
                distanceDictionary[loadSource.ID] = distance;
            }

            return distanceDictionary;
        }

        /// <summary>
        /// Sums the load of every district polygon overlapping a catchment, weighted by the share
        /// of the district's area inside that catchment, into one load per output component. That
        /// load is then spread over the time steps in the same way as for point sources. Returns
        /// false when there is no output component or no district file.
        /// </summary>
        private static bool CalculateFieldSource(this LoadEngine loadEngine, LoadSource loadSource)
        {           
            if (loadSource.LoadWQComponentListOutputCount < 1)
            {
                SendMessage(loadEngine, string.Format("loadsource {0} without outputs", loadSource.Name),
                    EventArgs.Empty);
                return false;
            }
            if (!File.Exists(loadSource.DistrictShapefile))
            {
                SendMessage(loadEngine, string.Format("\tfile not found {0}", loadSource.DistrictShapefile),
                    EventArgs.Empty);
                return false;
            }
            
            var fieldsOrColumns = new[] { loadSource.DistrictNameField, loadSource.DistrictValueField };
            var shapefileFeatureLayer = new ShapeFileFeatureLayer(loadSource.DistrictShapefile);
            // The shapefile stays open across all catchments and is closed once at the end.
            shapefileFeatureLayer.RequireIndex = false; //otherwise we'll need a *.qix file

            shapefileFeatureLayer.Open();
            var factor = Math.Pow(1.04, loadEngine.LoadData.LoadDecay.Temperature - 20.0);

            double area;
            double value;
            double[] statisticsValue = { 0 };
            double[] datas = { 0 };

            foreach (var guid in LoadHelper.CatchmentDictionary.Keys)
            {
                var catchment = LoadHelper.CatchmentDictionary[guid];
                var loadCatchment = loadEngine.LoadData.LoadCatchmentList.Find(c => c.CatchmentID == catchment.ObjectID);
                //find corresponding catchment and subcatchment to capture the time seris of runoff or catchment runoff
                // Without a load catchment the buffer holds the catchment's own series, item 1, as
                // in Initialize.
                var runoffIndexOfCatchment = ReferenceEquals(loadCatchment, null) ? 1 : loadCatchment.TotalRunoffItemNumber;

                var features = shapefileFeatureLayer.QueryTools.GetFeaturesIntersecting(catchment.Shape,
                    fieldsOrColumns);                
                //support multiple pollution components at one same position
                foreach (var wqComponent in loadSource.LoadWQComponentList)
                {
                    if (!wqComponent.Output) continue;

                    SendMessage(loadEngine, string.Format("\tcatchment {0}, component {1}", catchment.ShortName, wqComponent.Name), EventArgs.Empty);
                    datas[0] = 0;
                    foreach (var feature in features)
                    {
                        // Only multipolygon features are used; features of other shapes are
                        // skipped.
                        var shape = feature.GetShape() as MultipolygonShape;
                        if (ReferenceEquals(shape, null)) continue;
                        //sqkm
                        area = shape.GetArea(GeographyUnit.Meter, AreaUnit.SquareKilometers);
                        // Zero-area features are skipped, which also keeps the area division below
                        // finite.
                        if (area < double.Epsilon) continue;
                        var intersectArea = ((AreaBaseShape)catchment.Shape).GetIntersection(feature).GetArea(GeographyUnit.Meter, AreaUnit.SquareKilometers);
                        // TryParse return false when failure
                        if (double.TryParse(feature.ColumnValues[loadSource.DistrictValueField], out value))
                        {
                            // For example, a district of 100 km2 with 25 km2 inside the catchment
                            // contributes a quarter of its value.
                            value *= (intersectArea/area); //within one district many catchments at one time step. we should use the intersecting area in shape as an index
                            //loadreductionfactors dictionary by district and compnent
                            value *= loadSource.LoadReductionFactor[feature.ColumnValues[loadSource.DistrictNameField]][wqComponent.Name];
                            datas[0] += value;
                        }
                    }

                    // Scaling, unit conversion and the runoff division apply once, to the summed
                    // load of all districts.
                    datas[0] *= wqComponent.Scaling;

                    if (wqComponent.UnitSupportsConversion)
                    {
                        EUMWrapper.eumConvertItemArrayD((int)wqComponent.Unit, (int)LoadHelper.TargetUnitTimeSeries,
                            datas, datas.Length, 0);
                    }
                    if (loadSource.DistributeAccordingToRunoff)
                    {
                        datas[0] /= loadEngine.BufferCatchment[catchment.ObjectID].TSAverage;
                    }

                    //some data is present
                    var outputDatas =
                        loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).GetData();
                    // The series is shared with earlier sources, so the statistics below take only
                    // what this source adds to it.
                    var previousDatas = (float[])outputDatas.Clone();
                    for (var index = 0; index < outputDatas.Length; index++)
                    {
                        float runoff = 1;
                        if (loadSource.DistributeAccordingToRunoff)
                            runoff =
                                loadEngine.BufferCatchment[catchment.ObjectID].TS.Item(runoffIndexOfCatchment)
                                    .GetDataForTimeStepNr(index + 1);                        
                        float alpha = 1;
                        if (wqComponent.UseAlphaSeries && wqComponent.AlphaTimeSeriesObject != null)
                        {
                            //override the alpha value when using time series.
                            DateTime date = loadEngine.BufferCatchment[catchment.ObjectID].TS.Time.GetTimeForTimeStepNr(index + 1);
                            alpha = GetAlphaValue(wqComponent.AlphaTimeSeriesObject, wqComponent.AlphaSeriesItemNumber, date);
                        }
                        if (loadEngine.EnableDistanceDecay && Math.Abs(wqComponent.DecayRate) > double.Epsilon)
                        {
                            // Multiplies the load by the mean decay factor over every stored grid
                            // cell of the source, from all catchments.
                            var totalDistanceNumber = loadEngine.LoadSourceDistances[loadSource.ID].Count;
                            foreach (var distance in loadEngine.LoadSourceDistances[loadSource.ID].Values)
                            {
                                outputDatas[index] += ((float) datas[0])*runoff*alpha*
                                                      (float)
                                                      Math.Exp(-factor*wqComponent.DecayRate*distance/1000.0)/
                                                      totalDistanceNumber;
                            }
                        }
                        else
                        {
                            outputDatas[index] += ((float) datas[0])*runoff*alpha;
                        }
                    }
                    // Stored before the statistics, so later sources and the baseflow step build
                    // on this series.
                    loadEngine.LoadResultBufferBasinTS[catchment.ObjectID][wqComponent.Name].Item(1).SetData(outputDatas);

                    if (loadEngine.LoadData.LoadOutput.MapsAndStatistics)
                    {
                        LoadCatchment tmpLoadCatchment = null;
                        // Without MapsAndStatisticsOfLimitedSpan every step counts, and with it a
                        // catchment that has no load catchment still counts every step.
                        if (loadEngine.LoadData.LoadOutput.MapsAndStatisticsOfLimitedSpan)
                            tmpLoadCatchment = LoadHelper.LoadData.LoadCatchmentList.Find(c => c.CatchmentID == guid);
                        int countOfSpan = 0;
                        int indexOfStep = 0;
                        statisticsValue[0] = 0;

                        foreach (var data in outputDatas)
                        {
                            // As in the point source, indexOfStep becomes the 1-based step number
                            // before the time lookup.
                            var addedLoad = data - previousDatas[indexOfStep++];
                            if (loadEngine.LoadData.LoadOutput.MapsAndStatisticsOfLimitedSpan)
                            {
                                DateTime timeOfOutput =
                                    loadEngine.BufferCatchment[catchment.ObjectID].TS.Time.GetTimeForTimeStepNr(indexOfStep);
                                // I 'd like to include the bounds
                                if (tmpLoadCatchment != null &&
                                    (tmpLoadCatchment.WQRunoffStart > timeOfOutput ||
                                     tmpLoadCatchment.WQRunoffEnd < timeOfOutput))
                                    continue;
                            }
                            statisticsValue[0] += addedLoad;
                            countOfSpan += 1;
                        }
                        // The added load is averaged over the counted steps; a single counted step
                        // keeps its value as the sum.
                        if (countOfSpan > 1)
                            statisticsValue[0] /= countOfSpan;
                        
                        if (wqComponent.UnitSupportsConversion)
                            EUMWrapper.eumConvertItemArrayD((int)LoadHelper.TargetUnitTimeSeries, (int)LoadHelper.TargetUnitStatistics, statisticsValue, statisticsValue.Length, 0);
                        // The plain key adds up all sources, and the category key only those of
                        // this category.
                        loadEngine.LoadResultBufferStatistic[catchment.ObjectID][wqComponent.Name] += statisticsValue[0];
                        if (!string.IsNullOrEmpty(loadSource.Category))
                        {
                            var concatKey = string.Format("{0}_{1}", wqComponent.Name, loadSource.Category);
                            loadEngine.LoadResultBufferStatistic[catchment.ObjectID][concatKey] += statisticsValue[0];
                        }
                    }
                }
            }

            shapefileFeatureLayer.Close();

            // The result is true once the layer is open, whatever the districts contained.
            return true;
        }

        /// <summary>
        /// Reads the alpha item at the given time. On 29 February, when the alpha series starts in
        /// a non-leap year, it reads 28 February of the start year instead. For example, 2020-02-29
        /// 12:00 against a series starting in 2019 reads 2019-02-28 12:00. At the series' exact end
        /// time it reads GetMaxValue over the one-instant span rather than GetValue.
        /// </summary>
        private static float GetAlphaValue(TSObject tsObject, int itemIndex, DateTime dateTime)
        {
            var isLeapDay = DateTime.IsLeapYear(dateTime.Year) && dateTime.Month == 2 && dateTime.Day == 29;
            if (isLeapDay && !DateTime.IsLeapYear(tsObject.Time.StartTime.Year))
            {
                DateTime dateInStartYear = new DateTime(tsObject.Time.StartTime.Year, dateTime.Month, 28, dateTime.Hour, dateTime.Minute, dateTime.Second);
                return tsObject.Item(itemIndex).Data.GetValue(dateInStartYear);
            }
            if (tsObject.Time.EndTime == dateTime)
                return tsObject.Item(itemIndex).Data.GetMaxValue(dateTime, dateTime);
            return tsObject.Item(itemIndex).Data.GetValue(dateTime);
        }

        /// <summary>
        /// Saves the result files from the buffers filled by Run and reports 100 as the final
        /// state.
        /// </summary>
        public static void Finish(this LoadEngine loadEngine)
        {            
            LoadFileServiceEx.SaveResultFile(loadEngine);

            SetState(loadEngine, 100, EventArgs.Empty);
        }

        /// <summary>
        /// Integer codes for the alpha modes: 0 for Catchment and 1 for AlphaSeries.
        /// </summary>
        public enum AlphaMode : int
        {

            Catchment = 0,

            AlphaSeries = 1,

        }

    }
}
