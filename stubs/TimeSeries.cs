// Stand-in for the time series library (namespace LANNOLOR.TimeSeries) that the engine calls and
// no registry serves. A series file is plain text: a header "Time;<item name>;<item name>;...",
// then one line per time step "yyyy-MM-dd HH:mm:ss;<value>;...", in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LANNOLOR.TimeSeries
{
    public class TSObject
    {
        private readonly List<TSItem> _items = new List<TSItem>();

        public TSObject()
        {
            Connection = new TSConnection(this);
            Time = new TSTime(new List<DateTime>());
        }

        public TSConnection Connection { get; private set; }

        /// <summary>
        /// The time axis; a new series takes the axis of another by this setter.
        /// </summary>
        public TSTime Time { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Items are numbered from 1.
        /// </summary>
        public TSItem Item(int itemNumber)
        {
            return _items[itemNumber - 1];
        }

        public void AddItem(string name, float[] data)
        {
            _items.Add(new TSItem(this, name, data));
        }

        internal List<TSItem> Items
        {
            get { return _items; }
        }
    }

    public class TSConnection
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly TSObject _tsObject;

        internal TSConnection(TSObject tsObject)
        {
            _tsObject = tsObject;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Reads the time axis and the items of the file; a missing or malformed file throws.
        /// </summary>
        public void Open()
        {
            var lines = File.ReadAllLines(FilePath).Where(line => line.Trim().Length > 0).ToList();
            var names = lines[0].Split(';');
            var times = new List<DateTime>();
            var values = names.Skip(1).Select(name => new List<float>()).ToList();
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split(';');
                times.Add(DateTime.ParseExact(fields[0], TimeFormat, CultureInfo.InvariantCulture));
                for (var i = 0; i < values.Count; i++)
                    values[i].Add(float.Parse(fields[i + 1], CultureInfo.InvariantCulture));
            }
            _tsObject.Time = new TSTime(times);
            _tsObject.Items.Clear();
            for (var i = 0; i < values.Count; i++)
                _tsObject.AddItem(names[i + 1], values[i].ToArray());
        }

        public void Save()
        {
            var lines = new List<string>();
            lines.Add("Time;" + string.Join(";", _tsObject.Items.Select(item => item.Name)));
            for (var stepNr = 1; stepNr <= _tsObject.Time.NrTimeSteps; stepNr++)
            {
                var time = _tsObject.Time.GetTimeForTimeStepNr(stepNr).ToString(TimeFormat, CultureInfo.InvariantCulture);
                var values = _tsObject.Items.Select(item => item.GetDataForTimeStepNr(stepNr).ToString("R", CultureInfo.InvariantCulture));
                lines.Add(time + ";" + string.Join(";", values));
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class TSTime
    {
        private readonly List<DateTime> _times;

        internal TSTime(List<DateTime> times)
        {
            _times = times;
        }

        public int NrTimeSteps
        {
            get { return _times.Count; }
        }

        public DateTime StartTime
        {
            get { return _times[0]; }
        }

        public DateTime EndTime
        {
            get { return _times[_times.Count - 1]; }
        }

        /// <summary>
        /// Time steps are numbered from 1.
        /// </summary>
        public DateTime GetTimeForTimeStepNr(int timeStepNr)
        {
            return _times[timeStepNr - 1];
        }

        /// <summary>
        /// The number of the last step at or before the time; 0 when the time is before the first
        /// step.
        /// </summary>
        public int GetTimeStepNr(DateTime time, out string message)
        {
            message = string.Empty;
            return _times.Count(t => t <= time);
        }
    }

    public class TSItem
    {
        private readonly TSObject _tsObject;
        private float[] _data;

        internal TSItem(TSObject tsObject, string name, float[] data)
        {
            _tsObject = tsObject;
            _data = data;
            Name = name;
            Data = new TSData(this);
            Statistics = new TSStatistics(this);
        }

        public string Name { get; private set; }

        public int Size
        {
            get { return _data.Length; }
        }

        public TSData Data { get; private set; }

        public TSStatistics Statistics { get; private set; }

        /// <summary>
        /// A copy of the values, one a time step.
        /// </summary>
        public float[] GetData()
        {
            return (float[])_data.Clone();
        }

        public void SetData(float[] data)
        {
            _data = (float[])data.Clone();
        }

        public float GetDataForTimeStepNr(int timeStepNr)
        {
            return _data[timeStepNr - 1];
        }

        internal TSTime Time
        {
            get { return _tsObject.Time; }
        }
    }

    public class TSData
    {
        private readonly TSItem _item;

        internal TSData(TSItem item)
        {
            _item = item;
        }

        /// <summary>
        /// The value at the time, linear between the two steps around it. A time outside the
        /// series' span is read at the same month, day and time of the series' start year, since
        /// a seasonal series holds one year; before the first or after the last step the nearest
        /// value is taken.
        /// </summary>
        public float GetValue(DateTime time)
        {
            var tsTime = _item.Time;
            if (time < tsTime.StartTime || time > tsTime.EndTime)
                time = new DateTime(tsTime.StartTime.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);
            string message;
            var stepNr = tsTime.GetTimeStepNr(time, out message);
            if (stepNr == 0)
                return _item.GetDataForTimeStepNr(1);
            if (stepNr == tsTime.NrTimeSteps)
                return _item.GetDataForTimeStepNr(stepNr);
            var before = tsTime.GetTimeForTimeStepNr(stepNr);
            var after = tsTime.GetTimeForTimeStepNr(stepNr + 1);
            var fraction = (time - before).TotalSeconds / (after - before).TotalSeconds;
            var valueBefore = _item.GetDataForTimeStepNr(stepNr);
            return (float)(valueBefore + (_item.GetDataForTimeStepNr(stepNr + 1) - valueBefore) * fraction);
        }

        /// <summary>
        /// The largest value of the steps from one time to another, both included.
        /// </summary>
        public float GetMaxValue(DateTime from, DateTime to)
        {
            var tsTime = _item.Time;
            var values = new List<float>();
            for (var stepNr = 1; stepNr <= tsTime.NrTimeSteps; stepNr++)
            {
                var time = tsTime.GetTimeForTimeStepNr(stepNr);
                if (time >= from && time <= to)
                    values.Add(_item.GetDataForTimeStepNr(stepNr));
            }
            return values.Max();
        }
    }

    public class TSStatistics
    {
        private readonly TSItem _item;

        internal TSStatistics(TSItem item)
        {
            _item = item;
        }

        public double GetAverageValue()
        {
            return _item.GetData().Average(value => (double)value);
        }
    }
}
