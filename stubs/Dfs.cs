// Stand-in for the data file library (namespace LANNOLOR.Generic.MikeZero.DFS) that the engine
// calls and no registry serves. It reads the time axis of the text series files of the time series
// stand-in (TimeSeries.cs).
using System;
using System.Linq;
using LANNOLOR.TimeSeries;

namespace LANNOLOR.Generic.MikeZero.DFS
{
    public static class DfsFileFactory
    {
        /// <summary>
        /// Opens a series file; a missing or unreadable file throws.
        /// </summary>
        public static IDfsFile DfsGenericOpen(string fileName)
        {
            var tsObject = new TSObject();
            tsObject.Connection.FilePath = fileName;
            tsObject.Connection.Open();
            return new DfsFile(new DfsFileInfo(new DfsTimeAxis(tsObject.Time)));
        }
    }

    public interface IDfsFile
    {
        DfsFileInfo FileInfo { get; }

        void Close();
    }

    public class DfsFileInfo
    {
        internal DfsFileInfo(DfsTimeAxis timeAxis)
        {
            TimeAxis = timeAxis;
        }

        public DfsTimeAxis TimeAxis { get; private set; }
    }

    public class DfsTimeAxis
    {
        private readonly TSTime _tsTime;

        internal DfsTimeAxis(TSTime tsTime)
        {
            _tsTime = tsTime;
        }

        public int NumberOfTimeSteps
        {
            get { return _tsTime.NrTimeSteps; }
        }

        public DateTime[] GetDateTimes()
        {
            return Enumerable.Range(1, _tsTime.NrTimeSteps).Select(_tsTime.GetTimeForTimeStepNr).ToArray();
        }
    }

    internal class DfsFile : IDfsFile
    {
        internal DfsFile(DfsFileInfo fileInfo)
        {
            FileInfo = fileInfo;
        }

        public DfsFileInfo FileInfo { get; private set; }

        /// <summary>
        /// The file was read whole when opened, so nothing stays open.
        /// </summary>
        public void Close()
        {
        }
    }
}
