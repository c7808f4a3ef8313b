/*
 * Plain holders for the model objects that Program builds: the document's file name, catchments
 * with their shape and runoff series file, and branches with their shape.
 */
using System;
using ThinkGeo.MapSuite.Core;

namespace LANNOLOR.MHydro.Data
{
    public class MhydroDocument
    {
        public string FileName { get; set; }
    }

    public class Catchment
    {
        public Guid ObjectID { get; set; }

        public string Name { get; set; }

        public string ShortName { get; set; }

        public BaseShape Shape { get; set; }

        public TimeSeriesFile RunoffTs { get; set; }
    }

    public class Branch
    {
        public string ShortName { get; set; }

        public BaseShape Shape { get; set; }
    }

    public class TimeSeriesFile
    {
        public string FilePath { get; set; }
    }
}
