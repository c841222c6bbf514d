// Stand-in for the host's SDK: alarms. The real reader asks the host's alarm server;
// this one gives back the alarms it was handed.
using System.Collections.Generic;
using Ews.Common;

namespace Ews.Common
{
    public enum EwsAlarmStateEnum
    {
        Normal,
        Active,
        Acknowledged,
        Reset
    }
}

namespace Mongoose.Process.Ews
{
    public class AlarmResultItem
    {
        public EwsAlarmStateEnum State { get; set; }
    }

    public class AlarmReadResult
    {
        public IEnumerable<AlarmResultItem> DataRead { get; set; }
    }

    public class AlarmItemReader
    {
        readonly IEnumerable<AlarmResultItem> alarms;

        public AlarmItemReader(IEnumerable<AlarmResultItem> alarms)
        {
            this.alarms = alarms;
        }

        public AlarmReadResult ReadData()
        {
            return new AlarmReadResult { DataRead = alarms };
        }
    }
}
