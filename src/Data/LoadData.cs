/*
 * Describes the load setup that Program reads from load.json with System.Text.Json. It covers load
 * sources with their water quality components, district files and reduction factors, the runoff
 * files and base flow concentrations of each catchment, decay settings and output switches. Every
 * collection and sub-object has an initializer, so a section left out of the JSON keeps its empty
 * or default value instead of null. Only RiverNetwork touches the disk, and it reads its shapefile
 * on each access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.TimeSeries;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Data.WQ
{
    public class LoadData
    {
        public List<LoadSource> LoadSourceList { get; set; } = new List<LoadSource>();

        public List<LoadCatchment> LoadCatchmentList { get; set; } = new List<LoadCatchment>();

        public LoadDecay LoadDecay { get; set; } = new LoadDecay();

        public LoadOutput LoadOutput { get; set; } = new LoadOutput();
    }

    public class LoadSource
    {
        /// <summary>
        /// Each new LoadSource gets a fresh Guid. An ID given in the JSON replaces it, but one left
        /// out gives a different ID on every load.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Category { get; set; }

        public List<LoadWQComponent> LoadWQComponentList { get; set; } = new List<LoadWQComponent>();

        public int LoadWQComponentListOutputCount
        {
            // Counted anew on each read: three components of which two have Output set give 2.
            // Having no setter, it is not read back from the JSON.
            get { return LoadWQComponentList.Count(component => component.Output); }
        }

        public bool DistributeAccordingToRunoff { get; set; }

        /// <summary>
        /// With the enum string converter that Program registers, this value can be written in
        /// load.json by its name.
        /// </summary>
        public DistrictShapeFileTypeEnum DistrictShapefileType { get; set; }

        public string DistrictShapefile { get; set; }

        public string DistrictNameField { get; set; }

        public string DistrictValueField { get; set; }

        /// <summary>
        /// District name → component name → factor.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> LoadReductionFactor { get; set; } = new Dictionary<string, Dictionary<string, double>>();

        public enum DistrictShapeFileTypeEnum
        {
            Point,
            Field,
            WholeCatchmentArea
        }
    }

    public class LoadWQComponent
    {
        public string Name { get; set; }

        public bool Output { get; set; }

        public double Scaling { get; set; }

        public eumUnit Unit { get; set; }

        public bool UnitSupportsConversion { get; set; }

        public bool UseAlphaSeries { get; set; }

        public TSObject AlphaTimeSeriesObject { get; set; }

        public int AlphaSeriesItemNumber { get; set; }

        public double DecayRate { get; set; }
    }

    public class LoadCatchment
    {
        public Guid CatchmentID { get; set; }

        public string TotalRunoffFile { get; set; }

        public int TotalRunoffItemNumber { get; set; }

        public string OverlandflowFile { get; set; }

        public int OverlandflowItemNumber { get; set; }

        public string InterflowFile { get; set; }

        public int InterflowItemNumber { get; set; }

        public string BaseflowFile { get; set; }

        public int BaseflowItemNumber { get; set; }

        public DateTime WQRunoffStart { get; set; }

        public DateTime WQRunoffEnd { get; set; }

        public bool JointlyDealWithOverlandflowAndInterflow { get; set; }

        /// <summary>
        /// Component name → concentration.
        /// </summary>
        public Dictionary<string, double> BaseFlowConcentration { get; set; } = new Dictionary<string, double>();
    }

    public class LoadDecay
    {
        public bool ApplayDistanceDecay { get; set; }

        public RiverNetworkEnum RiverNetworkMode { get; set; }

        public string RiverNetworkFile { get; set; }

        public double Temperature { get; set; }

        /// <summary>
        /// The features of RiverNetworkFile, read from it each time they are asked for.
        /// </summary>
        public Collection<Feature> RiverNetwork
        {
            get
            {
                // Nothing is cached: each read of RiverNetwork opens and reads the whole file
                // again, so hold the result in a local when it is used more than once.
                var layer = new ShapeFileFeatureLayer(RiverNetworkFile);
                layer.Open();
                var features = layer.QueryTools.GetAllFeatures(ReturningColumnsType.AllColumns);
                layer.Close();
                return features;
            }
        }

        public enum RiverNetworkEnum
        {
            MikeHydro,
            File
        }
    }

    public class LoadOutput
    {
        public bool MapsAndStatistics { get; set; }

        public bool MapsAndStatisticsOfLimitedSpan { get; set; }

        public bool Basin { get; set; }
    }
}
