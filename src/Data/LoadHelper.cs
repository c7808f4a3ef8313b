using System;
using System.Collections.Generic;
using LANNOLOR.Generic.MikeZero;

namespace LANNOLOR.MHydro.Data.WQ
{
    /// <summary>
    /// What the modelling program hands the engine: its document, catchments, branches, load setup
    /// and target units.
    /// </summary>
    public static class LoadHelper
    {
        public static LoadData LoadData { get; set; }

        public static MhydroDocument MhydroData { get; set; }

        public static Dictionary<Guid, Catchment> CatchmentDictionary { get; set; } = new Dictionary<Guid, Catchment>();

        /// <summary>
        /// The model's river branches by their short name.
        /// </summary>
        public static Dictionary<string, Branch> BranchDictionary { get; set; } = new Dictionary<string, Branch>();

        public static string EcoLabFileName { get; set; }

        public static eumUnit TargetUnitTimeSeries { get; set; }

        public static eumUnit TargetUnitStatistics { get; set; }
    }
}
