using LANNOLOR.MHydro.Data;
using LANNOLOR.MHydro.Data.WQ;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.MHydro.Load.Engine
{
    public static class LoadEngineHelper
    {

        /// <summary>
        /// Returns a list with the names of the present loads of all load sources and load catchments
        /// </summary>
        /// <returns></returns>
        public static List<string> GetNamesOfPresentLoads()
        {
            List<string> loadsNames = new List<string>();
            loadsNames.AddRange(GetNamesOfPresentLoads(LoadHelper.LoadData.LoadSourceList));
            // A load named both as a source output and in a catchment is listed once.
            loadsNames.AddRange(GetNamesOfPresentLoads(LoadHelper.LoadData.LoadCatchmentList));
            return loadsNames.Distinct().ToList();
        }

        /// <summary>
        /// Returns a list with the names of the loads that have a non-zero base flow concentration
        /// </summary>
        /// <param name="loadCatchmentList"></param>
        /// <returns></returns>
        public static List<string> GetNamesOfPresentLoads(List<LoadCatchment> loadCatchmentList)
        {
            List<string> loadsNames = new List<string>();
            foreach (LoadCatchment loadCatchment in loadCatchmentList)
            {
                loadsNames.AddRange(LoadEngineHelper.GetNamesOfPresentLoads(loadCatchment));
            }
            // Different catchments often share load names, so duplicates are removed only across
            // the whole list, keeping the first occurrence.
            return loadsNames.Distinct().ToList();
        }

        /// <summary>
        /// Returns a list with the names of the loads that have a non-zero base flow concentration
        /// </summary>
        /// <param name="loadCatchment"></param>
        /// <returns></returns>
        public static List<string> GetNamesOfPresentLoads(LoadCatchment loadCatchment)
        {
            List<string> loadsNames = new List<string>();
            foreach (string loadName in loadCatchment.BaseFlowConcentration.Keys)
            {
                // double.Epsilon is the smallest positive double, so this excludes only an exact
                // zero; negative concentrations are included and NaN is excluded.
                if (Math.Abs(loadCatchment.BaseFlowConcentration[loadName]) > double.Epsilon)
                {
                    loadsNames.Add(loadName);
                }
            }
            return loadsNames;
        }

        /// <summary>
        /// Returns a list with the names of the present loads that have been defined as output
        /// </summary>
        /// <param name="loadSourceList"></param>
        /// <returns></returns>
        public static List<string> GetNamesOfPresentLoads(List<LoadSource> loadSourceList)
        {
            List<string> loadsNames = new List<string>();
            foreach (LoadSource loadSource in loadSourceList)
            {
                loadsNames.AddRange(LoadEngineHelper.GetNamesOfPresentLoads(loadSource));
            }
            // Duplicates come from several sources sharing a component name, and from repeated
            // names within one source, which the single-source overload keeps.
            return loadsNames.Distinct().ToList();
        }

        /// <summary>
        /// Returns a list with the names of the present loads that have been defined as output
        /// </summary>
        /// <param name="loadSource"></param>
        /// <returns></returns>
        public static List<string> GetNamesOfPresentLoads(LoadSource loadSource)
        {
            List<string> loadsNames = new List<string>();
            foreach (LoadWQComponent loadWQComponent in loadSource.LoadWQComponentList)
            {
                // Only the Output flag counts here; a component's concentration or other values
                // are not examined.
                if (loadWQComponent.Output) loadsNames.Add(loadWQComponent.Name);

            }
            return loadsNames;
        }
    }

    /// <summary>
    /// Carries plain EventArgs, so subscribers receive no message content through the arguments.
    /// </summary>
    public delegate void MessageSentEventHandler(object sender, EventArgs e);

    public delegate void StateChangedEventHandler(object sender, EventArgs e);
}
